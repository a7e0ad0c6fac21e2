// Stand-in for the library's table of hidden strings (StringTable.tk).
// The real table is not decoded here: every lookup returns a marker that holds the id,
// such as "{14117}", which is never empty and never taken for bus data or a path.
namespace Drarerio.BBus.Core
{
    internal static class StringTable
    {
        internal static string tk(int id)
        {
            return "{" + id + "}";
        }
    }
}
