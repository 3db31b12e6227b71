/*
 * Entry kinds in a backup: a key's full snapshot, a key that did not exist, or one value, which is
 * null if it was absent.
 */
using Reg.Native;

namespace Reg.Backups;

public abstract record BackupEntry
{
    public abstract RegPath Key { get; }
}

public sealed record KeyWas(KeySnapshot Snapshot) : BackupEntry
{
    public override RegPath Key => Snapshot.Key;
}

public sealed record KeyWasAbsent(RegPath AbsentKey) : BackupEntry
{
    public override RegPath Key => AbsentKey;
}

public sealed record ValueWas(RegPath Key, string Name, RegValue? Value) : BackupEntry;
