namespace ValroVel.Server.Support;

/// <summary>Times as the database keeps them: milliseconds since 1970 (UTC), and spans in milliseconds.</summary>
public static class Clock
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static long Days(long days) => days * 86_400_000;
    public static long Hours(long hours) => hours * 3_600_000;
    public static long Minutes(long minutes) => minutes * 60_000;
}
