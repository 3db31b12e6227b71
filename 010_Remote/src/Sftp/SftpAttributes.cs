namespace Remote.Sftp;

/// <summary>
/// File metadata as the server reports it. Every field is optional and <see langword="null" /> means the server did not say.
/// </summary>
/// <remarks>
/// The permission bits are in the representation the server uses, which for OpenSSH and for every Unix server in practice is POSIX mode bits with the file type in the high nibble. A server on another platform may report something else entirely, and there is no way in the protocol to ask which.
/// </remarks>
public sealed record SftpAttributes
{
    public long? Size { get; init; }
    public uint? UserId { get; init; }
    public uint? GroupId { get; init; }
    public uint? Mode { get; init; }
    public DateTimeOffset? Accessed { get; init; }
    public DateTimeOffset? Modified { get; init; }

    public bool IsDirectory => (Mode & 0xF000) == 0x4000;
    public bool IsSymbolicLink => (Mode & 0xF000) == 0xA000;

    internal static SftpAttributes Read(ref Ssh.SshReader reader)
    {
        uint flags = reader.ReadUInt32();
        var result = new SftpAttributes();

        // Field order follows the flag bits as the draft-03 format lays them out: size, uid/gid,
        // permissions, times.
        if ((flags & 0x00000001) != 0)
        {
            // Sizes above long.MaxValue wrap to negative.
            result = result with { Size = (long)reader.ReadUInt64() };
        }

        if ((flags & 0x00000002) != 0)
        {
            result = result with { UserId = reader.ReadUInt32(), GroupId = reader.ReadUInt32() };
        }

        if ((flags & 0x00000004) != 0)
        {
            result = result with { Mode = reader.ReadUInt32() };
        }

        if ((flags & 0x00000008) != 0)
        {
            // Both times share one flag and are 32-bit unsigned seconds.
            result = result with
            {
                Accessed = DateTimeOffset.FromUnixTimeSeconds(reader.ReadUInt32()),
                Modified = DateTimeOffset.FromUnixTimeSeconds(reader.ReadUInt32()),
            };
        }

        // Extended attributes are each a pair of strings. They are read and dropped so the position stays aligned when the flag is set.
        if ((flags & 0x80000000) != 0)
        {
            for (uint count = reader.ReadUInt32(); count > 0; count--)
            {
                reader.ReadBinary(); // type
                reader.ReadBinary(); // data
            }
        }

        return result;
    }

    /// <summary>Writes the fields that are set, each behind its flag, in the order <see cref="Read"/> takes them.</summary>
    internal void Write(Ssh.SshWriter writer)
    {
        bool owner = UserId is not null || GroupId is not null;
        bool times = Accessed is not null || Modified is not null;
        writer.UInt32((Size is null ? 0u : 1u) | (owner ? 2u : 0u) | (Mode is null ? 0u : 4u) | (times ? 8u : 0u));
        if (Size is { } size) writer.UInt64((ulong)size);
        // The protocol sets both ids or both times together; the one not given is taken from the other.
        if (owner) writer.UInt32(UserId ?? GroupId!.Value).UInt32(GroupId ?? UserId!.Value);
        if (Mode is { } mode) writer.UInt32(mode);
        if (times)
            writer.UInt32((uint)(Accessed ?? Modified)!.Value.ToUnixTimeSeconds())
                .UInt32((uint)(Modified ?? Accessed)!.Value.ToUnixTimeSeconds());
    }
}
