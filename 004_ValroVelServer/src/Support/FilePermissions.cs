/*
 * Limits a file or directory to the account running the server. On Unix that means modes 0700 for
 * directories and 0600 for files. On Windows the ACL stops inheriting and gains full-control
 * entries for the current user, Administrators and SYSTEM. GrantServiceRead adds read access for
 * one named service account on Windows and does nothing elsewhere.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace ValroVel.Server.Support;

/// <summary>Keeps the server's files to itself: 0700/0600 on Unix, and an ACL of the owner and administrators on Windows.</summary>
public static class FilePermissions
{
    public static void RestrictDirectory(string path)
    {
        // The ACL is read through one DirectoryInfo and written back through a fresh one in the
        // callback.
        if (OperatingSystem.IsWindows())
            Protect(new DirectoryInfo(path).GetAccessControl(), security => new DirectoryInfo(path).SetAccessControl(security), true);
        else
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public static void RestrictFile(string path)
    {
        if (OperatingSystem.IsWindows())
            Protect(new FileInfo(path).GetAccessControl(), security => new FileInfo(path).SetAccessControl(security), false);
        else
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>Lets the Windows service account read the file; throws IdentityNotMappedException when there is no such account.</summary>
    public static void GrantServiceRead(string path)
    {
        // On Unix nothing is added, so the 0600 mode stays as it is.
        if (!OperatingSystem.IsWindows()) return;
        var account = new NTAccount(@"NT SERVICE\WelradexChat").Translate(typeof(SecurityIdentifier));
        var file = new FileInfo(path);
        var security = file.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Read, AccessControlType.Allow));
        file.SetAccessControl(security);
    }

    private static void Protect<T>(T security, Action<T> apply, bool directory) where T : FileSystemSecurity
    {
        if (!OperatingSystem.IsWindows()) return;
        // For a directory, the entries carry down to files and subdirectories created inside it
        // later; a file gets no inheritance flags.
        var inherit = directory ? InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit : InheritanceFlags.None;
        // Inherited entries are dropped rather than copied in; explicit entries already on the
        // object are kept.
        security.SetAccessRuleProtection(true, false);
        foreach (var who in new[] { WindowsIdentity.GetCurrent().User!, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(who, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        // Nothing changes on disk until the security is written back here.
        apply(security);
    }
}
