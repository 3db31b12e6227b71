using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;

namespace Remote.Ssh;

/// <summary>One end-to-end SSH stream — a remote terminal, command, file copy, or subsystem.</summary>
public sealed class SshChannel : IAsyncDisposable
{
	private readonly SshConnection _connection;
	private readonly Channel<byte[]?> _incoming = Channel.CreateUnbounded<byte[]?>(
		new UnboundedChannelOptions { SingleReader = true });
	private readonly Queue<TaskCompletionSource<bool>> _replies = new();
	private readonly SemaphoreSlim _writeGate = new(1, 1);
	private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly TaskCompletionSource _opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly Lock _gate = new();
	private TaskCompletionSource _windowOpened =
		new(TaskCreationOptions.RunContinuationsAsynchronously);
	private long _remoteWindow;
	private uint _remoteMaximumPacket;
	private uint _consumed;
	private byte[]? _current;
	private int _currentOffset;
	private bool _closeSent, _eofSent;
	private Exception? _failure;
	private MemoryStream? _errorOutput;

	/// <summary>The initial receive window this implementation offers: two megabytes.</summary>
	internal const uint InitialWindow = 2048U * 1024;
	/// <summary>The receive packet limit this implementation offers: thirty-two kilobytes.</summary>
	internal const uint MaximumPacket = 32 * 1024;

	internal SshChannel(SshConnection connection, uint localId)
	{
		_connection = connection;
		LocalId = localId;
	}

	internal uint LocalId { get; }
	internal uint RemoteId { get; private set; }
	internal Task Opened => _opened.Task;

	/// <summary>Completes when the channel closes for any reason.</summary>
	public Task Completion => _closed.Task;
	public bool IsClosed => _closed.Task.IsCompleted;

	/// <summary>The remote program's exit status, where one was reported.</summary>
	public int? ExitStatus { get; private set; }

	/// <summary>The remote program's exit signal, where it ended that way.</summary>
	public string? ExitSignal { get; private set; }

	/// <summary>When true data the server sends on its standard error stream is captured for
	/// <see cref="ErrorOutput"/> instead of being merged with standard output.</summary>
	public bool SeparateErrorOutput
	{
		get => _errorOutput is not null;
		// Setting this replaces the buffer, dropping anything already captured.
		set => _errorOutput = value ? new MemoryStream() : null;
	}

	/// <summary>Raised when the remote program writes to its standard error.</summary>
	public event Action? ErrorOutputReceived;

	/// <summary>Everything the remote program wrote to its standard error.</summary>
	public string ErrorOutput
	{
		// GetBuffer may be longer than the data, so Length bounds the decode.
		get { using (_gate.EnterScope()) { return _errorOutput is null ? "" : Encoding.UTF8.GetString(_errorOutput.GetBuffer(), 0, (int)_errorOutput.Length); } }
	}

	public Task<bool> RequestPtyAsync(string terminalType, int columns, int rows, bool backspaceSendsDelete = true, CancellationToken cancellationToken = default)
	{
		var modes = new SshWriter(256);
		// The modes are opcode and value pairs ended by a zero byte. The first value follows
		// backspaceSendsDelete: 127 or 8.
		modes.Byte(3).UInt32(backspaceSendsDelete ? 127U : 8).Byte(42).UInt32(1);
		modes.Byte(128).UInt32(38400).Byte(129).UInt32(38400).Byte(0);
		return RequestAsync("pty-req", w =>
		{
			// The two zeros are the pixel width and height, left unspecified.
			w.String(terminalType).UInt32((uint)columns).UInt32((uint)rows).UInt32(0).UInt32(0).Binary(modes.Span);
		}, wantReply: true, cancellationToken);
	}

	public Task<bool> RequestShellAsync(CancellationToken cancellationToken = default) =>
		RequestAsync("shell", _ => { }, wantReply: true, cancellationToken);

	public Task<bool> RequestExecAsync(string command, CancellationToken cancellationToken = default) =>
		RequestAsync("exec", w => w.String(command), wantReply: true, cancellationToken);

	public Task<bool> RequestSubsystemAsync(string name, CancellationToken cancellationToken = default) =>
		RequestAsync("subsystem", w => w.String(name), wantReply: true, cancellationToken);

