using System.Security.Principal;

namespace Reg.Native;

public static class Elevation
{
    /// <summary>
    /// Computed once per process, because rights do not change while it runs and the lookup costs a
    /// token query.
    /// </summary>
    static readonly Lazy<bool> Once = new(() =>
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        // .NET has no Windows identity off Windows: there, the administrator is root.
        catch (PlatformNotSupportedException) { return Environment.IsPrivilegedProcess; }
    });

    /// <summary>Whether the process runs with administrator rights (whether HKEY_LOCAL_MACHINE is writable).</summary>
    public static bool IsAdministrator => Once.Value;
}
