using System.Text.Json;
using Reg.Native;

namespace Reg.Backups;

/// <summary>
/// What one change needs to be undone: the key it touches, and what was there before.
/// </summary>
public abstract record BackupEntry(RegPath Key);

/// <summary>The key did not exist.</summary>
public sealed record KeyWasAbsent(RegPath Key) : BackupEntry(Key);

/// <summary>The key as it was - its subkeys and their values included.</summary>
public sealed record KeyWas(KeySnapshot Snapshot) : BackupEntry(Snapshot.Key);

/// <summary>One value of a key, as it was. A null Value means the value did not exist and is deleted on restore.</summary>
public sealed record ValueWas(RegPath Key, string Name, RegValue? Value) : BackupEntry(Key);
