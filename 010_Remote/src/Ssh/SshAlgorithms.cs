using System.Security.Cryptography;

namespace Remote.Ssh;

/// <summary>A message authentication algorithm and the length of what it adds to a packet.</summary>
internal sealed record MacAlgorithm(string Name, HashAlgorithmName Hash, int KeySize, int TagSize, bool EncryptThenMac);

/// <summary>A cipher, the lengths its keys and nonces come out at, and whether it authenticates its own output.</summary>
internal sealed record CipherAlgorithm(string Name, int KeySize, int IvSize, bool Authenticated);

/// <summary>The algorithms a connection is willing to use, in preference order.</summary>
public sealed record SshAlgorithms
{
    /// <summary>
    /// Default holds only the current algorithms, with no legacy ones and no compression.
    /// </summary>
    public static SshAlgorithms Default { get; } = new();

    /// <summary>
    /// Everything this program can handle: the defaults, the legacy algorithms, and zlib compression besides none.
    /// </summary>
    public static SshAlgorithms Supported { get; } = new SshAlgorithms().WithLegacy()
        with { Compression = ["none", "zlib@openssh.com"] };

    /// <summary>
    /// A copy with the <see cref="Legacy"/> key exchanges, host keys and MACs appended after this set's own,
    /// leaving out any that are already present.
    /// </summary>
    public SshAlgorithms WithLegacy() => this with
    {
        KeyExchange = [.. KeyExchange, .. Legacy.KeyExchange.Except(KeyExchange)],
        HostKey = [.. HostKey, .. Legacy.HostKey.Except(HostKey)],
        Macs = [.. Macs, .. Legacy.Macs.Except(Macs)]
    };

    /// <summary>
    /// A copy that offers zlib compression ahead of none when <paramref name="compress"/> is set, and only none
    /// otherwise.
    /// </summary>
    public SshAlgorithms WithCompression(bool compress) => this with
    {
        Compression = compress ? ["zlib@openssh.com", "none"] : ["none"]
    };

    /// <summary>Older algorithms, offered only after the current ones.</summary>
    public static class Legacy
    {
        /// <summary>
        /// Legacy lists hold only names that Default does not offer, so WithLegacy on Default
        /// appends all of them.
        /// </summary>
        public static IReadOnlyList<string> KeyExchange { get; } = ["diffie-hellman-group14-sha1", "diffie-hellman-group1-sha1"];
        public static IReadOnlyList<string> HostKey { get; } = ["ssh-rsa"];
        /// <summary>
        /// Both sha1 MACs resolve in Mac, so a server that offers only these can still be used.
        /// </summary>
        public static IReadOnlyList<string> Macs { get; } = ["hmac-sha1-etm@openssh.com", "hmac-sha1"];
    }

    /// <summary>Names that signal extension negotiation and strict key exchange.</summary>
    internal const string ExtInfoClient = "ext-info-c";
    /// <summary>
    /// The client and server forms are separate names, and each side checks for the other's.
    /// </summary>
    internal const string StrictKexClient = "kex-strict-c-v00@openssh.com";
    internal const string StrictKexServer = "kex-strict-s-v00@openssh.com";

    /// <summary>
    /// Order is preference order, so the curve25519 names come before the NIST curves and the
    /// finite-field groups.
    /// </summary>
    public IReadOnlyList<string> KeyExchange { get; init; } = [
        "curve25519-sha256", "curve25519-sha256@libssh.org",
        "ecdh-sha2-nistp256", "ecdh-sha2-nistp384", "ecdh-sha2-nistp521",
        "diffie-hellman-group-exchange-sha256", "diffie-hellman-group16-sha512", "diffie-hellman-group14-sha256"
    ];

    public IReadOnlyList<string> HostKey { get; init; } = [
        "ssh-ed25519", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521",
        "rsa-sha2-512", "rsa-sha2-256"
    ];

