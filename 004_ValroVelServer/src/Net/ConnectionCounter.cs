namespace ValroVel.Server.Net;

/// <summary>
/// Connections being served, in total and per client address.
///
/// Counting, not throttling: a connection may stay open a long time, so its length can't
/// enter the request rate limit. The per-address cap keeps one address from holding every
/// slot.
/// </summary>
internal sealed class ConnectionCounter
{
    private readonly object _sync = new();
    private readonly Dictionary<string, int> _perAddress = new(StringComparer.Ordinal);
    private int _total;
    private int _maxTotal;
    private int _maxPerAddress;

    public ConnectionCounter(int maxTotal, int maxPerAddress)
    {
        _maxTotal = maxTotal;
        _maxPerAddress = maxPerAddress;
    }

    /// <summary>
    /// Can change while running. Lowering it closes nothing; new connections from an address are
    /// refused until its count drops below the new value.
    /// </summary>
    public int MaxPerAddress
    {
        get => Volatile.Read(ref _maxPerAddress);
        set => Volatile.Write(ref _maxPerAddress, value);
    }

    public int Total { get { lock (_sync) return _total; } }

    public bool TryOpen(string address)
    {
        lock (_sync)
        {
            _perAddress.TryGetValue(address, out int open);
            // Refusal leaves both counts untouched, so a refused open must not be followed by
            // Close.
            if (_total >= _maxTotal || open >= _maxPerAddress) return false;
            _perAddress[address] = open + 1;
            _total++;
            return true;
        }
    }

    public void Close(string address)
    {
        lock (_sync)
        {
            // An address with no open connections is ignored, total included. Each Close has to
            // pair with a successful TryOpen.
            if (!_perAddress.TryGetValue(address, out int open)) return;
            if (open <= 1) _perAddress.Remove(address);
            else _perAddress[address] = open - 1;
            _total--;
        }
    }
}
