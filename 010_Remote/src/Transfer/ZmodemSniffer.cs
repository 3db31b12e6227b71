using System.Buffers.Binary;

namespace Remote.Transfer;

/// <summary>
/// Watches terminal output for the signature that opens a ZMODEM transfer. Everything before the signature is
/// passed to the terminal. A tail that could still be the start of a signature is held back until the next call.
/// </summary>
public sealed class ZmodemSniffer
{
    /// <summary>
    /// Passes <paramref name="data"/> to <paramref name="terminal"/>, up to any signature it finds. When the
    /// signature is followed by <c>0</c> or <c>1</c>, <paramref name="transfer"/> receives the bytes from the
    /// signature on. The result is <c>true</c> for <c>0</c>, <c>false</c> for <c>1</c>, and <c>null</c> when no
    /// transfer starts.
    /// </summary>
    public bool? Feed(ReadOnlySpan<byte> data, Action<byte[]> terminal, out byte[] transfer)
    {
        // Empty until a transfer starts, so callers can read it on every path.
        transfer = [];
        ReadOnlySpan<byte> what = ZmodemLink.Signature;

        // Nothing held over and no byte that could open a signature: everything goes straight through.
        if (_held.Length == 0 && data.IndexOf(what[0]) < 0)
        { terminal(data.ToArray()); return null; }

        // The held tail goes first so a signature split across two calls is found whole.
        var held  = _held;
        var bytes = new byte[held.Length + data.Length];
        var seen  = 0;
        held.CopyTo(bytes, seen);
        seen += held.Length;
        data.CopyTo(bytes.AsSpan(seen));
        seen += data.Length;

        _held = [];
        var searched = 0;
        while (true)
        {
            var at = bytes.AsSpan(searched).IndexOf(what);
            if (at < 0) break;
            at += searched;

            // A signature at the very end cannot yet be told apart from ordinary output, so it is
            // held back for the next call.
            if (at + what.Length == bytes.Length)
            { _held = bytes[at..]; Pass(terminal, bytes[..at]); return null; }

            var next = bytes[at + what.Length];
            if (next is (byte)'0' or (byte)'1')
            {
                transfer = bytes[at..];
                Pass(terminal, bytes[..at]);
                return next == (byte)'0';
            }
            // Resuming one past the match finds a later signature even when it overlaps this one.
            searched = at + 1;
        }

        // The longest tail that could still open a signature is held back; the rest is passed on.
        var run = Math.Min(what.Length - 1, bytes.Length);
        while (run > 0 && !what.StartsWith(bytes.AsSpan(bytes.Length - run))) run--;
        // With run at 0, the whole buffer is passed on and nothing is held.
        _held = bytes[^run..];
        Pass(terminal, bytes[..^run]);
        return null;
    }

    // Empty chunks are not passed on.
    private static void Pass(Action<byte[]> terminal, byte[] bytes)
        { if (bytes.Length > 0) terminal(bytes); }

    private byte[] _held = [];
}
