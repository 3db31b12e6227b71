using System.Net;
using System.Net.Sockets;

namespace ValroVel.Server.Net;

/// <summary>
/// Who an HTTP listener serves: a list of individual addresses and CIDR ranges (10.8.0.4,
/// 100.64.0.0/10), or everyone.
///
/// IPv4 clients arrive as ::ffff:a.b.c.d when the listening socket is dual-stack, and the
/// two spellings are the same address — so an entry written either way covers both.
/// </summary>
internal sealed class IpAllowList
{
    public static readonly IpAllowList Anyone = new() { AllowsAnyone = true, Text = "*" };
    /// <summary>
    /// No ranges and not AllowsAnyone, so Contains is false for every address.
    /// </summary>
    public static readonly IpAllowList Nobody = new();

    private readonly List<(byte[] Address, int PrefixLength)> _ranges = [];

    public bool AllowsAnyone { get; private init; }

    public string Text { get; private init; } = "";

    /// <summary>Nothing is allowed in.</summary>
    public bool IsEmpty => !AllowsAnyone && _ranges.Count == 0;

    /// <summary>
    /// Comma-separated entries; "*" among them means everyone. No entries at all means
    /// everyone, or nobody when emptyMeansAnyone is false.
    /// </summary>
    public static IpAllowList Parse(string? text, bool emptyMeansAnyone = false)
    {
        // Commas, spaces and semicolons all separate entries, and empty pieces are dropped.
        var parts = (text ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return emptyMeansAnyone ? Anyone : Nobody;
        // "*" anywhere overrides every other entry.
        if (parts.Contains("*")) return Anyone;

        var list = new IpAllowList { Text = string.Join(", ", parts) };
        foreach (string part in parts)
        {
            int slash = part.IndexOf('/');
            string address = slash < 0 ? part : part[..slash];
            if (!IPAddress.TryParse(address, out var parsed))
                throw new FormatException("\"" + part + "\" is not an IP address or CIDR range.");
            parsed = Normalize(parsed);
            byte[] bytes = parsed.GetAddressBytes();
            int maxPrefix = bytes.Length * 8;
            int prefix = maxPrefix;
            // Without a slash the entry is a single host: /32 for IPv4, /128 for IPv6.
            if (slash >= 0 && (!int.TryParse(part[(slash + 1)..], out prefix) || prefix < 0 || prefix > maxPrefix))
                throw new FormatException("\"" + part + "\" has an invalid prefix length.");
            list._ranges.Add((Mask(bytes, prefix), prefix));
        }
        return list;
    }

    public bool Contains(IPAddress? address)
    {
        if (AllowsAnyone) return true;
        if (address == null) return false;
        byte[] bytes = Normalize(address).GetAddressBytes();
        foreach (var (network, prefix) in _ranges)
            if (network.Length == bytes.Length && Mask(bytes, prefix).AsSpan().SequenceEqual(network))
                return true;
        return false;
    }

    public static IPAddress Normalize(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6
            ? address.MapToIPv4()
            : address;

    private static byte[] Mask(byte[] bytes, int prefix)
    {
        var result = new byte[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
        {
            // For /10: byte 0 keeps 8 bits (0xFF), byte 1 keeps 2 (0xC0), and later bytes shift by
            // 8, which the byte cast turns into 0x00.
            int bitsHere = Math.Clamp(prefix - i * 8, 0, 8);
            result[i] = (byte)(bytes[i] & (0xFF << (8 - bitsHere)));
        }
        return result;
    }

    /// <summary>
    /// The rate key for a client address. IPv4 keys are the address itself.
    ///
    /// An IPv6 client, though, will very often hold several addresses: its temporary source
    /// addresses rotate within its /64. Keying those by full address would hand each of them
    /// a fresh rate bucket. So they are counted in /64 networks: everything one
    /// prefix-holder sends shares one bucket. Written with the CIDR notation the rest of
    /// this code already uses.
    /// </summary>
    public static string RateKey(IPAddress address)
    {
        address = Normalize(address);
        // IPv4 clients, including mapped ones, get one key per address.
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return address.ToString();
        // Bytes 8..15 are the 64 low bits: zeroing them leaves the network prefix. The
        // scope id is not carried over into the new address.
        byte[] bytes = address.GetAddressBytes();
        Array.Clear(bytes, 8, 8);
        // For example, 2001:db8:1:2:a:b:c:d becomes "2001:db8:1:2::/64".
        return new IPAddress(bytes) + "/64";
    }

    public override string ToString() => AllowsAnyone ? "*" : IsEmpty ? "(nobody)" : Text;
}
