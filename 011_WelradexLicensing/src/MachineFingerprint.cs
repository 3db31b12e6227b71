using System.Security.Cryptography;
using System.Text;

namespace Welradex.Licensing;

/// <summary>
/// The machine's fingerprint: its five identity facts under a product's purpose ("chat-fp-v1"). The raw
/// string keys the license file; its hash is what the license server binds a licence to.
/// </summary>
public static class MachineFingerprint
{
    public static string RawString(IMachineIdentitySource identity, string purpose) =>
        $"{purpose}\ncpu={identity.Cpu}\nboard={identity.Board}\ndisk={identity.Disk}\nmac={identity.Mac}\nos={identity.Os}";

    /// <summary>SHA-256 of the raw string, lower-case hex.</summary>
    public static string Hash(string raw) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    /// <summary>How many of the five facts could be read.</summary>
    public static int ComponentCount(IMachineIdentitySource identity) =>
        new[] { identity.Cpu, identity.Board, identity.Disk, identity.Mac, identity.Os }.Count(fact => fact.Length > 0);
}
