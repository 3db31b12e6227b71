namespace Reg;

/// <summary>A registry root key.</summary>
public enum Hive
{
    /// <summary>
    /// The order of these is used as stored values elsewhere; new ones go at the end.
    /// </summary>
    ClassesRoot,
    CurrentUser,
    LocalMachine,
    Users,
    CurrentConfig,
}
