/// <summary>
/// Holds a width and a height as two public integer fields.
/// </summary>
internal struct Dimensions
{
    public int Width;

    public int Height;
}
