namespace Remote.Ssh;

/// <summary>
/// The names of the methods agreed on for a connection.
/// </summary>
/// <remarks>
/// <para>
/// The two sides of the connection each send a list of the methods they know, for each kind of
/// thing that both sides have to do the same way. The client's favourites come first, and the
/// connection uses the first of the client's methods that the server also knows.
/// </para>
/// </remarks>
public sealed record SshNegotiated(
    string KeyExchange,
    string HostKey,
    string CipherToServer,
    string CipherToClient,
    string MacToServer,
    string MacToClient,
    string CompressionToServer,
    string CompressionToClient)
{
    /// <summary>The cipher and its MAC as one line, for something that wants to show it to the user.</summary>
    public string Summary => CipherToClient + (MacToClient.Length == 0 ? "" : " + " + MacToClient);
}
