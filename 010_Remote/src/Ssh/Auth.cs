using System.Threading.Channels;

namespace Remote.Ssh;

public sealed record SshPromptRequest(string Name, string Instruction, IReadOnlyList<SshPrompt> Prompts);
public sealed class SshHostKeyException(string message) : SshException(message);

/// <summary>
/// An authenticated SSH connection that opens channels. Owns a read loop that routes
/// incoming packets to their channels; everything is closed together when it is disposed.
/// </summary>
public sealed class SshConnection : IAsyncDisposable
{
	const string Service = "ssh-connection";
	readonly CancellationTokenSource _lifetime = new();
	readonly SshTransport _transport;
	readonly Dictionary<uint, SshChannel> _channels = [];
	readonly Queue<TaskCompletionSource<bool>> _globalReplies = [];
	/// <summary>
	/// The send loop is the only reader, so posted packets go out in the order they were posted.
	/// </summary>
	readonly Channel<byte[]> _outbox = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
	readonly SemaphoreSlim _globalGate = new(1, 1);
	readonly Lock _gate = new();
	/// <summary>
	/// Continuations run asynchronously so that whoever awaits Ended never runs inside End while
	/// its caller is still finishing.
	/// </summary>
	readonly TaskCompletionSource<Exception?> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
	uint _nextChannel;
	Task? _reader, _sender;
	Exception? _failure;
	bool _disposed;

	SshConnection(SshTransport transport) => _transport = transport;

	/// <summary>The "SSH-2.0-..." identification the server sent.</summary>
	public string ServerVersion => _transport.RemoteVersion;
	/// <summary>The algorithms the two sides agreed on.</summary>
	public SshNegotiated Negotiated => _transport.Negotiated;
	/// <summary>The public key the server proved it holds, after an automatic check.</summary>
	public SshPublicKey HostKey => _transport.ServerHostKey!;
	/// <summary>The identifier bound into public-key sign-ins.</summary>
	public ReadOnlySpan<byte> SessionId => _transport.SessionId;
	public bool IsAuthenticated { get; private set; }
	public bool IsConnected => !_ended.Task.IsCompleted && !_disposed;
	/// <summary>Anything the server chose to say before signing in; usually the rules of the machine.</summary>
	public event Action<string>? BannerReceived;
	/// <summary>Completes when the connection ends; carries the reason when it ended by surprise.</summary>
	public Task<Exception?> Ended => _ended.Task;

