// Array, number, task and exception members of newer .NET that .NET Framework lacks.
using System.Globalization;
using System.Numerics;
using System.Runtime.ExceptionServices;

namespace System
{
    internal static class NumbersPolyfill
    {
        extension(Array)
        {
            /// <summary>The most items an array may hold.</summary>
            public static int MaxLength => 0x7FFFFFC7;

            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);

            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
        }

        extension(BitOperations)
        {
            public static ulong RotateRight(ulong value, int offset) => (value >> offset) | (value << (64 - offset));
        }

        extension(Math)
        {
            public static double Log2(double value) => Math.Log(value, 2);
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        extension(BigInteger)
        {
            /// <summary>What .NET's constructor BigInteger(value, isUnsigned, isBigEndian) makes; a constructor has no
            /// stand-in, so the code calls this where it builds for .NET Framework.</summary>
            public static BigInteger Create(ReadOnlySpan<byte> value, bool isUnsigned = false, bool isBigEndian = false)
            {
                byte[] little = value.ToArray();
                if (isBigEndian) Array.Reverse(little);
                // A zero byte on top keeps an unsigned number from reading as negative.
                return new BigInteger(isUnsigned ? [.. little, 0] : little);
            }
        }

        extension(BigInteger value)
        {
            public long GetBitLength()
            {
                byte[] bytes = (value.Sign < 0 ? -value - 1 : value).ToByteArray();
                int top = bytes.Length - 1;
                while (top > 0 && bytes[top] == 0) top--;
                long bits = top * 8L;
                for (int b = bytes[top]; b != 0; b >>= 1) bits++;
                return bits;
            }

            public int GetByteCount(bool isUnsigned = false) => value.ToByteArray(isUnsigned, false).Length;

            public byte[] ToByteArray(bool isUnsigned = false, bool isBigEndian = false)
            {
                byte[] bytes = value.ToByteArray();
                // The sign byte .NET Framework adds on top of a positive number whose top bit is set.
                if (isUnsigned && bytes.Length > 1 && bytes[^1] == 0) bytes = bytes[..^1];
                if (isBigEndian) Array.Reverse(bytes);
                return bytes;
            }

            public bool TryWriteBytes(Span<byte> destination, out int bytesWritten, bool isUnsigned = false, bool isBigEndian = false)
            {
                byte[] bytes = value.ToByteArray(isUnsigned, isBigEndian);
                bytesWritten = bytes.Length <= destination.Length ? bytes.Length : 0;
                if (bytesWritten == 0) return false;
                bytes.CopyTo(destination);
                return true;
            }
        }

        extension(uint)
        {
            public static uint CreateTruncating(int value) => unchecked((uint)value);
        }

        extension(int)
        {
            /// <summary>A number written in ASCII digits.</summary>
            public static int Parse(ReadOnlySpan<byte> utf8Text) => int.Parse(Text.Encoding.ASCII.GetString(utf8Text.ToArray()), CultureInfo.InvariantCulture);
        }

        extension(ExceptionDispatchInfo)
        {
            public static void Throw(Exception source) => ExceptionDispatchInfo.Capture(source).Throw();
        }

        extension(ValueTask)
        {
            public static ValueTask<TResult> FromResult<TResult>(TResult result) => new(result);
        }

        extension(Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension(ref HashCode hashCode)
        {
            public void AddBytes(ReadOnlySpan<byte> value)
            {
                foreach (byte b in value) hashCode.Add(b);
            }
        }
    }
}
