namespace ValroVel.Server.Net;

/// <summary>
/// One bucket per key (an IP address): holds up to `burst` requests and refills them at
/// `perMinute` a minute. A client can spend its whole burst at once and then has to settle
/// for the refill rate, so a short spike of logins or session creations passes while
/// sustained hammering gets a 429 with the seconds left until the next attempt fits.
///
/// Why token buckets and not fixed windows: a fixed window forgives a flood that straddles
/// the boundary — doing 2×limit requests in one second by fixed window looks like two
/// perfectly legal seconds. With a bucket the 2×limit second can't all happen, because
/// accruing the second half means waiting out the refill of the first.
///
/// Thread-safe: many connection threads ask at once. One lock around a small dictionary; at
/// the request rates an HTTP server sees this is nowhere near the bottleneck, and a
/// ConcurrentDictionary wouldn't make the read-modify-write of a bucket any simpler.
/// </summary>
internal sealed class RateLimiter
{
    private readonly double _perMs;
    private readonly double _burst;
    private readonly object _sync = new();
    private readonly Dictionary<string, Bucket> _buckets = new(StringComparer.Ordinal);
    private long _nextSweep;

    public RateLimiter(double perMinute, double burst)
    {
        // For example, 30 a minute gives 0.0005 tokens per millisecond, one token every 2 seconds.
        _perMs = perMinute / 60000;
        // The burst is at least 1, so a single take can succeed on a full bucket.
        _burst = Math.Max(1, burst);
    }

    /// <summary>Returns false when the bucket can't cover `tokens`, i.e. the client is over its limit.</summary>
    public bool TryTake(string key, double tokens = 1)
    {
        long now = Environment.TickCount64;
        lock (_sync)
        {
            // The sweep runs under the same lock as the take. _nextSweep starts at 0, so the first
            // call sweeps an empty dictionary.
            if (now >= _nextSweep) Sweep(now);
            if (!_buckets.TryGetValue(key, out var bucket))
            {
                // A new client comes in with a full bucket — otherwise every one of them
                // would have to wait out a refill before its first legitimate request.
                bucket = new Bucket { Tokens = _burst, Updated = now };
                _buckets[key] = bucket;
            }
            // Refill for the time elapsed, capped at the burst. At 30 a minute, 10 idle seconds
            // add 5 tokens. A refused take still advances Updated, so no time is counted twice.
            bucket.Tokens = Math.Min(_burst, bucket.Tokens + (now - bucket.Updated) * _perMs);
            bucket.Updated = now;
            if (bucket.Tokens < tokens) return false;
            bucket.Tokens -= tokens;
            return true;
        }
    }

    /// <summary>Would a take of `tokens` succeed right now, without taking them?</summary>
    public bool CanTake(string key, double tokens = 1)
    {
        long now = Environment.TickCount64;
        lock (_sync)
        {
            // An unknown key counts as a full bucket, but no bucket is created and nothing is
            // refilled or stored.
            if (!_buckets.TryGetValue(key, out var bucket)) return true;
            return Math.Min(_burst, bucket.Tokens + (now - bucket.Updated) * _perMs) >= tokens;
        }
    }

    /// <summary>True when the bucket holds a full burst again, i.e. the key has gone quiet. The key needn't exist yet.</summary>
    public bool IsFull(string key)
    {
        long now = Environment.TickCount64;
        lock (_sync)
        {
            if (!_buckets.TryGetValue(key, out var bucket)) return true;
            return bucket.Tokens + (now - bucket.Updated) * _perMs >= _burst;
        }
    }

    /// <summary>Seconds until one more request fits — the Retry-After value for a 429.</summary>
    public int RetryAfterSeconds(string key)
    {
        lock (_sync)
        {
            if (!_buckets.TryGetValue(key, out var bucket) || _perMs <= 0) return 1;
            // The wait covers the deficit for one token. For example, with 0.25 tokens at 30 a
            // minute, 0.75 / 0.0005 = 1500 ms, which rounds up to 2 seconds. With no refill rate
            // there is nothing to divide by, so the answer is 1.
            double deficit = Math.Max(0, 1 - bucket.Tokens);
            return Math.Max(1, (int)Math.Ceiling(deficit / _perMs / 1000));
        }
    }

    /// <summary>A successful login forgives the failures that preceded it.</summary>
    public void Reset(string key)
    {
        // The next request from this key starts with a full bucket.
        lock (_sync) _buckets.Remove(key);
    }

    /// <summary>
    /// Drops the buckets that have refilled completely; a returning client gets a full one
    /// anyway. Runs at most once a minute so the request path stays cheap.
    /// </summary>
    private void Sweep(long now)
    {
        // A bucket dropped here is rebuilt full on the next request, the same state it would have
        // reached by refilling.
        _nextSweep = now + 60000;
        var idle = new List<string>();
        foreach (var (key, bucket) in _buckets)
            if (bucket.Tokens + (now - bucket.Updated) * _perMs >= _burst)
                idle.Add(key);
        foreach (var key in idle) _buckets.Remove(key);
    }

    private sealed class Bucket
    {
        public double Tokens;
        public long Updated;
    }
}
