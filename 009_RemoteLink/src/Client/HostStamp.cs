using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Remote.Link.Client;

/// <summary>
/// The Host's settings, written on the tail of the executable itself. The Host reads its own
/// file, so unlike a side file handed along next to it the stamp cannot be detached.
/// </summary>
public sealed record HostStamp
{
    // The two forms of the answer: a quick one stands inside a single process and belongs
    // to whoever opened it; an installed one is wanted by an account and overlays a service.
    public const string Quick = "quick";
    public const string Install = "install";

    static readonly byte[] Magic = "RHSTAMP1"u8.ToArray();
    const int MaxJson = 64 * 1024;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public required string Gateway { get; init; }

    public string? Certificate { get; init; }

    public required string Kind { get; init; }

    public string? Code { get; init; }

    public string? Name { get; init; }

    public bool Unattended { get; init; }

    public bool Direct { get; init; }

    public long Made { get; init; }

    // Mirrors the executable names: an admin who saves the file by hand should get one that fits.
    [JsonIgnore]
    public string FileName => Kind == Install ? "remote-host-setup.exe" : "remote-host-quick.exe";

    /// <summary>
    /// A new image: whatever stamp stood at its end is dropped first, so a host downloaded again
    /// carries one chosen now, not the ticket of the host it was derived from.
    /// </summary>
    public byte[] AppendTo(ReadOnlySpan<byte> program)
    {
        // Any old stamp is cut off first, so stamps never pile up and the result holds exactly
        // one.
        var plain = program[..PlainLength(program)];
        var json = JsonSerializer.SerializeToUtf8Bytes(this, Json);
        // Layout is program, JSON, a 4-byte little-endian length, then the magic. A 200-byte JSON
        // adds 212 bytes after the program.
        var image = new byte[plain.Length + json.Length + 4 + Magic.Length];

        plain.CopyTo(image);
        json.CopyTo(image.AsSpan(plain.Length));
        BinaryPrimitives.WriteInt32LittleEndian(image.AsSpan(plain.Length + json.Length), json.Length);
        Magic.CopyTo(image.AsSpan(image.Length - Magic.Length));
        return image;
    }

    /// <summary>null when the file carries no stamp of this build's shape.</summary>
    public static HostStamp? Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            // Too short to hold even the length and magic, so there is no stamp.
            if (stream.Length < Magic.Length + 4) return null;

            var tail = new byte[Magic.Length + 4];
            stream.Seek(-tail.Length, SeekOrigin.End);
            stream.ReadExactly(tail);

            // The tail holds the length in its first 4 bytes and the magic in the rest.
            var length = BinaryPrimitives.ReadInt32LittleEndian(tail);
            // The length bound of 1 to 64 KiB, within the file, keeps the read from allocating
            // huge buffers or seeking before the start of the file.
            if (!tail.AsSpan(4).SequenceEqual(Magic) || length <= 0 || length > MaxJson || length > stream.Length - tail.Length)
                return null;

            var json = new byte[length];
            stream.Seek(-tail.Length - length, SeekOrigin.End);
            stream.ReadExactly(json);

            var stamp = JsonSerializer.Deserialize<HostStamp>(json, Json);
            // Only a stamp with a gateway and a known kind counts. Anything else reads as no
            // stamp.
            return stamp is { Gateway.Length: > 0, Kind: Quick or Install } ? stamp : null;
        }
        catch (Exception fail) when (fail is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // The stamp is found from the end: the magic last, its length just before it. Anything that
    // does not fit behind them is no stamp, and the whole file is the program.
    static int PlainLength(ReadOnlySpan<byte> program)
    {
        if (program.Length < Magic.Length + 4 || !program[^Magic.Length..].SequenceEqual(Magic))
            return program.Length;

        var length = BinaryPrimitives.ReadInt32LittleEndian(program[^(Magic.Length + 4)..]);
        // A magic with an impossible length is not a stamp, so the whole file is kept as program
        // rather than cut at a wrong offset.
        return length > 0 && length <= MaxJson && length <= program.Length - Magic.Length - 4
            ? program.Length - Magic.Length - 4 - length
            : program.Length;
    }

    /// <summary>
    /// Serialized with the same options as the stamp itself, so null fields are left out here too.
    /// </summary>
    internal string ToJson() => Encoding.UTF8.GetString(JsonSerializer.SerializeToUtf8Bytes(this, Json));
}
