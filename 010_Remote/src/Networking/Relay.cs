using Remote.Files;

namespace Remote.Networking;

/// <summary>
/// One file read <index>through a relay</index>: its bytes, where it was stored, and the relay
/// that carried it.
/// </summary>
/// <param name="Content">The bytes that were transferred.</param>
/// <param name="Item">The path the relay stored the file at.</param>
/// <param name="Through">The address of the relay that carried it.</param>
public sealed record RemoteRead(byte[] Content, FileItem Item, string Through);

/// <summary>
/// One file handed to <index>another device</index> through a relay, stored where the other side
/// will find it.
/// </summary>
/// <param name="Item">Where the file was stored on the other side.</param>
/// <param name="Through">The address of the relay used.</param>
/// <param name="Restored">One of our own files coming back to us.</param>
public sealed record RemoteSaved(FileItem Item, string Through, bool Restored);
