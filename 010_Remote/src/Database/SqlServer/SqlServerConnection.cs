using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Remote.Database.SqlServer;

/// <summary>
/// A conversation with an SQL Server.
/// </summary>
public sealed class SqlServerConnection : IDatabaseConnection, IAsyncDisposable
{
	// SQL Server's own words for the encryption flag in the pre-login answer.
	internal const byte EncryptOff = 0, EncryptOn = 1, EncryptNotSupported = 2, EncryptRequired = 3;

	// The kinds of message this conversation sends.
	private const byte PacketBatch = 1, PacketAttention = 6, PacketLogin = 16, PacketPreLogin = 18;

	//  The tokens of the server's answer.
	private const byte TokenOffset = 0x78, TokenReturnStatus = 0x79, TokenColMetadata = 0x81, TokenTabName = 0xA4,
		TokenColInfo = 0xA5, TokenOrder = 0xA9, TokenError = 0xAA, TokenInfo = 0xAB, TokenReturnValue = 0xAC,
		TokenLoginAck = 0xAD, TokenFeatureExtAck = 0xAE, TokenRow = 0xD1, TokenNbcRow = 0xD2, TokenEnvChange = 0xE3,
		TokenSessionState = 0xE4, TokenSspi = 0xED, TokenFedAuthInfo = 0xEE, TokenDone = 0xFD, TokenDoneProc = 0xFE,
		TokenDoneInProc = 0xFF;

	// The done token's status bits: more results follow, a count is worth noting, and the statement was stopped.
	internal const int DoneMore = 0x01, DoneCount = 0x10, DoneAttention = 0x20;

	// The packet size asked for at sign-in.
	const int WantedPacketSize = 8_000;

	// The conversation between answers, until the next one goes out.
	readonly TdsTransport _line;
	SqlServerReader? _reader;

	// The address the server sent the connection on to, if it did.
	string? _sentOnTo;

	// The deal inside the server's eyes: zero when there is none.  The server names the deal each statement is
	// a part of, and its sign-off names where that left the conversation.
	ulong _transaction;

	// Of the conversation itself: whether the server has said how the sign-in went, whether a statement is out
	// on it, whether that statement has been stopped.  An attention is sent from another task while a reply is
	// being read, so the last two are shared under a lock.
	bool _signedIn;
	bool _running, _attention;
	readonly object _state = new();

	// What a reply is being read into: one set of columns for the statement in hand, and the errors it said about
	// itself.
	readonly List<SqlServerException> _errors = [];
	TdsColumn[] _columns = [];
	byte[] _nulls = [];
	System.Text.Encoding _collation = TdsCollation.Default;

	/// <summary>The server's version, from its acknowledgement of the sign-in.</summary>
	public string ServerVersion { get; private set; } = "";

	/// <summary>Which secured transfer the conversation is riding on - `TLS 1.2` - and empty when there is none.</summary>
	public string Secured { get; private set; } = "";

	/// <inheritdoc />
	public string Database { get; private set; } = "";

	SqlServerConnection(Stream stream)
		=> _line = new TdsTransport(stream);

	/// <inheritdoc />
	public DatabaseKind Kind => DatabaseKind.SqlServer;

	/// <inheritdoc />
	public bool InTransaction => _transaction is not 0;

	/// <summary>Whether the conversation has been broken off.</summary>
	internal bool Broken => _line.Broken;

	// What the last row that came off the conversation said, its DONE says how the statement ended, and whether
	// the server had things to say about it - all for the statement that owns the conversation at the time.
	internal object?[]? Row { get; private set; }
	internal int DoneStatus { get; private set; }
	internal long DoneRows { get; private set; }
	internal bool HasErrors => _errors.Count > 0;

