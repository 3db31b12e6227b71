/*
 * Derives an Argon2id password hash and wraps it in a self-describing text record. Hash seeds two
 * blocks per lane from BLAKE2b digests of the costs and inputs. FillSegment then fills the rest
 * pass by pass, slice by slice and lane by lane, picking each reference block through IndexAlpha
 * and mixing it with the previous block in FillBlock. The last block of each lane is folded into
 * one and squeezed into the tag by VariableHash. HashPassword, Verify and NeedsRehash build on
 * Hash and on TryParse, which reads the costs, salt and hash back out of the stored string.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Remote.Link.Crypto;

/// <summary>
/// RFC 9106 Argon2id: a memory-hard password hash. Blocks are addressed
/// independently of the password during the first half of the first pass
/// (Argon2i) and by the memory contents everywhere else (Argon2d).
/// </summary>
public static class Argon2id
{
    /// <summary>
    /// A block is 128 64-bit words, 1024 bytes; Load and Store convert between the two forms
    /// little-endian.
    /// </summary>
    private const int BlockWords = 128;
    /// <summary>
    /// Each lane is cut into four segments; every lane finishes a slice before any lane starts the
    /// next.
    /// </summary>
    private const int SyncPoints = 4;
    private const uint Version = 0x13;
    private const uint TypeId = 2;

    public static byte[] Hash(
        ReadOnlySpan<byte> password,
        ReadOnlySpan<byte> salt,
        Parameters parameters,
        int tagLength = 32,
        ReadOnlySpan<byte> secret = default,
        ReadOnlySpan<byte> associated = default)
    {
        var lanes = parameters.Parallelism;
        // Eight KiB per lane keeps each lane at eight blocks or more, so every segment holds at
        // least two; TryParse repeats these limits.
        if (lanes is < 1 or > 255 || parameters.Iterations < 1 || parameters.MemoryKiB < 8 * lanes || tagLength < 4 || salt.Length < 8)
        {
            throw new ArgumentException("Argon2id needs at least one lane and one pass, 8 KiB of memory per lane, a salt of 8 bytes and a tag of 4.");
        }

        // H0 of RFC 9106, then two 1 KiB blocks per lane from variable-length BLAKE2b.
        var digest = new Blake2b(64);
        // Integers go in as 32-bit values and each variable-length input follows its length, so
        // empty secret and associated data still add a zero length.
        digest.Update((uint)lanes);
        digest.Update((uint)tagLength);
        digest.Update((uint)parameters.MemoryKiB);
        digest.Update((uint)parameters.Iterations);
        digest.Update(Version);
        digest.Update(TypeId);
        digest.Update((uint)password.Length);
        digest.Update(password);
        digest.Update((uint)salt.Length);
        digest.Update(salt);
        digest.Update((uint)secret.Length);
        digest.Update(secret);
        digest.Update((uint)associated.Length);
        digest.Update(associated);
        var h0 = digest.Final();

        // Rounds down to a multiple of four so the lane splits into equal segments. For 100 KiB
        // and 3 lanes: 100 / 12 = 8, times 4 gives 32 blocks per lane and 96 in all.
        var laneLength = parameters.MemoryKiB / (SyncPoints * lanes) * SyncPoints;
        var blocks = laneLength * lanes;
        var memory = new ulong[blocks * BlockWords];
        // Seed layout: the 64-byte H0, then the block index and the lane as 32-bit little-endian
        // values.
        Span<byte> seed = stackalloc byte[72];
        h0.CopyTo(seed);
        var first = new byte[1024];
        for (var lane = 0; lane < lanes; lane++)
        {
            for (var index = 0; index < 2; index++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(seed[64..], (uint)index);
                BinaryPrimitives.WriteUInt32LittleEndian(seed[68..], (uint)lane);
                VariableHash(seed, first);
                // Blocks 0 and 1 of each lane are seeded here, which is why FillSegment starts at
                // index 2 on the first segment of the first pass.
                Load(first, memory.AsSpan((lane * laneLength + index) * BlockWords, BlockWords));
            }
        }

        var instance = new Instance(memory, lanes, laneLength, laneLength / SyncPoints, blocks, parameters.Iterations);
        for (var pass = 0; pass < parameters.Iterations; pass++)
        {
            for (var slice = 0; slice < SyncPoints; slice++)
            {
                // The lane loop is innermost, so slice s of every lane is complete before slice s
                // + 1 of any lane; references into other lanes rely on this.
                for (var lane = 0; lane < lanes; lane++)
                {
                    FillSegment(instance, pass, lane, slice);
                }
            }
        }

        // XOR the final block of every lane together, then squeeze the tag out of it.
        var final = new ulong[BlockWords];
        for (var lane = 0; lane < lanes; lane++)
        {
            var source = memory.AsSpan(((lane + 1) * laneLength - 1) * BlockWords, BlockWords);
            for (var word = 0; word < BlockWords; word++)
            {
                final[word] ^= source[word];
            }
        }

        Store(final, first);
        var tag = new byte[tagLength];
        // The 1024-byte seeding buffer is reused to hold the folded block before it is hashed down
        // to tagLength.
        VariableHash(first, tag);
        CryptographicOperations.ZeroMemory(MemoryMarshalBytes(memory));
        return tag;
    }

    /// <summary>
    /// PHC-style text form, so the memory and time cost travel with the hash and
    /// can be raised later without rehashing everything.
    /// </summary>
    public static string HashPassword(string password, Parameters? parameters = null)
    {
        parameters ??= Parameters.Default;
        // A fresh 16-byte salt per call gives equal passwords different strings; the tag keeps its
        // default 32 bytes.
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Hash(Encoding.UTF8.GetBytes(password), salt, parameters);
        return $"$argon2id$v=19$m={parameters.MemoryKiB},t={parameters.Iterations},p={parameters.Parallelism}" +
            $"${Unpadded(salt)}${Unpadded(hash)}";
    }

    /// <summary>
    /// Verify in the algorithm and cost encoded in the string, so a hash made under
    /// heavier parameters keeps verifying after the server's defaults go up.
    /// </summary>
    public static bool Verify(string password, string encoded)
    {
        if (!TryParse(encoded, out var parameters, out var salt, out var hash))
        {
            return false;
        }

        // The tag length comes from the decoded hash, so a stored hash of any length from 4 bytes
        // up verifies.
        var computed = Hash(Encoding.UTF8.GetBytes(password), salt, parameters, hash.Length);
        // FixedTimeEquals takes the same time wherever the bytes differ; both sides are
        // hash.Length bytes long.
        return CryptographicOperations.FixedTimeEquals(computed, hash);
    }

    /// <summary>True when a stored hash is below the current cost and should be remade on next login.</summary>
    public static bool NeedsRehash(string encoded, Parameters? wanted = null)
    {
        wanted ??= Parameters.Default;
        // An unparsable string counts as needing a rehash. Parallelism is not compared, and a
        // stored cost above wanted returns false.
        return !TryParse(encoded, out var parameters, out _, out _)
            || parameters.MemoryKiB < wanted.MemoryKiB
            || parameters.Iterations < wanted.Iterations;
    }

    public static bool TryParse(string encoded, out Parameters parameters, out byte[] salt, out byte[] hash)
    {
        // Outputs are set first, so every false return leaves the defaults and empty arrays.
        parameters = Parameters.Default;
        salt = [];
        hash = [];
        var fields = encoded.Split('$');
        // A string starting with '$' splits into six fields: the empty prefix, algorithm, version,
        // cost list, salt and hash.
        if (fields.Length != 6 || fields[0].Length != 0 || fields[1] != "argon2id" || fields[2] != "v=19")
        {
            return false;
        }

        // A key left out stays zero and fails the bounds check; a key given twice keeps its last
        // value.
        var memory = 0;
        var time = 0;
        var parallelism = 0;
        foreach (var pair in fields[3].Split(','))
        {
            var keyValue = pair.Split('=');
            // Each pair must be one key and one positive integer, so "m=0" or "m=x" fails here.
            if (keyValue.Length != 2 || !int.TryParse(keyValue[1], out var value) || value <= 0)
            {
                return false;
            }

            switch (keyValue[0])
            {
                case "m": memory = value; break;
                case "t": time = value; break;
                case "p": parallelism = value; break;
                default: return false;
            }
        }

        // Bounds keep an attacker's header from turning verification into a memory grab.
        if (memory < 8 * Math.Max(1, parallelism) || memory > 1 << 20 || time < 1 || time > 64 || parallelism < 1 || parallelism > 255)
        {
            return false;
        }

        try
        {
            // Padded restores the '=' that Unpadded trimmed; malformed Base64 throws
            // FormatException, which becomes false.
            salt = Convert.FromBase64String(Padded(fields[4]));
            hash = Convert.FromBase64String(Padded(fields[5]));
        }
        catch (FormatException)
        {
            return false;
        }

        // With the bounds above, these match the checks at the top of Hash.
        if (salt.Length < 8 || hash.Length < 4)
        {
            return false;
        }

        parameters = new Parameters(memory, time, parallelism);
        return true;
    }

    /// <summary>
    /// Fills SegmentLength consecutive blocks of one lane in one slice, each from the block before
    /// it and a reference block chosen by a pseudo-random value.
    /// </summary>
    private static void FillSegment(Instance instance, int pass, int lane, int slice)
    {
        var memory = instance.Memory;
        // Password-independent addressing (Argon2i) for the first half pass, so the
        // traffic cannot be used to recover the password; Argon2d for everything else.
        var dataIndependent = pass == 0 && slice < SyncPoints / 2;
        var addressBlock = new ulong[BlockWords];
        var inputBlock = new ulong[BlockWords];
        var zeroBlock = new ulong[BlockWords];
        if (dataIndependent)
        {
            // Address-generation input: pass, lane, slice, total blocks, passes and type, with
            // word 6 a counter that NextAddresses bumps before each use.
            inputBlock[0] = (ulong)pass;
            inputBlock[1] = (ulong)lane;
            inputBlock[2] = (ulong)slice;
            inputBlock[3] = (ulong)instance.Blocks;
            inputBlock[4] = (ulong)instance.Passes;
            inputBlock[5] = TypeId;
        }

        var startIndex = 0;
        // The refill below fires only when startIndex is a multiple of 128, which 2 is not, so the
        // first address block is made here.
        if (pass == 0 && slice == 0)
        {
            startIndex = 2;
            if (dataIndependent)
            {
                NextAddresses(addressBlock, inputBlock, zeroBlock);
            }
        }

        var index = lane * instance.LaneLength + slice * instance.SegmentLength + startIndex;
        // A lane's first block, reached only on later passes, takes the lane's last block as
        // previous.
        var previous = index % instance.LaneLength == 0 ? index + instance.LaneLength - 1 : index - 1;

        for (; startIndex < instance.SegmentLength; startIndex++)
        {
            // After that wrap previous runs one lane ahead of index, so it is reset at the lane's
            // second block.
            if (index % instance.LaneLength == 1)
            {
                previous = index - 1;
            }

            ulong pseudoRandom;
            if (dataIndependent)
            {
                // One address block yields 128 values, one per block, so it is regenerated every
                // 128 blocks.
                if (startIndex % BlockWords == 0)
                {
                    NextAddresses(addressBlock, inputBlock, zeroBlock);
                }

                pseudoRandom = addressBlock[startIndex % BlockWords];
            }
            else
            {
                // Argon2d: the first word of the previous block, so the choice depends on memory
                // contents.
                pseudoRandom = memory[previous * BlockWords];
            }

            // The high 32 bits pick the lane; the low 32 bits go to IndexAlpha for the position.
            var referenceLane = (int)((pseudoRandom >> 32) % (ulong)instance.Lanes);
            if (pass == 0 && slice == 0)
            {
                // On the very first segment other lanes have no finished segment, so the reference
                // stays in its own lane.
                referenceLane = lane;
            }

            var position = IndexAlpha(instance, pass, slice, startIndex, (uint)pseudoRandom, referenceLane == lane);
            var reference = instance.LaneLength * referenceLane + position;
            // On later passes the new block is XORed into the old contents rather than replacing
            // them.
            FillBlock(
                memory.AsSpan(previous * BlockWords, BlockWords),
                memory.AsSpan(reference * BlockWords, BlockWords),
                memory.AsSpan(index * BlockWords, BlockWords),
                pass != 0);
            ++index;
            ++previous;
        }
    }

    // Non-uniform mapping of the 32-bit pseudo-random value onto [0, referenceAreaSize),
    // weighted towards the most recent blocks of the lane (RFC 9106, section 3.4.1.2).
    private static int IndexAlpha(Instance instance, int pass, int slice, int index, uint pseudoRandom, bool sameLane)
    {
        // Same-lane areas subtract one to leave out the previous block; other-lane areas drop
        // their newest block when index is 0.
        long referenceAreaSize;
        if (pass == 0)
        {
            if (slice == 0)
            {
                referenceAreaSize = index - 1;
            }
            else if (sameLane)
            {
                referenceAreaSize = slice * instance.SegmentLength + index - 1;
            }
            else
            {
                referenceAreaSize = slice * instance.SegmentLength + (index == 0 ? -1 : 0);
            }
        }
        else
        {
            // On later passes the area is the whole lane minus the segment being rewritten.
            referenceAreaSize = sameLane
                ? instance.LaneLength - instance.SegmentLength + index - 1
                : instance.LaneLength - instance.SegmentLength + (index == 0 ? -1 : 0);
        }

        var relative = (ulong)pseudoRandom;
        // Squaring and keeping the high 32 bits skews toward zero, and subtracting from size - 1
        // favours newer blocks. For size 100 and pseudoRandom 2^31: relative = 2^30, 100 * 2^30 >>
        // 32 = 25, value = 74.
        relative = relative * relative >> 32;
        var value = (ulong)(referenceAreaSize - 1) - ((ulong)referenceAreaSize * relative >> 32);

        // Later passes start the window at the next segment and wrap. Lane 32, segment 8, pass 1,
        // slice 1, value 20: 16 + 20 = 36, position 4.
        var start = (pass != 0 && slice != SyncPoints - 1 ? (slice + 1) * instance.SegmentLength : 0) + (long)value;
        return (int)((ulong)start % (ulong)instance.LaneLength);
    }

    private static void NextAddresses(ulong[] address, ulong[] input, ulong[] zero)
    {
        // The counter makes each batch of 128 values distinct; the output is the input compressed
        // twice against a zero block.
        input[6]++;
        FillBlock(zero, input, address, false);
        // reference and next are the same array here, which FillBlock allows because it reads all
        // of reference into r before writing next.
        FillBlock(zero, address, address, false);
    }

    private static void FillBlock(ReadOnlySpan<ulong> previous, ReadOnlySpan<ulong> reference, Span<ulong> next, bool withXor)
    {
        // r is permuted in place; t keeps its starting value, XORed with the old block on later
        // passes, for the final feed-forward.
        Span<ulong> r = stackalloc ulong[BlockWords];
        Span<ulong> t = stackalloc ulong[BlockWords];
        for (var i = 0; i < BlockWords; i++)
        {
            r[i] = reference[i] ^ previous[i];
            t[i] = withXor ? r[i] ^ next[i] : r[i];
        }

        // Eight BlaMka rounds over the rows of the 8x16-word matrix, then eight
        // over the columns made of word pairs at strides 2 and 16.
        for (var i = 0; i < 8; i++)
        {
            var p = 16 * i;
            Round(r, p, p + 1, p + 2, p + 3, p + 4, p + 5, p + 6, p + 7, p + 8, p + 9, p + 10, p + 11, p + 12, p + 13, p + 14, p + 15);
        }

        for (var i = 0; i < 8; i++)
        {
            // Column i takes words 2i and 2i + 1 from each of the eight rows, 16 words apart.
            var p = 2 * i;
            Round(r, p, p + 1, p + 16, p + 17, p + 32, p + 33, p + 48, p + 49, p + 64, p + 65, p + 80, p + 81, p + 96, p + 97, p + 112, p + 113);
        }

        for (var i = 0; i < BlockWords; i++)
        {
            next[i] = t[i] ^ r[i];
        }
    }

    private static void Round(Span<ulong> v, int v0, int v1, int v2, int v3, int v4, int v5, int v6, int v7, int v8, int v9, int v10, int v11, int v12, int v13, int v14, int v15)
    {
        // Four column steps, then four diagonal steps, as in a BLAKE2b round.
        GB(v, v0, v4, v8, v12);
        GB(v, v1, v5, v9, v13);
        GB(v, v2, v6, v10, v14);
        GB(v, v3, v7, v11, v15);
        GB(v, v0, v5, v10, v15);
        GB(v, v1, v6, v11, v12);
        GB(v, v2, v7, v8, v13);
        GB(v, v3, v4, v9, v14);
    }

    private static void GB(Span<ulong> v, int a, int b, int c, int d)
    {
        // BLAKE2b's G with additions replaced by BlaMka; rotations stay 32, 24, 16 and 63 bits.
        v[a] = BlaMka(v[a], v[b]);
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 32);
        v[c] = BlaMka(v[c], v[d]);
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 24);
        v[a] = BlaMka(v[a], v[b]);
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 16);
        v[c] = BlaMka(v[c], v[d]);
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 63);
    }

    // The multiplication BLAKE2b lacks: a cheap nonlinearity on top of addition
    // and rotation.
    private static ulong BlaMka(ulong x, ulong y)
    {
        // Wraps modulo 2^64, and only the low 32 bits of each input are multiplied. Example: x =
        // 3, y = 5 gives 3 + 5 + 2 * 15 = 38.
        return x + y + 2UL * ((x & 0xFFFFFFFFUL) * (y & 0xFFFFFFFFUL));
    }

    /// <summary>
    /// BLAKE2b of the length-prefixed input when the output is 64 bytes or fewer,
    /// otherwise a chain of 64-byte digests of which the first halves are kept -
    /// RFC 9106's H'.
    /// </summary>
    private static void VariableHash(ReadOnlySpan<byte> input, Span<byte> output)
    {
        var unpadded = output.Length;
        if (unpadded <= 64)
        {
            var single = new Blake2b(unpadded);
            // The output length is hashed in as a 32-bit prefix, so different lengths give
            // unrelated outputs.
            single.Update((uint)unpadded);
            single.Update(input);
            single.Final().CopyTo(output);
            return;
        }

        var digest = new Blake2b(64);
        digest.Update((uint)unpadded);
        digest.Update(input);
        var chained = digest.Final();
        chained.AsSpan(0, 32).CopyTo(output);
        var written = 32;
        // Each round hashes the previous 64-byte digest and keeps its first 32 bytes until at most
        // 64 remain. For 1024 bytes, 30 halves fill 960 bytes and the last digest supplies 64.
        while (unpadded - written > 64)
        {
            chained = Blake2b.Hash(chained, 64);
            chained.AsSpan(0, 32).CopyTo(output[written..]);
            written += 32;
        }

        // The remainder here is always 33 to 64 bytes, asked for exactly and written whole.
        Blake2b.Hash(chained, unpadded - written).CopyTo(output[written..]);
    }

    private static void Load(ReadOnlySpan<byte> bytes, Span<ulong> words)
    {
        for (var i = 0; i < BlockWords; i++)
        {
            words[i] = BinaryPrimitives.ReadUInt64LittleEndian(bytes[(i * 8)..]);
        }
    }

    private static void Store(ReadOnlySpan<ulong> words, Span<byte> bytes)
    {
        for (var i = 0; i < BlockWords; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(bytes[(i * 8)..], words[i]);
        }
    }

    private static Span<byte> MemoryMarshalBytes(ulong[] memory) => MemoryMarshal.AsBytes(memory.AsSpan());

    private static string Unpadded(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=');

    /// <summary>
    /// Pads to the next multiple of four: length 5 gets three '=', length 8 gets none.
    /// </summary>
    private static string Padded(string text) => text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');

    public sealed record Parameters(int MemoryKiB, int Iterations, int Parallelism)
    {
        // ~19 MiB, 2 passes, one lane.
        public static Parameters Default { get; } = new(MemoryKiB: 19456, Iterations: 2, Parallelism: 1);
    }

    /// <summary>
    /// Geometry shared by every FillSegment call of one hash; Memory is the flat array of Blocks *
    /// 128 words.
    /// </summary>
    private sealed record Instance(ulong[] Memory, int Lanes, int LaneLength, int SegmentLength, int Blocks, int Passes);
}
