// Number parsing from a span of characters, which newer .NET has and .NET Framework lacks (it parses strings only).
using System.Globalization;

namespace System
{
    internal static class UInt64Polyfill
    {
        extension(ulong)
        {
            public static ulong Parse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider) => ulong.Parse(s.ToString(), style, provider);
        }
    }

    internal static class BytePolyfill
    {
        extension(byte)
        {
            public static byte Parse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider) => byte.Parse(s.ToString(), style, provider);
        }
    }
}
