// Collection members of newer .NET that .NET Framework lacks. List<T>.Slice also lets a range of a list
// (list[a..b]) compile.
namespace System.Collections.Generic
{
    internal static class CollectionsPolyfill
    {
        extension<T>(List<T> list)
        {
            /// <summary>A new list of the items from start on, length of them.</summary>
            public List<T> Slice(int start, int length) => list.GetRange(start, length);
        }
    }
}
