using System.Security.Principal;

namespace Reg.Native;

public static class Hives
{
    /// <summary>
    /// An empty string stands for a missing user SID; Friendly then leaves paths unchanged.
    /// </summary>
    static readonly Lazy<string> UserSid = new(() =>
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value ?? "";
        }
        // .NET has no Windows identity off Windows, Mono no SID for it.
        catch (Exception e) when (e is PlatformNotSupportedException or NotImplementedException) { return ""; }
    });

    /// <summary>The SID of the current user's pool.</summary>
    public static string CurrentUserSid => UserSid.Value;

    /// <summary>Shows a path in the commonly used notation (the current user's pool appears as HKEY_CURRENT_USER).</summary>
    public static RegPath Friendly(RegPath path) {
        // Only subkeys of HKEY_USERS can be the current user's pool; the hive root itself stays as
        // it is.
        if (path.Hive != Hive.Users || path.IsHive || CurrentUserSid.Length == 0) return path;
        // Splits off the first component only, e.g. "S-1-5-21-…\Software\X" gives the SID and
        // "Software\X".
        var parts = path.Sub.Split('\\', 2);
        var rest = parts.Length > 1 ? parts[1] : "";
        if (parts[0].Equals(CurrentUserSid, StringComparison.OrdinalIgnoreCase))
            return new RegPath(Hive.CurrentUser, rest);
        // The user's classes pool "<SID>_Classes" is mapped to HKEY_CURRENT_USER\Software\Classes.
        if (parts[0].Equals(CurrentUserSid + "_Classes", StringComparison.OrdinalIgnoreCase))
            return new RegPath(Hive.CurrentUser, rest.Length == 0 ? @"Software\Classes" : @"Software\Classes\" + rest);
        return path;
    }

    /// <summary>Expands the indirect string `@file,-id`; null if it isn't one (or isn't resolvable).</summary>
    public static unsafe string? Indirect(string text) {
        // Four characters are the shortest text that can hold "@", a file, a comma and an id.
        if (!text.StartsWith('@') || text.Length < 4) return null;
        char* buffer = stackalloc char[1024];
        try {
            // Zero is S_OK; the result is read up to its terminator.
            if (NativeMethods.SHLoadIndirectString(text, buffer, 1024u, 0) == 0)
                return new string(buffer);
            // a fallback behind the semicolon (the file itself missing): show its text
            var semicolon = text.LastIndexOf(';');
            // Only when text follows the semicolon; a trailing semicolon gives null.
            return semicolon > 0 && semicolon < text.Length - 1 ? text[(semicolon + 1)..] : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) {
            return null;
        }
    }
}