	#region Opening
	/// <summary>
	/// Reaches the server, agrees encryption with it and signs in.
	/// </summary>
	public static async Task<IDatabaseConnection> ConnectAsync(DatabaseTarget target, CancellationToken cancellationToken)
	{
		var (host, port) = Address(target);

		// One deadline for dialling, the conversation that stands the connection up, and the sign-in: a server that
		// answers and then steps aside is not a server to wait on for ever.
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		if (target.TimeoutSeconds > 0) deadline.CancelAfter(TimeSpan.FromSeconds(target.TimeoutSeconds));

		Stream? stream = null;
		SqlServerConnection? connection = null;
		try
		{
			stream = target.Open is not null ? await target.Open(deadline.Token).ConfigureAwait(false) : await DialAsync(host, port, deadline.Token).ConfigureAwait(false);
			connection = new SqlServerConnection(stream);
			await connection.SignInAsync(target, host, deadline.Token).ConfigureAwait(false);
			return connection;
		}
		catch (Exception error)
		{
			if (connection is not null) await connection.DisposeAsync().ConfigureAwait(false);
			else if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
			if (error is OperationCanceledException && !cancellationToken.IsCancellationRequested)
				throw new DatabaseException($"The server at {host} did not answer within {target.TimeoutSeconds} seconds.", connectionLost: true, inner: error);
			if (error is SocketException or IOException)
				throw new DatabaseException($"No connection to {host}, port {port}: {error.Message}", connectionLost: true, inner: error);
			throw;
		}
	}

	/// <summary>Where to connect, from what was asked: a port of its own when one was given, and the default one when it was not.</summary>
	internal static (string Host, int Port) Address(DatabaseTarget target)
	{
		var host = target.Host.Trim();
		var port = target.Port > 0 ? target.Port : DatabaseTarget.DefaultPort(DatabaseKind.SqlServer);

		// `server\instance`: the instance has no standing address of its own, and the one way of finding its port
		// is a conversation with the server's listening service - UDP, on a port of its own - that this program
		// has no part of.
		if (host.Contains('\\'))
			throw new DatabaseException($"\"{host}\" names an instance, which is found by asking the server's SQL Server Browser - " +
				"this program does not. Give the instance's port instead, as server,port.");

		// A port of its own, after a comma.
		var comma = host.LastIndexOf(',');
		if (comma >= 0)
		{
			if (!int.TryParse(host.AsSpan(comma + 1).Trim(), out port) || port is < 1 or > 65_535)
				throw new DatabaseException($"\"{host}\": what follows the comma is not a port.");
			host = host[..comma].Trim();
		}

		return (host is "." or "(local)" ? "localhost" : host, port);
	}

