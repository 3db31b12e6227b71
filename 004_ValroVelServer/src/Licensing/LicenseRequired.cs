using Welradex.Licensing;

namespace ValroVel.Server.Licensing;

/// Whether the server may start without a valid license: only when a license was recorded on this machine before.
internal static class LicenseRequired
{
    /// The exit code for a server that starts no more for want of a license: refusing to start is one exit code, and this is the one a supervisor or a unit file is told about.
    public const int ExitCode = 5;

    /// How to get a license: this is a shell, so the line the message suggests names root where that is what the operating system expects.
    public static string Activate { get; } = $"{(OperatingSystem.IsWindows() ? "" : "sudo ")}chat --activate --email ADDRESS --license-key KEY";

    public static string Message { get; } = LicenseRecord.NotYet("Welradex Chat", Activate);

    /// Stops the server when it has no valid license and none was ever recorded on this machine. A valid license is recorded, so a later lapse does not stop the server.
    public static void Check(string directory, IMachineIdentitySource identity, DateTimeOffset now)
    {
        // A valid license is recorded before returning, so a later lapse finds the record and
        // still starts.
        if (ServerLicense.Load(directory, identity, now).Valid)
        {
            LicenseRecord.Note(directory, "chat", now);
            return;
        }
        // Only a machine that never recorded a valid license is refused; a server with a refused
        // or expired license that was once valid starts on the free entitlements.
        if (!LicenseRecord.Seen(directory)) throw new LicenseRequiredException(Message);
    }
}

/// Raised before the server starts, so the command line reports only the reason and the exit code, without a stack trace of the part of the wiring that noticed.
internal sealed class LicenseRequiredException(string message) : Exception(message);