    /// <summary>
    /// The gcm and chacha20 ciphers come first because they authenticate their own output and need
    /// no separate MAC.
    /// </summary>
    public IReadOnlyList<string> Ciphers { get; init; } = [
        "aes256-gcm@openssh.com", "aes128-gcm@openssh.com", "chacha20-poly1305@openssh.com",
        "aes256-ctr", "aes192-ctr", "aes128-ctr"
    ];

    /// <summary>
    /// Every name here and in Legacy.Macs must have a case in Mac, or Mac throws once it is agreed.
    /// </summary>
    public IReadOnlyList<string> Macs { get; init; } = [
        "hmac-sha2-256-etm@openssh.com", "hmac-sha2-512-etm@openssh.com",
        "hmac-sha2-256", "hmac-sha2-512"
    ];

    /// <summary>
    /// Only none is offered by default; Supported and WithCompression are the only places that add
    /// zlib.
    /// </summary>
    public IReadOnlyList<string> Compression { get; init; } = ["none"];

    /// <summary>
    /// Every cipher name offered must have a case here, since an agreed name with no case throws.
    /// </summary>
    internal static CipherAlgorithm Cipher(string name) => name switch
    {
        // Key and IV lengths in bytes; chacha20-poly1305 takes no IV.
        "aes256-gcm@openssh.com" => new(name, KeySize: 32, IvSize: 12, Authenticated: true),
        "aes128-gcm@openssh.com" => new(name, KeySize: 16, IvSize: 12, Authenticated: true),
        "chacha20-poly1305@openssh.com" => new(name, KeySize: 64, IvSize: 0, Authenticated: true),
        "aes256-ctr" => new(name, KeySize: 32, IvSize: 16, Authenticated: false),
        "aes192-ctr" => new(name, KeySize: 24, IvSize: 16, Authenticated: false),
        "aes128-ctr" => new(name, KeySize: 16, IvSize: 16, Authenticated: false),
        _ => throw new SshProtocolException($"The cipher {name} is not one this program has.")
    };

    /// <summary>
    /// For HMAC the key length matches the tag length, for example 32 and 32 bytes for
    /// hmac-sha2-256.
    /// </summary>
    internal static MacAlgorithm Mac(string name) => name switch
    {
        // Key and tag lengths in bytes; the etm forms compute the MAC over the encrypted packet.
        "hmac-sha2-256-etm@openssh.com" => new(name, HashAlgorithmName.SHA256, KeySize: 32, TagSize: 32, EncryptThenMac: true),
        "hmac-sha2-512-etm@openssh.com" => new(name, HashAlgorithmName.SHA512, KeySize: 64, TagSize: 64, EncryptThenMac: true),
        "hmac-sha1-etm@openssh.com" => new(name, HashAlgorithmName.SHA1, KeySize: 20, TagSize: 20, EncryptThenMac: true),
        "hmac-sha2-256" => new(name, HashAlgorithmName.SHA256, KeySize: 32, TagSize: 32, EncryptThenMac: false),
        "hmac-sha2-512" => new(name, HashAlgorithmName.SHA512, KeySize: 64, TagSize: 64, EncryptThenMac: false),
        "hmac-sha1" => new(name, HashAlgorithmName.SHA1, KeySize: 20, TagSize: 20, EncryptThenMac: false),
        _ => throw new SshProtocolException($"The MAC {name} is not one this program has.")
    };

    /// <summary>
    /// A MAC is needed only for the ctr ciphers; the gcm and chacha20 codecs ignore mac and macKey,
    /// so a null mac is accepted for them.
    /// </summary>
    internal static PacketCodec Codec(CipherAlgorithm cipher, MacAlgorithm? mac, byte[] key, byte[] iv, byte[] macKey) =>
        cipher.Name switch
        {
            "chacha20-poly1305@openssh.com" => new ChaChaPolyCodec(key),
            "aes256-gcm@openssh.com" or "aes128-gcm@openssh.com" => new GcmCodec(key, iv),
            _ => new CtrHmacCodec(key, iv, mac ?? throw new SshProtocolException("No MAC was agreed for a cipher that needs one."), macKey)
        };
}
