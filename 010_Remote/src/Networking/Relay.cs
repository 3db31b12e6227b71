using Remote.Files;

namespace Remote.Networking;

/// <summary>
/// One file read <index>through a relay</index>: its bytes, where it was stored, and the relay
/// that carried it.
/// </summary>
/// <param name="Content">The bytes that were transferred.</param>
/// <param name="Item">The path the relay stored the file at.</param>
/// <param name="Through">The account it was read as through sudo; null when read as the signed-in user.</param>
public sealed record RemoteRead(byte[] Content, FileItem Item, string? Through = null);

/// <summary>
/// One file handed to <index>another device</index> through a relay, stored where the other side
/// will find it.
/// </summary>
/// <param name="Item">Where the file was stored on the other side.</param>
/// <param name="Through">The account it was written as through sudo; null when written as the signed-in user.</param>
/// <param name="Restored">Whether the owner or mode the file had was put back after writing it.</param>
public sealed record RemoteSaved(FileItem Item, string? Through = null, bool Restored = false);
