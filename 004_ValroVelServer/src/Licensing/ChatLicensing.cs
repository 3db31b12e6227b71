using Welradex.Licensing;

namespace ValroVel.Server.Licensing;

/// <summary>
/// Chat's side of the license service: its product name, its CLIC1 file format and the client
/// that talks to the service.
/// </summary>
internal static class ChatLicensing
{
    /// <summary>
    /// This same name goes to blob verification and to the service client, so a license issued for
    /// another product fails verification.
    /// </summary>
    public const string Product = "chat";
    public const string FingerprintVersion = "chat-fp-v1";

    public static readonly LicenseFileFormat FileFormat = new("CLIC1", "chat-license-v1");

    /// <summary>What to type when there is no license file yet (the first start).</summary>
    public static string WithoutKey { get; } = "activate this server, in a dashboard's About or with \""
        + (OperatingSystem.IsWindows() ? "" : "sudo ")
        + "chat --activate --email you@example.com --license-key CHA-XXXXX-XXXXX-XXXXX-XXXXX\" on it "
        + "(the free license, from the license portal, has a key too)";

    /// <summary>This host's identity, as the seat's fingerprint is built from it.</summary>
    public static IMachineIdentitySource ReadMachine()
        => SystemMachineIdentity.Read(true);

    /// <summary>A client for the license service, naming this product and build.</summary>
    public static LicenseClient Client() => new(Product, "ValroVel/" + ServerVersion.Current);

    /// <summary>The download key of the license file kept in <paramref name="directory"/>.</summary>
    public static string DownloadKey(string directory, IMachineIdentitySource? identity = null)
        => ServerLicense.Load(directory, identity ?? ReadMachine(), DateTimeOffset.UtcNow).DownloadKey;

    /// <summary>What the portal records about such a server: its machine name, and what build it is.</summary>
    public static ActivationDetails Details(string? machineName)
        => new(machineName is { Length: > 0 } ? machineName : Environment.MachineName, null,
            ActivationDetails.ThisEdition, ServerVersion.Current);

    /// <summary>Verifies a CLIC1 blob against this host's identity and projects it onto the server's license model.</summary>
    public static bool TryVerify(string blobJson, string machineFingerprint, DateTimeOffset now,
        out LicensePayload? payload, out string? reason)
    {
        // payload stays null on every failure path, and reason then comes from LicenseBlob.
        payload = null;
        if (!LicenseBlob.TryVerify(blobJson, Product, false, machineFingerprint, now,
                out SignedLicense? license, out reason))
            return false;

        // A negative seat count means no agent cap and stays -1; any other count is at least 1.
        int agents = license!.Seats < 0 ? -1 : Math.Max(1, license.Seats);
        // Examples: 0 seats becomes 1, -3 becomes -1 and 5 stays 5. Entitlements are derived from
        // this adjusted count, not from the raw seat count.
        payload = new LicensePayload(
            license.LicenseId, license.ActivationId, license.Tier, agents,
            license.Expiry, license.LicenseExpiresAt,
            LicenseEntitlements.FromFeatures(license.Tier, agents, license.Features),
            license.IssuedAt, license.MachineFingerprint, license.Licensee);
        return true;
    }

    /// <summary>The operator's next move for a code (worded for a console and the panel's modal alike).</summary>
    public static string? Advice(string? code) => code switch
    {
        "seats_exhausted" => "That license is already activated on another server. Deactivate it there (or release it in the license portal) first.",
        "license_not_found" => "Check the e-mail address and the license key: they have to belong together, and the key has to be a Chat license's.",
        "license_inactive" => "That license has been canceled or has expired. Renew it in the license portal.",
        "totp_setup_required" => "Finish setting up two-factor authentication in the license portal first.",
        "totp_invalid" or "totp_required" => "The two-factor code was wrong or already used. Wait for the next one.",
        "rate_limited" => "Too many attempts from here. Wait a while, then try again.",
        "network" => "This server needs to reach https://license.welradex.com (port 443). Check DNS, the firewall and any proxy.",
        _ => null,
    };
}
    /// <summary>The running server's own version (its assembly's release stamp).</summary>
    internal static class ServerVersion
    {
        /// <summary>
        /// This is read once, on the type's first use. It is the build string sent to the service
        /// and stored in activation details.
        /// </summary>
        public static string Current { get; } = Release.VersionOf(typeof(ServerVersion).Assembly);
    }