	static async Task<Stream> DialAsync(string host, int port, CancellationToken cancellationToken)
	{
		// A request is a few words; Nagle's algorithm would wait for a full packet that is not coming.
		var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
		try { await socket.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false); return new NetworkStream(socket, ownsSocket: true); }
		catch { socket.Dispose(); throw; }
	}

	/// <summary>A conversation over a stream whose sign-in has already been done.</summary>
	internal static SqlServerConnection Attach(Stream stream)
		=> new(stream) { _signedIn = true };
	#endregion

	#region Sign-in
	/// <summary>
	/// The sign-in: the pre-login exchange that settles encryption, TLS when it is to be used, then the login
	/// message and the server's answer to it.
	/// </summary>
	async Task SignInAsync(DatabaseTarget target, string host, CancellationToken cancellationToken)
	{
		var wantsEncryption = target.Tls is not DatabaseTls.Off;

		await _line.SendAsync(PacketPreLogin, PreLogin(encrypt: wantsEncryption), cancellationToken).ConfigureAwait(false);

		var answer = await _line.ReadMessageAsync(cancellationToken).ConfigureAwait(false);
		var encryption = EncryptionAnswer(answer);

		if (wantsEncryption)
		{
			if (encryption is EncryptOn or EncryptRequired)
				await SecureAsync(host, verify: target.Tls is DatabaseTls.Verify, cancellationToken).ConfigureAwait(false);
			else if (encryption is EncryptOff)
				throw new DatabaseException("The server offers to encrypt the sign-in only, which this program does not do. " +
					"Connect without encryption, or have the server encrypt its connections.");
			else if (target.Tls is not DatabaseTls.Prefer)
				throw new DatabaseException("The server does not encrypt its connections, and this one is to be encrypted.");
		}
		else if (encryption is EncryptOn or EncryptRequired)
			throw new DatabaseException("The server takes encrypted connections only, and encryption is switched off for this one.");

		await _line.SendAsync(PacketLogin, Login(Environment.MachineName, target.Username, target.Password ?? "",
			"Welradex Remote", server: host, database: target.Database, packetSize: WantedPacketSize), cancellationToken).ConfigureAwait(false);

		// The server's answer to the login.
		_line.BeginMessage();

		try
		{
			TdsStep step;
			do step = await StepAsync(keepRows: false, cancellationToken).ConfigureAwait(false);
			while (step is not TdsStep.Done || (DoneStatus & DoneMore) is not 0);

			await _line.FinishMessageAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (DatabaseException e) when (e.ConnectionLost && HasErrors)
		{
			//  A refused sign-in is the server's word - the reason to tell the person - and the hang-up that comes
			//  with it is what was left of getting there.
		}

		if (HasErrors) throw TakeError();
		if (_sentOnTo is not null)
			throw new DatabaseException("The server sends this connection on to another address, " + _sentOnTo +
				", which this program does not follow by itself. Connect to that address.");
		if (!_signedIn)
			throw new DatabaseException("The server ended the sign-in without saying whether it was accepted.", connectionLost: true);
	}

	/// <summary>
	/// Puts TLS over the conversation, its handshake carried inside the conversation's own messages.
	/// </summary>
	async Task SecureAsync(string host, bool verify, CancellationToken cancellationToken)
	{
		//  SQL Server's TLS rides the conversation's own messages - the client's handshake records go out wrapped
		//  in packets, the server's come back inside them - until the handshake is over.  TdsHandshakeStream is
		//  the stage underneath, turning that one around for it alone.
		var wrapping = new TdsHandshakeStream(_line.Stream);
		var tls = new SslStream(wrapping, leaveInnerStreamOpen: false);
		_line.Use(tls);

		try
		{
			//  TLS 1.2 only.
			await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
			{
				TargetHost = host,
				EnabledSslProtocols = SslProtocols.Tls12,
				RemoteCertificateValidationCallback = verify ? null : static (_, _, _, _) => true,
			}, cancellationToken).ConfigureAwait(false);
		}
		catch (AuthenticationException ex)
		{
			throw new DatabaseException(
				verify ? $"The server's certificate is not one this computer trusts for \"{host}\": {ex.Message}"
				       : "The encryption could not be agreed with the server: " + ex.Message,
				connectionLost: true, inner: ex);
		}
		catch (IOException ex)
		{
			throw new DatabaseException("The connection was lost while the encryption was being agreed: " + ex.Message, connectionLost: true, inner: ex);
		}

		//  The messages after this handshake go straight onto the stream: the login message must not be wrapped
		//  as if it were part of the handshake.
		wrapping.HandshakeDone();
		Secured = tls.SslProtocol switch { SslProtocols.Tls12 => "TLS 1.2", SslProtocols.Tls13 => "TLS 1.3", var other => other.ToString() };
	}
	#endregion

	#region Messages out
	/// <summary>
	/// The pre-login message: the client's version, whether it wants encryption, the instance, its thread and
	/// no MARS.
	/// </summary>
	internal static byte[] PreLogin(bool encrypt)
	{
		// Version, encryption, instance, thread id and MARS, in that order.
		ReadOnlySpan<byte> optionLengths = [6, 1, 1, 4, 1];

		var message = new byte[optionLengths.Length * 5 + 1 + 13];
		var offset = optionLengths.Length * 5 + 1;
		for (var option = 0; option < optionLengths.Length; option++)
		{
			message[option * 5] = (byte)option;
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(option * 5 + 1), (ushort)offset);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(option * 5 + 3), (ushort)optionLengths[option]);
			offset += optionLengths[option];
		}
		message[optionLengths.Length * 5] = 0xFF;

		var values = message.AsSpan(optionLengths.Length * 5 + 1);
		values[0] = 1;                                          // the client's version
		values[6] = encrypt ? EncryptOn : EncryptNotSupported;
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(values[8..], (uint)Environment.CurrentManagedThreadId);

		return message;
	}

	/// <summary>The encryption option out of the server's pre-login answer: one of the four `EncryptXxx` flags.</summary>
	internal static byte EncryptionAnswer(ReadOnlySpan<byte> answer)
	{
		for (var option = 0; option + 5 <= answer.Length && answer[option] is not 0xFF; option += 5)
		{
			if (answer[option] is not 1) continue;                   // encryption: anything else is none of this conversation's dealing

			var position = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(answer[(option + 1)..]);
			var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(answer[(option + 3)..]);
			if (position < answer.Length && length >= 1) return answer[position];
		}

		//  A pre-login answer begins with its first option (0) or its end (0xFF), so a first byte that is neither
		//  of them means the thing listening at that port is some other protocol's server.
		if (answer.Length is 0 || (answer[0] is not 0 and not 0xFF))
			throw new DatabaseException("This is not an SQL Server: its first answer is not the one TDS begins with.", connectionLost: true);

		return EncryptNotSupported;
	}

	/// <summary>
	/// The login message: the client, the user and password, the application, the server and the database
	/// asked for.
	///
	/// A fixed part of 94 bytes holds each word's position and length; the words follow it in UTF-16.
	/// </summary>
	internal static byte[] Login(string client, string user, string password, string application, string server,
		string database, int packetSize)
	{
		//  Words other than the user name and password are cut to 128 characters.
		static string Short(string text) => text.Length <= 128 ? text : text[..128];

		// The user name and password are refused rather than cut when too long.
		if (user.Length > 128 || password.Length > 128)
			throw new DatabaseException("SQL Server takes user names and passwords of up to 128 characters.");

		string[] words = [Short(client), user, password, Short(application), Short(server), "",
			Short(application), "", Short(database)];

		var bytes = new byte[94 + words.Sum(static text => text.Length * 2)];
		var span = bytes.AsSpan();

		// Length, TDS version 7.4, packet size, client program version and process id.
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span, bytes.Length);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 0x74_00_00_04);
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[8..], packetSize);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(span[12..], 0x01_00_00_00);          // client program version
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[16..], Environment.ProcessId);

		//  The option flags.
		span[24] = 0b11100000;
		span[25] = 0b00000011;

		//  The third option flags.
		span[27] = 0b00001000;

		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[32..], 0b00000100_00001001);     // the language: 1033

		//  Each word's position and length, and the word itself after the fixed part.
		var offset = 94;
		for (var word = 0; word < words.Length; word++)
		{
			var position = span[(36 + word * 4)..];
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(position, (ushort)offset);
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(position[2..], (ushort)words[word].Length);

			var field = span.Slice(offset, words[word].Length * 2);
			System.Text.Encoding.Unicode.GetBytes(words[word].AsSpan(), field);
			if (word is 2) Scramble(field);

			offset += field.Length;
		}

		//  The empty fields after the words point at the message's end.
		foreach (var position in (int[]) [78, 82, 86])
			System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(span[position..], (ushort) offset);

		return bytes;
	}

	/// <summary>
	/// The password's obfuscation in the login message: each byte's two halves swapped, then exclusive-ored with
	/// 0xA5.
	/// </summary>
	internal static void Scramble(Span<byte> password)
	{
		for (var position = 0; position < password.Length; position++)
			password[position] = (byte)((password[position] << 4 | password[position] >> 4) ^ 0xA5);
	}

	/// <summary>The message that carries a statement to the server: its text, under the header that names the transaction.</summary>
	internal static byte[] Batch(string sql, ulong transaction)
	{
		const int Headers = 18;               // the transaction descriptor header's length
		const ushort TransactionDescriptor = 2; // that header's type

		var bytes = new byte[4 + 4 + 2 + 8 + 4 + sql.Length * 2];
		var span = bytes.AsSpan();

		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span, 4 + 4 + 2 + 8 + 4);             // the length of all the headers
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[4..], Headers);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(span[8..], TransactionDescriptor);
		System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(span[10..], transaction);
		System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span[18..], 1);                       // one outstanding request
		System.Text.Encoding.Unicode.GetBytes(sql.AsSpan(), span[(4 + 4 + 2 + 8 + 4)..]);

		return bytes;
	}
	#endregion

	#region Running
	/// <summary>
	/// Sends a batch of statements to SQL Server and hands back a reader over its results, once the reader left
	/// over from the last batch has been done with.
	/// </summary>
	public async Task<DbReader> ExecuteAsync(string sql, CancellationToken cancellationToken)
	{
		_line.ThrowIfBroken();

		if (_reader is { } previous)
		{
			await previous.DisposeAsync().ConfigureAwait(false);
			_line.ThrowIfBroken();
		}
		_errors.Clear();

		await _line.SendAsync(PacketBatch, Batch(sql, _transaction), cancellationToken,
			() => { lock (_state) { _running = true; _attention = false; } return true; }).ConfigureAwait(false);
		return await ReadResponseAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads the answer to what was just sent, and hands back a reader standing at its first result.
	/// </summary>
	internal async Task<DbReader> ReadResponseAsync(CancellationToken cancellationToken)
	{
		_line.BeginMessage();

		var reader = new SqlServerReader(this);
		_reader = reader;
		await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);      // to what the server is saying about the first statement

		return reader;
	}
	#endregion

	#region Stopping
	/// <summary>
	/// Asks SQL Server to stop a statement - an attention - and changes nothing when there is no statement to
	/// stop, or when one has already been asked to stop.
	/// </summary>
	public async Task CancelAsync()
	{
		try
		{
			await _line.SendAsync(PacketAttention, ReadOnlyMemory<byte>.Empty, CancellationToken.None,
				() => { lock (_state) { if (!_running || _attention) return false; _attention = true; return true; }}).ConfigureAwait(false);
		}
		catch (DatabaseException)
		{
			//  The statement's own reply will say what happened - the conversation is answering one way or another.
		}
	}
	#endregion

	#region Reading
	/// <summary>
	/// Reads the answer up to the next column header, row or end of a statement, and says which it was: errors,
	/// environment changes and the sign-in acknowledgement on the way are taken in, and the rest is skipped.
	/// </summary>
	internal async ValueTask<TdsStep> StepAsync(bool keepRows, CancellationToken cancellationToken)
	{
		try
		{
			while (true)
			{
				var token = await _line.ReadByteAsync(cancellationToken).ConfigureAwait(false);

				switch (token)
				{
					// Sign-ins this program does not do.
					case TokenSspi:
						throw _line.Fail("The server wants this sign-in to be the Windows user's own (integrated authentication), " +
							"which this program does not do. Sign in with an SQL Server user and password.");

					case TokenFedAuthInfo:
						throw _line.Fail("The server wants this sign-in to go through its directory (Microsoft Entra), " +
							"which this program does not do. Sign in with an SQL Server user and password.");
					case TokenColMetadata:
						await ReadColumnsAsync(cancellationToken).ConfigureAwait(false);
						return TdsStep.Columns;

					case TokenRow:
						Row = await ReadRowAsync(withNulls: false, keepRows, cancellationToken).ConfigureAwait(false);
						return TdsStep.Row;

					case TokenNbcRow:
						Row = await ReadRowAsync(withNulls: true, keepRows, cancellationToken).ConfigureAwait(false);
						return TdsStep.Row;

					case TokenDone:
					case TokenDoneProc:
					case TokenDoneInProc:
						var done = (await _line.ReadAsync(12, cancellationToken).ConfigureAwait(false)).Span;
						DoneStatus = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(done);
						DoneRows = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(done[4..]);
						return TdsStep.Done;

					case TokenError:
						_errors.Add(Error((await ReadBodyAsync(cancellationToken).ConfigureAwait(false)).Span));
						break;

					case TokenEnvChange:
						EnvChange((await ReadBodyAsync(cancellationToken).ConfigureAwait(false)).Span);
						break;

					case TokenLoginAck:
						LoginAck((await ReadBodyAsync(cancellationToken).ConfigureAwait(false)).Span);
						break;

					//  What the server has to say about the statement, none of which is kept here.
					case TokenTabName or TokenColInfo or TokenOrder or TokenInfo:
						await _line.SkipAsync(await _line.ReadUInt16Async(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
						break;

					//  An offset and a stored procedure's return status: four bytes each, not kept.
					case TokenOffset or TokenReturnStatus:
						await _line.SkipAsync(4, cancellationToken).ConfigureAwait(false);
						break;

					case TokenReturnValue:
						await _line.SkipAsync(2, cancellationToken).ConfigureAwait(false);
						var nameLength = await _line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
						await _line.SkipAsync(2 * nameLength + 7, cancellationToken).ConfigureAwait(false);   // name; status, user type, flags, type
						await (await TdsColumn.ReadAsync(_line, _collation, ofResult: false, cancellationToken)
							.ConfigureAwait(false)).ReadValueAsync(_line, keep: false, cancellationToken).ConfigureAwait(false);
						break;

					//  The features the server acknowledges, each an id and a length, ended by 0xFF; and the session
					//  state, with a length of its own.
					case TokenFeatureExtAck:
						while (await _line.ReadByteAsync(cancellationToken).ConfigureAwait(false) is not 0xFF)
							await _line.SkipAsync(await _line.ReadUInt32Async(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
						break;

					case TokenSessionState:
						await _line.SkipAsync(await _line.ReadUInt32Async(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
						break;

					default:
						throw _line.Fail($"The server sent something this program does not know (token 0x{token:X2}); the connection cannot go on.");
				}
			}
		}
		catch (Exception error) when (error is InvalidDataException or ArgumentException or OverflowException or IndexOutOfRangeException or FormatException)
		{
			throw _line.Fail($"The server's answer cannot be read: {error.Message}.", error);
		}
	}

	/// <summary>A token's body, after its two-byte length.</summary>
	async ValueTask<ReadOnlyMemory<byte>> ReadBodyAsync(CancellationToken cancellationToken)
		=> await _line.ReadAsync(await _line.ReadUInt16Async(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

	/// <summary>The header of every statement's first token: what the values out of its rows will be called.</summary>
	async ValueTask ReadColumnsAsync(CancellationToken cancellationToken)
	{
		var count = await _line.ReadUInt16Async(cancellationToken).ConfigureAwait(false);
		if (count == 0xFFFF) return;                              // no column header: the columns stay as they were

		var columns = new TdsColumn[count];
		for (var column = 0; column < count; column++)
		{
			// The column's usertype, and the flags that told what can be done with it: neither one is of any use
			//  for reading from a query.
			await _line.SkipAsync(6, cancellationToken).ConfigureAwait(false);

			columns[column] = await TdsColumn.ReadAsync(_line, _collation, ofResult: true, cancellationToken).ConfigureAwait(false);

			var nameLength = await _line.ReadByteAsync(cancellationToken).ConfigureAwait(false);
			columns[column].Name = System.Text.Encoding.Unicode.GetString((await _line.ReadAsync(2 * nameLength, cancellationToken).ConfigureAwait(false)).Span);
		}

		_columns = columns;
	}

	/// <summary>One row's values, read by the description of their columns: a bitmap of which-of-these-are-NULL rides ahead of a nullable row's own.</summary>
	async ValueTask<object?[]?> ReadRowAsync(bool withNulls, bool keep, CancellationToken cancellationToken)
	{
		var columns = _columns;

		if (withNulls)
		{
			var nullBits = await _line.ReadAsync((columns.Length + 7) / 8, cancellationToken).ConfigureAwait(false);
			if (_nulls.Length < nullBits.Length) _nulls = new byte[nullBits.Length];
			nullBits.CopyTo(_nulls);
		}

		var row = keep ? new object?[columns.Length] : null;
		for (var column = 0; column < columns.Length; column++)
		{
			if (withNulls && (_nulls[column >> 3] & (1 << (column & 7))) is not 0) continue;

			// Read even when the row is not kept, to get past it.
			var value = await columns[column].ReadValueAsync(_line, keep, cancellationToken).ConfigureAwait(false);
			if (row is not null) row[column] = value;
		}

		return row;
	}

	/// <summary>
	/// The header of the statement in hand: what the values out of its rows will be called, in the order they
	/// come - or _none_ when the statement produced none.
	/// </summary>
	internal DbColumn[] Columns() => Array.ConvertAll(_columns, column => new DbColumn(column.Name, column.TypeName));

	/// <summary>One error token: its number, how SQL Server classified it, and which line of which object it came off.</summary>
	static SqlServerException Error(ReadOnlySpan<byte> body)
	{
		// Number, state, severity and message; then the server's name, which is not kept, the procedure and the
		// line.
		var token = new TdsSpan(body);
		var number = token.Int32();
		var state = token.Byte();
		var severity = token.Byte();
		var message = token.Text(token.UInt16());
		token.Text(token.Byte());
		var procedure = token.Text(token.Byte());
		return new SqlServerException(message, number, state, severity, procedure, token.Int32());
	}

	/// <summary>The confirmation the server gives the sign-in: which build of SQL Server this is talking to.</summary>
	void LoginAck(ReadOnlySpan<byte> body)
	{
		var ack = new TdsSpan(body);
		var bytes = ack.Bytes(5);
		if (bytes[1] < 0x72)                            // a TDS version before 7.2
			throw _line.Fail("The server speaks a version of TDS from before SQL Server 2005, which this program does not.");
		ack.Text(ack.Byte());                           // its name, which says nothing that matters

		var version = ack.Bytes(4);
		ServerVersion = $"{version[0]}.{version[1]}.{(version[2] << 8 | version[3])}";
		_signedIn = true;
	}

	/// <summary>
	/// One environment change: the database, the packet size, the collation, the transaction - and where the
	/// server routes the sign-in.  A change this program does not follow is left to go past.
	/// </summary>
	void EnvChange(ReadOnlySpan<byte> body)
	{
		var change = new TdsSpan(body);
		switch (change.Byte())                          // the kind of change
		{
			case 1:                                     // database
				Database = change.Text(change.Byte());
				break;

			case 4:                                     // packet size: what every message after this one must not exceed
				if (int.TryParse(change.Text(change.Byte()), out var size) && size >= 512) _line.PacketSize = size;
				break;

			case 7:                                    // SQL collation: what a text column's bytes are written and read as
				var collation = change.Bytes(change.Byte());
				if (collation.Length >= 5) _collation = TdsCollation.EncodingOf(collation);
				break;

			case 8 or 11:                              // the new value is the deal the server will name to the statement
				var begun = change.Bytes(change.Byte());
				_transaction = begun.Length is 8 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(begun) : 0;
				break;

			case 9 or 10 or 12 or 17:                  // commit, rollback, enlistment, abort
				_transaction = 0;
				break;

			//  The address the server sends this connection on to: its protocol, port and server name, which the
			//  sign-in reports rather than follows.
			case 20:
				change.Bytes(3);
				var port = change.UInt16();
				_sentOnTo = change.Text(change.UInt16()) + "," + port;
				break;
		}
	}

	/// <summary>The errors the server reported as one exception, with the first one's number and place; none are left after it.</summary>
	internal SqlServerException TakeError()
	{
		var first = _errors[0];
		var error = _errors.Count is 1 ? first
			: new SqlServerException(string.Join(Environment.NewLine, _errors.Select(static each => each.Message)),
				first.Number, first.State, first.Severity, first.Procedure, first.Line);
		_errors.Clear();
		return error;
	}

	/// <summary>Lets go of the errors gathered so far.</summary>
	internal void ForgetErrors() => _errors.Clear();

	// Reads a token's body from the front.
	ref struct TdsSpan
	{
		ReadOnlySpan<byte> bytes;

		public TdsSpan(ReadOnlySpan<byte> body) => bytes = body;

		public ReadOnlySpan<byte> Bytes(int count)
		{
			if (count > bytes.Length) throw new InvalidDataException("a token shorter than what it holds");
			var taken = bytes[..count];
			bytes = bytes[count..];
			return taken;
		}

		public byte Byte() => Bytes(1)[0];
		public ushort UInt16() => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
		public int Int32() => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
		public string Text(int characters) => System.Text.Encoding.Unicode.GetString(Bytes(characters * 2));
	}
	#endregion

	#region Reaping
	/// <summary>
	/// Ends the reading of an answer.  When a stop was asked for and its acknowledgement not yet heard, the
	/// answer is read on to the done token that confirms it, so the next statement starts on a clear
	/// conversation.
	/// </summary>
	internal async ValueTask EndResponseAsync(bool heard, CancellationToken cancellationToken)
	{
		await _line.FinishMessageAsync(cancellationToken).ConfigureAwait(false);

		bool owed;
		lock (_state)
		{
			owed = _attention && !heard;
			if (!owed) _running = _attention = false;
		}

		if (owed)
		{
			_line.BeginMessage();
			while (await StepAsync(keepRows: false, cancellationToken).ConfigureAwait(false) is not TdsStep.Done
				|| (DoneStatus & DoneAttention) is 0) continue;

			await _line.FinishMessageAsync(cancellationToken).ConfigureAwait(false);
			lock (_state) _running = _attention = false;
		}

		_errors.Clear();
		_reader = null;
	}

	/// <inheritdoc />
	public async ValueTask DisposeAsync()
		=> await _line.DisposeAsync().ConfigureAwait(false);
	#endregion
}