	/// <summary>Asks the server to set an environment variable for the program this channel runs.</summary>
	public Task<bool> SetEnvironmentAsync(string name, string value, CancellationToken cancellationToken = default) =>
		RequestAsync("env", w => w.String(name).String(value), wantReply: true, cancellationToken);

	public Task ChangeWindowAsync(int columns, int rows, CancellationToken cancellationToken = default) =>
		RequestAsync("window-change", w => w.UInt32((uint)columns).UInt32((uint)rows).UInt32(0).UInt32(0), false, cancellationToken);

	public Task SendSignalAsync(string signal, CancellationToken cancellationToken = default) =>
		RequestAsync("signal", w => w.String(signal), wantReply: false, cancellationToken);

	private async Task<bool> RequestAsync(string type, Action<SshWriter> arguments, bool wantReply, CancellationToken cancellationToken)
	{
		var writer = new SshWriter(256).Byte(SshMessage.ChannelRequest).UInt32(RemoteId).String(type).Boolean(wantReply);
		arguments(writer);
		TaskCompletionSource<bool>? reply = null;
		await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			ThrowIfClosed();
			if (wantReply)
			{
				reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				// Replies carry no identifier, so they are matched first in, first out. Queuing
				// under the write gate keeps the queue in the order requests were sent. A
				// cancelled wait leaves its entry queued, so later replies still line up.
				using (_gate.EnterScope()) { _replies.Enqueue(reply); }
			}
			try { await _connection.SendAsync(writer.Memory, cancellationToken).ConfigureAwait(false); }
			catch when (reply is not null)
			{
				// The request never went out, so its entry must not take a later reply.
				using (_gate.EnterScope())
				{
					var count = _replies.Count;
					for (var i = 0; i < count; i++)
					{
						var queued = _replies.Dequeue();
						if (queued != reply) { _replies.Enqueue(queued); }
					}
				}
				throw;
			}
		}
		finally { _writeGate.Release(); }
		return reply is null || await reply.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Receives the bytes the program writes to its standard output (and, unless separated,
	/// its standard error), waiting for more when none are buffered. Returns 0 once the program
	/// finishes and everything received has been read.</summary>
	public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
	{
		if (buffer.Length == 0) { return 0; }
		// _current and _currentOffset hold a partly read chunk between calls, so reads must not
		// overlap; the queue also assumes a single reader.
		if (_current is null)
		{
			// A close with an inner exception is a failure and is rethrown. A plain completion is
			// end of data and returns 0.
			try { _current = await _incoming.Reader.ReadAsync(cancellationToken).ConfigureAwait(false); _currentOffset = 0; }
			catch (ChannelClosedException ex) when (ex.InnerException is not null) { throw Rethrow(ex.InnerException); }
			catch (ChannelClosedException) { return 0; }
		}
		var copied = 0;
		while (true)
		{
			var count = Math.Min(buffer.Length - copied, _current.Length - _currentOffset);
			_current.AsMemory(_currentOffset, count).CopyTo(buffer[copied..]);
			_currentOffset += count;
			copied += count;
			if (_currentOffset < _current.Length) { break; }
			_current = null;
			if (copied == buffer.Length || !_incoming.Reader.TryRead(out _current)) { break; }
			_currentOffset = 0;
		}
		Consumed((uint)copied);
		return copied;
	}

	/// <summary>Sends program input, waiting out whatever window space the server allows.</summary>
	public async ValueTask WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
	{
		await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			while (data.Length > 0)
			{
				int count;
				Task windowOpened;
				lock (_gate)
				{
					ThrowIfClosed();
					// Sends at most the window left and the agreed packet size, and reserves that
					// share under the lock before sending. For example, 100,000 bytes with a
					// 32,768-byte limit and ample window go out as three 32,768-byte packets and
					// one of 1,696.
					count = (int)Math.Min(Math.Min(data.Length, _remoteWindow), _remoteMaximumPacket);
					_remoteWindow -= count;
					windowOpened = _windowOpened.Task;
				}
				// The task was captured under the lock, so a window adjust that lands between the
				// lock and this wait still completes it, and Finish completes it too, so the loop
				// wakes and ThrowIfClosed reports the close.
				if (count == 0) { await windowOpened.WaitAsync(cancellationToken).ConfigureAwait(false); continue; }

				var writer = new SshWriter(count + 16).Byte(SshMessage.ChannelData).UInt32(RemoteId).Binary(data.Span[..count]);
				await _connection.SendAsync(writer.Memory, cancellationToken).ConfigureAwait(false);
				data = data[count..];
			}
		}
		finally { _writeGate.Release(); }
	}

