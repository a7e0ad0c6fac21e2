/// <summary>
/// The number constants of ThrottledAction: the priority that a check already holding gets, and
/// the timer interval in milliseconds of each priority.
/// </summary>
internal static class Numbers
{
    internal static int to(int index)
    {
        switch (index)
        {
            case 1:
                return 0;
            case 2:
                return 2000;
            case 3:
                return 1000;
            default:
                return 500;
        }
    }
}
