/*
 * Carries a failure's error category and, when one is supplied, a reason text reported by the
 * server.
 */
namespace Remote.Vnc;

public sealed class VncException : Exception
{
    public VncException(VncErrorKind kind, string message, Exception? inner = null, string? reason = null) : base(message, inner)
    {
        Kind = kind;
        ServerReason = reason;
    }

    public VncErrorKind Kind { get; }

    public string? ServerReason { get; }
}
