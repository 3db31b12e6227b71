// IReadOnlySet of newer .NET, which .NET Framework lacks, and which its HashSet does not implement: here a class that
// a HashSet turns into by itself, so that code handing a HashSet where a read-only set is asked compiles unchanged.
// Public: public signatures of the remote library take one.
namespace System.Collections.Generic
{
    public sealed class IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        private readonly HashSet<T> _set;

        private IReadOnlySet(HashSet<T> set) => _set = set;

        public static implicit operator IReadOnlySet<T>?(HashSet<T>? set) => set is null ? null : new(set);

        public int Count => _set.Count;

        public bool Contains(T item) => _set.Contains(item);

        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// The alternate lookups of newer .NET, by which a set or a dictionary of strings is searched with a span of characters;
// here the span becomes a string for the search. ReadOnlySpan is a type argument of the methods, which the compiler
// allows where the core library names ByRefLikeGenerics (CorlibPatch); Mono runs it.
namespace System.Collections.Generic
{
    using System.Collections.Frozen;
    using System.Diagnostics.CodeAnalysis;

    internal readonly struct StringSetLookup(Func<string, bool> contains)
    {
        public bool Contains(ReadOnlySpan<char> item) => contains(item.ToString());
    }

    /// <summary>The lookup of a dictionary whose keys are strings; the kind of value is the one the caller reads.</summary>
    internal readonly struct StringDictionaryLookup(IDictionary dictionary)
    {
        public bool TryGetValue<TValue>(ReadOnlySpan<char> key, [MaybeNullWhen(false)] out TValue value)
        {
            string text = key.ToString();
            bool found = dictionary.Contains(text);
            value = found ? (TValue)dictionary[text]! : default!;
            return found;
        }
    }

    internal static class SetsPolyfill
    {
        extension(HashSet<string> set)
        {
            public StringSetLookup GetAlternateLookup<TAlternate>() where TAlternate : allows ref struct => new(set.Contains);
        }

        extension(FrozenSet<string> set)
        {
            public StringSetLookup GetAlternateLookup<TAlternate>() where TAlternate : allows ref struct => new(set.Contains);
        }

        extension(IDictionary dictionary)
        {
            public StringDictionaryLookup GetAlternateLookup<TAlternate>() where TAlternate : allows ref struct => new(dictionary);
        }
    }
}