	/// <summary>
	/// Runs the transport handshake over the stream and asks for the sign-in service.
	/// </summary>
	public static async Task<SshConnection> ConnectAsync(Stream stream, SshConnectionOptions options, CancellationToken cancellationToken)
	{
		var transport = new SshTransport(stream, options.Algorithms, options.SoftwareVersion, false) { HostKeyVerifier = options.HostKeyVerifier };
		try
		{
			await transport.ConnectAsync(cancellationToken).ConfigureAwait(false);
			// Message 5 asks for the sign-in service; anything but 6 back means the service was
			// refused.
			await transport.SendAsync(new SshWriter(256).Byte(5).String("ssh-userauth").Memory, cancellationToken).ConfigureAwait(false);
			var reply = await transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
			if (reply[0] != 6)
				throw new SshProtocolException("The server does not offer signing in.");
			return new SshConnection(transport);
		}
		catch
		{
			// A failed handshake must not leave the stream open; the caller never receives a
			// connection to dispose.
			await transport.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>
	/// Asks what methods this account may use. Most servers refuse this sign-in directly,
	/// since there is nothing to sign in with.
	/// </summary>
	public Task<SshAuthResult> AuthenticateNoneAsync(string user, CancellationToken cancellationToken) =>
		AuthenticateAsync(Request(user, "none"), null, cancellationToken);

	public Task<SshAuthResult> AuthenticatePasswordAsync(string user, string password, CancellationToken cancellationToken) =>
		AuthenticateAsync(
			Request(user, "password").Boolean(false).String(password),
			(_, packet) =>
			{
				// The handler receives the whole packet, so byte 0 is the message number and is
				// skipped here.
				var prompt = new SshReader(packet.AsSpan(1)).ReadString();
				return Task.FromResult(new SshAuthResult(false, false, [], prompt.Length > 0
					? SshTransport.Printable(prompt)
					: "The server wants this password changed before it can be used. Change it on the server first."));
			},
			cancellationToken);

	/// <summary>
	/// Proves the account holds the private half of this key. Old SHA-1 RSA signatures
	/// are tried only when asked for, so that nobody is taken by surprise.
	/// </summary>
	public async Task<SshAuthResult> AuthenticatePublicKeyAsync(string user, ISshSigner key,
		CancellationToken cancellationToken, bool allowSha1 = false)
	{
		// Materialized once so that every attempt walks the same candidate list.
		var candidates = SignatureAlgorithmsFor(key.PublicKey, allowSha1).ToArray();
		var result = new SshAuthResult(false, false, [], null);
		foreach (var algorithm in candidates)
		{
			var blob = key.PublicKey.Blob.ToArray();
			var accepted = false;
			// The server answers about the key first and asks for the signature only if it likes
			// the key.
			result = await AuthenticateAsync(
				Request(user, "publickey").Boolean(false).String(algorithm).Binary(blob),
				(_, _) => { accepted = true; return Task.FromResult(new SshAuthResult(false, false, [], null)); },
				cancellationToken).ConfigureAwait(false);
			// When the server never asked for a signature, its answer is final unless it merely
			// refused this algorithm.
			if (!accepted)
			{
				// The server refused this algorithm; try the next while it still allows public keys.
				if (!result.Success && result.Methods.Contains("publickey")) continue;
				return result;
			}
			var request = Request(user, "publickey").Boolean(true).String(algorithm).Binary(blob);
			// The signed data is the session identifier as a length-prefixed field followed by the
			// exact request, which binds the signature to this connection.
			var signed = new SshWriter(256).Binary(_transport.SessionId).Raw(request.Span).ToArray();
			var signature = await key.SignAsync(algorithm, signed, cancellationToken).ConfigureAwait(false);
			return await AuthenticateAsync(request.Binary(signature), null, cancellationToken).ConfigureAwait(false);
		}
		return result;
	}

	/// <summary>
	/// Answers whatever the server asks: a password, a code, a key to unlock, and so on.
	/// The answers are expected in the same order and count they were asked in.
	/// </summary>
	public Task<SshAuthResult> AuthenticateKeyboardInteractiveAsync(string user,
		Func<SshPromptRequest, CancellationToken, Task<string?[]?>> respond, CancellationToken cancellationToken) =>
		AuthenticateAsync(Request(user, "keyboard-interactive").String("").String(""), async (_, packet) =>
		{
			var prompt = ReadPrompts(packet);
			// A round with no prompts is still answered, with a count of zero; a null from the
			// callback cancels the sign-in.
			var answers = prompt.Prompts.Count == 0 ? [] : await respond(prompt, cancellationToken).ConfigureAwait(false)
				?? throw new OperationCanceledException("The sign-in was canceled.");
			var w = new SshWriter(256).Byte(61).UInt32((uint)answers.Length);
			foreach (var answer in answers)
				w.String(answer!);
			await _transport.SendAsync(w.Memory, cancellationToken).ConfigureAwait(false);
			// Returning null keeps the sign-in loop waiting for the server's next message.
			return null;
		}, cancellationToken);

	static SshPromptRequest ReadPrompts(byte[] packet)
	{
		var reader = new SshReader(packet.AsSpan(1));
		var name = SshTransport.Printable(reader.ReadString());
		var instruction = SshTransport.Printable(reader.ReadString());
		reader.ReadBinary(); // language tag
		var count = reader.ReadUInt32();
		var prompts = new List<SshPrompt>();
		// At most 32 prompts are read, whatever count the server claims, so a huge count cannot
		// make this loop run long.
		for (var i = 0; i < count && i < 32; i++) // a sane prompt never asks more than a few at once
			prompts.Add(new(SshTransport.Printable(reader.ReadString()), reader.ReadBoolean()));
		return new(name, instruction, prompts);
	}

	IEnumerable<string> SignatureAlgorithmsFor(SshPublicKey key, bool allowSha1)
	{
		var ours = key.SignatureAlgorithms.Where(a => a != "ssh-rsa" || allowSha1).ToList();
		var server = _transport.ServerSignatureAlgorithms;
		if (server.Count > 0)
		{
			var both = ours.Where(server.Contains).ToList();
			// When both sides share algorithms only the first shared one is tried; otherwise all
			// of ours are tried in turn.
			if (both.Count > 0) return both.Take(1);
		}
		return ours;
	}

	static SshWriter Request(string user, string method) =>
		new SshWriter(256).Byte(SshMessage.UserauthRequest).String(user).String(Service).String(method);

	async Task<SshAuthResult> AuthenticateAsync(SshWriter request,
		Func<byte, byte[], Task<SshAuthResult>>? methodMessage, CancellationToken cancellationToken)
	{
		if (IsAuthenticated) throw new InvalidOperationException("The connection is signed in already.");
		await _transport.SendAsync(request.Memory, cancellationToken).ConfigureAwait(false);
		while (true)
		{
			var packet = await _transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
			// 60 to 79 are the sign-in method's own numbers; what they mean depends on
			// the sign-in, so each method hands its handler the exact packet it arrived in.
			switch (packet[0])
			{
			case SshMessage.UserauthBanner:
				BannerReceived?.Invoke(SshTransport.Printable(new SshReader(packet.AsSpan(1)).ReadString()));
				break;
			case SshMessage.UserauthSuccess:
				// The loops start only once signed in, because before that the sign-in reads
				// packets directly from the transport.
				IsAuthenticated = true;
				await _transport.AuthenticatedAsync().ConfigureAwait(false);
				_sender = Task.Run(SendLoopAsync);
				_reader = Task.Run(ReadLoopAsync);
				return new SshAuthResult(true, false, [], null);
			case SshMessage.UserauthFailure:
				var (methods, partial) = ReadFailure(packet);
				return new(false, partial, methods, null);
			// Numbers 60 to 79 go to the handler only when the method supplied one; otherwise they
			// fall through to the protocol error.
			case >= 60 and <= 79 when methodMessage is not null:
				if (await methodMessage(packet[0], packet).ConfigureAwait(false) is { } outcome)
					return outcome;
				break;
			default:
				throw new SshProtocolException($"The server sent message {packet[0]} in the middle of the sign-in.");
			}
		}
	}

	static (string[] Methods, bool PartialSuccess) ReadFailure(byte[] packet)
	{
		var reader = new SshReader(packet.AsSpan(1));
		return (reader.ReadNameList(), reader.ReadBoolean());
	}

	/// <summary>Opens a session channel.</summary>
	public Task<SshChannel> OpenSessionAsync(CancellationToken cancellationToken) =>
		OpenChannelAsync("session", _ => { }, cancellationToken);

	/// <summary>Opens a channel that carries bytes to a destination the other side can reach.</summary>
	public Task<SshChannel> OpenTunnelAsync(string host, int port, CancellationToken cancellationToken) =>
		OpenChannelAsync("direct-tcpip", w => w.String(host).UInt32((uint)port).String("127.0.0.1").UInt32(0), cancellationToken);

	async Task<SshChannel> OpenChannelAsync(string type, Action<SshWriter> arguments, CancellationToken cancellationToken)
	{
		SshChannel channel;
		lock (_gate)
		{
			ThrowIfEnded();
			// The id is taken and registered under the lock so the read loop can find the channel
			// as soon as the server confirms it.
			channel = new(this, _nextChannel++);
			_channels.Add(channel.LocalId, channel);
		}
		var w = new SshWriter(256).Byte(SshMessage.ChannelOpen).String(type).UInt32(channel.LocalId)
			.UInt32(SshChannel.InitialWindow).UInt32(SshChannel.MaximumPacket);
		arguments(w);
		try
		{
			await _transport.SendAsync(w.Memory, cancellationToken).ConfigureAwait(false);
			await channel.Opened.WaitAsync(cancellationToken).ConfigureAwait(false);
			return channel;
		}
		catch (OperationCanceledException)
		{
			// A canceled open may still be confirmed later; the channel is then closed so it does
			// not stay open with nobody holding it.
			_ = channel.Opened.ContinueWith(_ => channel.CloseAsync(),
				TaskContinuationOptions.OnlyOnRanToCompletion);
			throw;
		}
	}

	/// <summary>Asks the server if it is still there; a dead path shows up as the wait timing out.</summary>
	public async Task<bool> KeepAliveAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		// The gate keeps queue order equal to send order, since replies to global requests carry
		// no identifier and are matched first in, first out.
		await _globalGate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			lock (_gate)
			{
				ThrowIfEnded();
				_globalReplies.Enqueue(reply);
			}
			await _transport.SendAsync(
				new SshWriter(256).Byte(SshMessage.GlobalRequest)
					.String("keepalive@openssh.com").Boolean(true).Memory,
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// The request did not go out, so its entry leaves the queue and later replies keep
			// their order.
			lock (_gate)
			{
				var kept = _globalReplies.Where(r => r != reply).ToArray();
				_globalReplies.Clear();
				foreach (var r in kept) _globalReplies.Enqueue(r);
			}
			throw;
		}
		finally { _globalGate.Release(); }
		try
		{
			// Timing out leaves the reply in the queue, so a late answer is still matched to it
			// and later replies keep their order.
			await reply.Task.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
			return true;
		}
		catch (TimeoutException) { return false; }
	}

	public Task RekeyAsync(CancellationToken cancellationToken = default) => _transport.RekeyAsync(cancellationToken);
	internal int KeyExchanges => _transport.Exchanges;

	internal ValueTask SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
	{
		ThrowIfEnded();
		return _transport.SendAsync(payload, cancellationToken);
	}

	// Packets posted here are sent in order by one loop, so the caller never waits for the network.
	internal void Post(byte[] payload) => _outbox.Writer.TryWrite(payload);
	async Task SendLoopAsync()
	{
		try
		{
			await foreach (var payload in _outbox.Reader.ReadAllAsync(_lifetime.Token).ConfigureAwait(false))
				await _transport.SendAsync(payload, _lifetime.Token).ConfigureAwait(false);
		}
		catch (Exception e) when (e is OperationCanceledException or SshException or ObjectDisposedException) { }
	}

	internal void Forget(SshChannel channel)
	{
		lock (_gate) _channels.Remove(channel.LocalId);
	}

	void ThrowIfEnded()
	{
		// A fresh exception is thrown each time so every caller gets its own stack trace, with the
		// original kept inside.
		if (_failure is not null)
			throw _failure is SshDisconnectedException d
				? new SshDisconnectedException(d.Message, d.ReasonCode, d)
				: new SshDisconnectedException(_failure.Message, inner: _failure);
		ObjectDisposedException.ThrowIf(_disposed, this);
	}

	async Task ReadLoopAsync()
	{
		Exception? failure = null;
		try
		{
			while (true)
				Dispatch(await _transport.ReceiveAsync(_lifetime.Token).ConfigureAwait(false));
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
		catch (Exception e) { failure = _disposed ? null : e as SshException ?? new SshDisconnectedException($"The connection to the server was lost: {e.Message}", inner: e); }
		End(failure);
	}

	void End(Exception? failure)
	{
		SshChannel[] channels;
		TaskCompletionSource<bool>[] replies;
		lock (_gate)
		{
			// Only the first reason is kept; later calls to End do not replace it.
			_failure ??= failure ?? new SshDisconnectedException("The connection was closed.");
			channels = [.. _channels.Values];
			replies = [.. _globalReplies];
			_globalReplies.Clear();
		}
		foreach (var channel in channels)
			channel.Finish(_failure);
		foreach (var reply in replies)
			reply.TrySetException(_failure);
		_outbox.Writer.TryComplete();
		// Ended carries null for a requested close even though channels are finished with a
		// closed-connection exception.
		_ended.TrySetResult(failure);
	}

	void Dispatch(byte[] packet)
	{
		var reader = new SshReader(packet.AsSpan(1));
		switch (packet[0])
		{
		case SshMessage.GlobalRequest:
		{
			_ = reader.ReadBinary();
			// Global requests from the server are all refused; the refusal still tells the
			// other side that this end is there.
			if (reader.ReadBoolean()) Post([SshMessage.RequestFailure]);
			break;
		}
		case SshMessage.RequestSuccess:
		case SshMessage.RequestFailure:
			TaskCompletionSource<bool>? pending;
			lock (_gate) _globalReplies.TryDequeue(out pending);
			pending?.TrySetResult(packet[0] == SshMessage.RequestSuccess);
			break;
		case SshMessage.ChannelOpen:
		{
			_ = reader.ReadBinary();
			// A channel opened by the other side is refused rather than ignored: there is
			// nothing here of that kind, and left unanswered the request would only wait there.
			var sender = reader.ReadUInt32();
			Post(new SshWriter(256)
				.Byte(SshMessage.ChannelOpenFailure)
				.UInt32(sender)
				.UInt32((uint)SshReason.AdministrativelyProhibited)
				.String("not offered")
				.String("")
				.ToArray());
			break;
		}
		case SshMessage.ChannelOpenConfirmation:
			Find(ref reader)?.OnOpenConfirmation(reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32());
			break;
		case SshMessage.ChannelOpenFailure:
			Find(ref reader)?.OnOpenFailure(reader.ReadUInt32(), reader.ReadString());
			break;
		case SshMessage.ChannelWindowAdjust:
			Find(ref reader)?.OnWindowAdjust(reader.ReadUInt32());
			break;
		case SshMessage.ChannelData:
			Find(ref reader)?.OnData(reader.ReadBinary(), false);
			break;
		case SshMessage.ChannelExtendedData:
		{
			var channel = Find(ref reader);
			if (channel is null) break;
			reader.ReadUInt32();
			channel.OnData(reader.ReadBinary(), true);
			break;
		}
		case SshMessage.ChannelEof:
			Find(ref reader)?.OnEof();
			break;
		case SshMessage.ChannelClose:
			// The close is answered only when OnClose reports that this side has not already sent
			// its own.
			if (Find(ref reader) is { } closing && closing.OnClose())
				Post(new SshWriter(256).Byte(SshMessage.ChannelClose).UInt32(closing.RemoteId).ToArray());
			break;
		case SshMessage.ChannelSuccess:
		case SshMessage.ChannelFailure:
			Find(ref reader)?.OnReply(packet[0] == SshMessage.ChannelSuccess);
			break;
		case SshMessage.ChannelRequest:
		{
			if (Find(ref reader) is not { } asked) break;
			var request = reader.ReadString();
			var wantReply = reader.ReadBoolean();
			var accepted = asked.OnRequest(request, ref reader);
			if (!wantReply) break;
			Post(new SshWriter(256)
				.Byte(accepted ? SshMessage.ChannelSuccess : SshMessage.ChannelFailure)
				.UInt32(asked.RemoteId).ToArray());
			break;
		}
		}
	}

	SshChannel? Find(ref SshReader reader)
	{
		var id = reader.ReadUInt32();
		lock (_gate) return _channels.GetValueOrDefault(id);
	}

	public async ValueTask DisposeAsync()
	{
		if (_disposed) return;
		// The farewell is sent before the flag is set, since ThrowIfEnded would otherwise reject
		// work still being torn down.
		await _transport.DisconnectAsync("").ConfigureAwait(false);
		_disposed = true;
		_lifetime.Cancel();
		await _transport.DisposeAsync().ConfigureAwait(false);
		if (_reader is not null) await _reader.ConfigureAwait(false);
		else End(null);
		if (_sender is not null) await _sender.ConfigureAwait(false);
		_lifetime.Dispose();
	}
}
