namespace Remote.Link.Transport;

/// <summary>
/// Moves whole records, in order, reliably.
/// </summary>
public interface IRecordTransport : IAsyncDisposable
{
	/// <summary>
	/// A record is delivered whole and in order, never split or merged with another.
	/// </summary>
	ValueTask SendAsync(ReadOnlyMemory<byte> record, CancellationToken cancel);

	/// <summary>Returns null on orderly close.</summary>
	ValueTask<byte[]?> ReceiveAsync(CancellationToken cancel);

	/// <summary>Ends the link with a visible reason (policy, timeout, ...).</summary>
	Task CloseAsync(string reason);

	/// <summary>Drops the link without the closing handshake - a dead network.</summary>
	void Abort();
}
