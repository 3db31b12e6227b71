// String, span and text members of newer .NET that .NET Framework lacks: Rune (a Unicode scalar value), splitting with
// TrimEntries, ASCII checks, span searches, decoding into spans, and LINQ over a MatchCollection (which is no
// IEnumerable<Match> there).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Split with TrimEntries, which .NET Framework (and Mono) refuse. In the global namespace, so that it is found
/// before Polyfill's Split of the same form, which passes the options on as they are.</summary>
internal static class SplitPolyfill
{
    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string text)
    {
        public string[] Split(char separator, StringSplitOptions options = StringSplitOptions.None)
        {
            if ((options & StringSplitOptions.TrimEntries) == 0) return text.Split([separator], options);
            var parts = text.Split([separator], StringSplitOptions.None).Select(part => part.Trim());
            return [.. (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(part => part.Length > 0) : parts];
        }
    }
}

namespace System.Text
{
    internal readonly struct Rune(int value)
    {
        public int Value { get; } = value;

        /// <summary>How many UTF-16 code units it takes: 2 past the Basic Multilingual Plane.</summary>
        public int Utf16SequenceLength => Value > 0xFFFF ? 2 : 1;

        /// <summary>Writes the scalar value in UTF-8; how many bytes that took.</summary>
        public int EncodeToUtf8(Span<byte> destination)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(ToString());
            bytes.CopyTo(destination);
            return bytes.Length;
        }

        public override string ToString() => char.ConvertFromUtf32(Value);

        public static UnicodeCategory GetUnicodeCategory(Rune value) => CharUnicodeInfo.GetUnicodeCategory(value.ToString(), 0);
    }

    internal static class Ascii
    {
        public static bool IsValid(ReadOnlySpan<char> value)
        {
            foreach (char c in value)
                if (c > 0x7F) return false;
            return true;
        }
    }
}

namespace System
{
    internal static class StringsPolyfill
    {
        extension(string)
        {
            public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
        }

        extension(string text)
        {
            /// <summary>The scalar values of the text; a lone surrogate reads as U+FFFD, as in .NET.</summary>
            public IEnumerable<Rune> EnumerateRunes()
            {
                for (int i = 0; i < text.Length; i++)
                {
                    if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                        yield return new Rune(char.ConvertToUtf32(text[i], text[++i]));
                    else
                        yield return new Rune(char.IsSurrogate(text[i]) ? 0xFFFD : text[i]);
                }
            }
        }

        extension<T>(ReadOnlySpan<T> span) where T : IEquatable<T>
        {
            public int Count(T value)
            {
                int count = 0;
                foreach (var item in span)
                    if (item.Equals(value)) count++;
                return count;
            }

            public ReadOnlySpan<T> TrimStart(T trimElement)
            {
                int start = 0;
                while (start < span.Length && span[start].Equals(trimElement)) start++;
                return span[start..];
            }
        }

        extension(ReadOnlySpan<char> span)
        {
            public bool ContainsAny(ReadOnlySpan<char> values) => span.IndexOfAny(values) >= 0;

            public bool ContainsAny(char value0, char value1) => span.IndexOfAny(value0, value1) >= 0;
        }

        extension<T>(Span<T> span)
        {
            /// <summary>Equal item by item, by the comparer given or the default one (which .NET Framework's
            /// SequenceEqual asks of IEquatable items only).</summary>
            public bool SequenceEqual(ReadOnlySpan<T> other, IEqualityComparer<T>? comparer = null)
            {
                if (span.Length != other.Length) return false;
                comparer ??= EqualityComparer<T>.Default;
                for (int i = 0; i < span.Length; i++)
                    if (!comparer.Equals(span[i], other[i])) return false;
                return true;
            }
        }

        extension(Decoder decoder)
        {
            public int GetChars(ReadOnlySpan<byte> bytes, Span<char> chars, bool flush)
            {
                char[] decoded = new char[chars.Length];
                int count = decoder.GetChars(bytes.ToArray(), 0, bytes.Length, decoded, 0, flush);
                decoded.AsSpan(0, count).CopyTo(chars);
                return count;
            }
        }
    }
}

namespace System.Text.RegularExpressions
{
    internal static class MatchesPolyfill
    {
        extension(MatchCollection matches)
        {
            public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);

            public IEnumerable<Match> Where(Func<Match, bool> predicate) => matches.Cast<Match>().Where(predicate);

            public Match? FirstOrDefault(Func<Match, bool> predicate) => matches.Cast<Match>().FirstOrDefault(predicate);
        }

        extension(GroupCollection groups)
        {
            public IEnumerable<Group> Values => groups.Cast<Group>();
        }
    }
}
