// Dates and clocks of newer .NET that .NET Framework lacks.
using System.Diagnostics;
using System.Globalization;

namespace System
{
    /// <summary>A calendar day, with no time of day. Public: a public record of the SMS library carries one.</summary>
    public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>
    {
        private readonly DateTime _day;

        public DateOnly(int year, int month, int day) => _day = new DateTime(year, month, day);

        private DateOnly(DateTime day) => _day = day.Date;

        public int Year => _day.Year;
        public int Month => _day.Month;
        public int Day => _day.Day;

        public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime);

        /// <summary>Days since 1 January of the year 1.</summary>
        public int DayNumber => (int)(_day.Ticks / TimeSpan.TicksPerDay);

        public static DateOnly FromDayNumber(int dayNumber) => new(new DateTime(dayNumber * TimeSpan.TicksPerDay));

        public DateTime ToDateTime(TimeSpan time) => _day + time;

        public DateTime ToDateTime(TimeOnly time) => _day + time.ToTimeSpan();

        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            bool parsed = DateTime.TryParseExact(s, format, provider, style, out DateTime day);
            result = parsed ? new DateOnly(day) : default;
            return parsed;
        }

        public static bool TryParseExact(string? s, string[] formats, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            bool parsed = DateTime.TryParseExact(s, formats, provider, style, out DateTime day);
            result = parsed ? new DateOnly(day) : default;
            return parsed;
        }

        public string ToString(string? format, IFormatProvider? provider) => _day.ToString(format ?? "d", provider);

        public override string ToString() => _day.ToString("d", CultureInfo.CurrentCulture);

        public bool Equals(DateOnly other) => _day == other._day;
        public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
        public override int GetHashCode() => _day.GetHashCode();
        public int CompareTo(DateOnly other) => _day.CompareTo(other._day);
        public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);
        public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);
        public static bool operator <(DateOnly left, DateOnly right) => left._day < right._day;
        public static bool operator >(DateOnly left, DateOnly right) => left._day > right._day;
        public static bool operator <=(DateOnly left, DateOnly right) => left._day <= right._day;
        public static bool operator >=(DateOnly left, DateOnly right) => left._day >= right._day;
    }

    /// <summary>A time of day, with no date: as much of it as the code asks for. Public, as DateOnly takes one.</summary>
    public readonly struct TimeOnly(long ticks)
    {
        public static TimeOnly MinValue => default;

        public TimeSpan ToTimeSpan() => new(ticks);
    }

    internal static class TimePolyfill
    {
        extension(DateTimeOffset)
        {
            public static DateTimeOffset UnixEpoch => new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
        }

        extension(Environment)
        {
            /// <summary>Milliseconds since the system started, without the 49.7-day wrap of TickCount.</summary>
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(decimal value)
        {
            /// <summary>How many digits it has after the point.</summary>
            public byte Scale => (byte)((decimal.GetBits(value)[3] >> 16) & 0xFF);
        }

        extension(TimeSpan)
        {
            public static TimeSpan operator *(TimeSpan timeSpan, double factor) => TimeSpan.FromTicks((long)Math.Round(timeSpan.Ticks * factor));
        }
    }
}