	/// <summary>Tells the server no further input is coming.</summary>
	public async Task SendEofAsync(CancellationToken cancellationToken = default)
	{
		await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			// End-of-input is sent at most once, and not after the channel is closing.
			if (_eofSent || _closeSent || IsClosed) { return; }
			_eofSent = true;
			await _connection.SendAsync(new SshWriter(256).Byte(SshMessage.ChannelEof).UInt32(RemoteId).Memory, cancellationToken).ConfigureAwait(false);
		}
		finally { _writeGate.Release(); }
	}

	/// <summary>Closes the channel. The remote program, if any, is not necessarily stopped — send
	/// end-of-input or a break signal first if it ought to finish.</summary>
	public async Task CloseAsync()
	{
		bool send;
		// Close is only sent once the open was confirmed, because RemoteId is unknown before then.
		// _closeSent is set either way, which also stops further writes and window adjusts.
		using (_gate.EnterScope()) { send = !_closeSent && !IsClosed && _opened.Task.IsCompletedSuccessfully; _closeSent = true; }
		if (send)
		{
			try { await _connection.SendAsync(new SshWriter(256).Byte(SshMessage.ChannelClose).UInt32(RemoteId).Memory, CancellationToken.None).ConfigureAwait(false); }
			catch (SshException) { /* The connection dropped anyway. */ }
		}
		Finish(null);
	}

	public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);

	/// <summary>The channel as an ordinary <see cref="Stream"/>.</summary>
	public Stream AsStream() => new ChannelStream(this);

	private void Consumed(uint count)
	{
		uint adjust = 0;
		using (_gate.EnterScope())
		{
			_consumed += count;
			// The window is topped up only after half of it has been read: with a 2 MiB window,
			// one adjust of at least 1,048,576 bytes. Nothing is sent once the channel is closing.
			if (_consumed >= InitialWindow / 2 && !IsClosed && !_closeSent) { adjust = _consumed; _consumed = 0; }
		}
		if (adjust > 0) { _connection.Post(new SshWriter(256).Byte(SshMessage.ChannelWindowAdjust).UInt32(RemoteId).UInt32(adjust).ToArray()); }
	}

	private void ThrowIfClosed()
	{
		if (_failure is not null) { throw Rethrow(_failure); }
		if (IsClosed || _closeSent) { throw new SshException("The channel is closed."); }
	}

	/// <summary>
	/// Wraps rather than rethrowing the stored exception, so each throw gets its own stack. A
	/// disconnect keeps its type and reason code.
	/// </summary>
	private static Exception Rethrow(Exception failure) => failure is SshDisconnectedException disconnected
		? new SshDisconnectedException(disconnected.Message, disconnected.ReasonCode, disconnected)
		: new SshException(failure.Message, failure);

	internal void OnOpenConfirmation(uint remoteId, uint window, uint maximumPacket)
	{
		RemoteId = remoteId;
		_remoteWindow = window;
		// The server's limit is capped at our own 32 KiB and kept at least 1, so a zero from the
		// server cannot leave WriteAsync waiting forever on a count of 0.
		_remoteMaximumPacket = Math.Max(1, Math.Min(maximumPacket, MaximumPacket));
		_opened.TrySetResult();
	}

	internal void OnOpenFailure(uint reason, string description)
	{
		var suffix = description.Length > 0 ? SshTransport.Printable(description) : reason switch
		{
			1 => "it is not allowed",
			2 => "the connection failed",
			3 => "the server does not know that kind of channel",
			4 => "the server is short of resources",
			_ => "reason " + reason,
		};
		var exception = new SshChannelOpenException("The server refused to open the channel: " + suffix + ".", reason);
		_opened.TrySetException(exception);
		Finish(exception);
	}

	internal void OnWindowAdjust(uint bytes)
	{
		TaskCompletionSource window;
		using (_gate.EnterScope())
		{
			_remoteWindow += bytes;
			window = _windowOpened;
			// Each adjust swaps in a fresh source, so a writer that has already woken waits on the
			// new one next time.
			_windowOpened = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		}
		window.TrySetResult();
	}

	internal void OnData(ReadOnlySpan<byte> data, bool extended)
	{
		// An empty chunk must not be queued, because ReadAsync would then return 0, which callers
		// take as end of stream.
		if (data.Length == 0) { return; }
		// Separated error output never reaches the reader, so it is counted as consumed here or
		// the server's window would never reopen. Capture stops at 1 MiB, but later bytes are
		// still counted.
		if (extended && _errorOutput is not null)
		{
			using (_gate.EnterScope())
			{
				if (_errorOutput.Length < 1 << 20) { _errorOutput.Write(data); }
			}
			Consumed((uint)data.Length);
			ErrorOutputReceived?.Invoke();
			return;
		}
		// The span is only valid during this call, so it is copied.
		_incoming.Writer.TryWrite(data.ToArray());
	}

	internal void OnEof() => _incoming.Writer.TryComplete();

	internal void OnReply(bool success)
	{
		TaskCompletionSource<bool>? waiting;
		using (_gate.EnterScope()) { _replies.TryDequeue(out waiting); }
		waiting?.TrySetResult(success);
	}

	internal bool OnRequest(string type, ref SshReader arguments)
	{
		switch (type)
		{
			case "exit-status":
				// The status is sent unsigned, so values above int.MaxValue come out negative.
				ExitStatus = (int)arguments.ReadUInt32();
				return true;
			case "exit-signal":
				ExitSignal = arguments.ReadString();
				return true;
			default:
				return false;
		}
	}

	internal bool OnClose()
	{
		bool notify;
		// Returns true when this side had not yet sent its own close.
		using (_gate.EnterScope()) { notify = !_closeSent; _closeSent = true; }
		Finish(null);
		return notify;
	}

	internal void Finish(Exception? failure)
	{
		TaskCompletionSource window;
		List<TaskCompletionSource<bool>> replies;
		using (_gate.EnterScope())
		{
			// Runs once. Pending replies get false on a clean close or the failure on an error,
			// and the incoming queue completes with the failure so ReadAsync rethrows it.
			if (_closed.Task.IsCompleted) { return; }
			_failure = failure;
			_closed.TrySetResult();
			window = _windowOpened;
			replies = [.. _replies];
			_replies.Clear();
		}
		_opened.TrySetException(failure ?? new SshException("The channel was closed before it opened."));
		_incoming.Writer.TryComplete(failure);
		window.TrySetResult();
		foreach (var reply in replies)
		{
			if (failure is null) { reply.TrySetResult(false); } else { reply.TrySetException(Rethrow(failure)); }
		}
		_connection.Forget(this);
	}

	private sealed class ChannelStream(SshChannel channel) : Stream
	{
		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => true;
		public override long Length => throw new NotSupportedException();
		public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		// .NET Framework's Stream has no span or memory members to override: there these are the class's own.
#if NETFRAMEWORK
		public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => channel.ReadAsync(buffer, cancellationToken);
#else
		public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => channel.ReadAsync(buffer, cancellationToken);
#endif
		public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => channel.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
#if NETFRAMEWORK
		public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => channel.WriteAsync(buffer, cancellationToken);
#else
		public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => channel.WriteAsync(buffer, cancellationToken);
#endif
		public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => channel.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
		public override int Read(byte[] buffer, int offset, int count) => channel.ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
		public override void Write(byte[] buffer, int offset, int count) => channel.WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
		public override void Flush() { }
		public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		protected override void Dispose(bool disposing)
		{
			if (disposing) { channel.CloseAsync(); }
			base.Dispose(disposing);
		}
	}
}

/// <summary>The server refused to open a channel.</summary>
public sealed class SshChannelOpenException(string message, uint reason) : SshException(message)
{
	public uint Reason { get; } = reason;
}
