// Stand-in for SQL Server, on 127.0.0.1 only: the TDS 7.4 conversation 010_Remote's SqlServerConnection holds.
// PRELOGIN is answered without encryption, LOGIN7 signs in with the one user and password it was started with
// (anything else is refused with error 18456), and each SQL batch runs, statement by statement, on an SQLite
// database of its own: results go back as COLMETADATA and ROW tokens (bigint, float, nvarchar(max) and
// varbinary(max) by SQLite's types), each statement ends in a DONE token with its row count, and what SQLite
// cannot run (SQL Server's own dialect and catalog among it) comes back as an ERROR token with SQLite's message.
// An attention stops the batch, and the answer ends in a DONE token that acknowledges it.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Stubs.SqlServer;

public sealed class SqlServerStandIn : IAsyncDisposable
{
    // Packet types, the tokens sent, and the DONE token's status bits.
    private const byte Response = 0x04, Attention = 0x06, Batch = 0x01, Login = 0x10, PreLogin = 0x12;
    private const byte TokenColMetadata = 0x81, TokenError = 0xAA, TokenLoginAck = 0xAD, TokenRow = 0xD1, TokenEnvChange = 0xE3, TokenDone = 0xFD;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;

    private readonly TcpListener _listener;
    private readonly string _user, _password, _file;
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>The port it listens on.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    private SqlServerStandIn(string user, string password, string file, int port)
    {
        _user = user;
        _password = password;
        _file = file;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    /// <summary>Starts one that signs in <paramref name="user"/> and runs batches on the SQLite <paramref name="file"/>; port 0 picks a free one.</summary>
    public static Task<SqlServerStandIn> StartAsync(string user, string password, string file, int port = 0)
    {
        var standIn = new SqlServerStandIn(user, password, file, port);
        standIn._listener.Start();
        _ = Task.Run(standIn.AcceptLoopAsync);
        return Task.FromResult(standIn);
    }

    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        await using var standIn = await StartAsync(Option("--user", "sa"), Option("--password", "password"),
            Option("--file", "sqlserver.db"), int.Parse(Option("--port", "1433"), CultureInfo.InvariantCulture));
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{standIn.Port} (Ctrl-C ends it)");
        var done = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
        await done.Task;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stopping.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => new Session(this, client).RunAsync());
        }
    }

    public ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        _listener.Stop();
        return ValueTask.CompletedTask;
    }

    /// <summary>One client's conversation: its messages read in turn, a batch run beside them so an attention can reach it.</summary>
    private sealed class Session(SqlServerStandIn server, TcpClient client)
    {
        private readonly NetworkStream _stream = client.GetStream();
        private readonly MemoryStream _out = new();
        private readonly object _gate = new();
        private SqliteConnection? _database;
        private int _packetSize = 4096;
        private byte _packetNumber;

        // Whether a batch's answer is still going out, and whether an attention has asked it to stop.
        private bool _answering;
        private volatile bool _stopped;

        // The DONE of the last statement run, held back until it is known whether another follows it.
        private (ushort Status, long Count)? _lastDone;

        public async Task RunAsync()
        {
            try
            {
                while (await ReadMessageAsync() is (var type, var payload))
                {
                    switch (type)
                    {
                        case PreLogin:
                            Send(PreLoginAnswer(), end: true);
                            break;
                        case Login when !SignIn(payload):
                            return;
                        case Batch when _database is not null:
                            var headers = BitConverter.ToInt32(payload);
                            var sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
                            lock (_gate) { _answering = true; _stopped = false; }
                            _ = Task.Run(() => Run(sql));
                            break;
                        case Attention:
                            Stop();
                            break;
                    }
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
            }
            finally
            {
                _stopped = true;
                client.Dispose();
                _database?.Dispose();
            }
        }

        /// <summary>The next message's type and its packets' payloads joined; null once the client has gone.</summary>
        private async Task<(byte Type, byte[] Payload)?> ReadMessageAsync()
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            do
            {
                try { await _stream.ReadExactlyAsync(header, server._stopping.Token); }
                catch (EndOfStreamException) { return null; }
                var body = new byte[(header[2] << 8 | header[3]) - header.Length];
                await _stream.ReadExactlyAsync(body, server._stopping.Token);
                payload.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], payload.ToArray());
        }

        /// <summary>Version, encryption (not supported: the conversation stays in the clear), instance, thread id, MARS.</summary>
        private static byte[] PreLoginAnswer()
        {
            byte[] lengths = [6, 1, 1, 4, 1];
            var answer = new byte[lengths.Length * 5 + 1 + 13];
            var offset = lengths.Length * 5 + 1;
            for (var option = 0; option < lengths.Length; option++)
            {
                answer[option * 5] = (byte)option;
                answer[option * 5 + 1] = (byte)(offset >> 8);
                answer[option * 5 + 2] = (byte)offset;
                answer[option * 5 + 4] = lengths[option];
                offset += lengths[option];
            }
            answer[lengths.Length * 5] = 0xFF;
            answer[lengths.Length * 5 + 1 + 6] = 2;
            return answer;
        }

        /// <summary>LOGIN7: the user and password checked, the packet size taken; false when the sign-in is refused.</summary>
        private bool SignIn(byte[] login)
        {
            string Word(int index, bool scrambled = false)
            {
                var at = BitConverter.ToUInt16(login, 36 + index * 4);
                var bytes = login.AsSpan(at, BitConverter.ToUInt16(login, 38 + index * 4) * 2).ToArray();
                if (scrambled)
                    for (var i = 0; i < bytes.Length; i++)
                        bytes[i] = (byte)((bytes[i] ^ 0xA5) << 4 | (bytes[i] ^ 0xA5) >> 4);
                return Encoding.Unicode.GetString(bytes);
            }

            var user = Word(1);
            if (user != server._user || Word(2, scrambled: true) != server._password)
            {
                Error(18456, 14, $"Login failed for user '{user}'.", 1);
                Done(DoneError, 0);
                Send(end: true);
                return false;
            }

            _database = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = server._file, Pooling = false }.ToString());
            _database.Open();
            raw.sqlite3_progress_handler(_database.Handle, 1000, _ => _stopped ? 1 : 0, null);

            var asked = BitConverter.ToInt32(login, 8);
            var database = Word(8) is { Length: > 0 } named ? named : "master";
            EnvChange(1, database, "master");
            if (asked is >= 512 and <= 32767)
            {
                EnvChange(4, asked.ToString(CultureInfo.InvariantCulture), _packetSize.ToString(CultureInfo.InvariantCulture));
                _packetSize = asked;
            }

            // The acknowledgement: T-SQL, TDS 7.4, the program's name and its version, which is SQLite's.
            var version = raw.sqlite3_libversion_number();
            Token(TokenLoginAck, w =>
            {
                w.Write((byte)1);
                w.Write([0x74, 0x00, 0x00, 0x04]);
                Name(w, "SQL Server stand-in on SQLite");
                w.Write([(byte)(version / 1_000_000), (byte)(version / 1000 % 1000), (byte)0, (byte)(version % 1000)]);
            });
            Done(0, 0);
            Send(end: true);
            return true;
        }

        /// <summary>Runs a batch one statement at a time, and ends its answer.</summary>
        private void Run(string sql)
        {
            var database = _database!.Handle!;
            try
            {
                var rest = sql;
                while (!_stopped && rest.Length > 0)
                {
                    var line = sql[..^rest.Length].Count(c => c == '\n') + rest.TakeWhile(char.IsWhiteSpace).Count(c => c == '\n') + 1;
                    var result = raw.sqlite3_prepare_v2(database, rest, out var statement, out rest);
                    using (statement)
                    {
                        if (result != raw.SQLITE_OK)
                        {
                            if (!_stopped) Failed(database, line);
                            break;
                        }
                        if (statement is { IsInvalid: false } && !Statement(database, statement, line)) break;
                    }
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
            {
                return;
            }

            lock (_gate)
            {
                _answering = false;
                if (_stopped)
                {
                    if (_lastDone is { } last) Done((ushort)(last.Status | DoneMore), last.Count);
                    Done(DoneAttention, 0);
                }
                else
                {
                    var (status, count) = _lastDone ?? (0, 0);
                    Done(status, count);
                }
                _lastDone = null;
                Send(end: true);
            }
        }

        /// <summary>One statement: its columns and rows when it has any, and its DONE; false when it failed or was stopped.</summary>
        private bool Statement(sqlite3 database, sqlite3_stmt statement, int line)
        {
            var columns = raw.sqlite3_column_count(statement);
            var changed = raw.sqlite3_total_changes(database);
            var result = raw.sqlite3_step(statement);
            if (_lastDone is { } previous) Done((ushort)(previous.Status | DoneMore), previous.Count);
            _lastDone = null;

            long rows = 0;
            if (columns > 0 && result is raw.SQLITE_ROW or raw.SQLITE_DONE)
            {
                var types = Enumerable.Range(0, columns).Select(i => TypeOf(statement, i, result == raw.SQLITE_ROW)).ToArray();
                Columns(statement, types);
                for (; result == raw.SQLITE_ROW; result = raw.sqlite3_step(statement), rows++)
                    Row(statement, types);
            }

            if (result != raw.SQLITE_DONE)
            {
                if (_stopped) return false;
                Failed(database, line);
                return false;
            }

            _lastDone = columns > 0 ? (DoneCount, rows)
                : raw.sqlite3_stmt_readonly(statement) == 0 ? (DoneCount, raw.sqlite3_total_changes(database) - changed)
                : ((ushort)0, 0);
            return true;
        }

        /// <summary>What SQLite could not do, as an ERROR token with its message, and the DONE that says the batch failed.</summary>
        private void Failed(sqlite3 database, int line)
        {
            if (_lastDone is { } previous) Done((ushort)(previous.Status | DoneMore), previous.Count);
            Error(raw.sqlite3_errcode(database), 16, raw.sqlite3_errmsg(database).utf8_to_string(), line);
            _lastDone = (DoneError, 0);
        }

        /// <summary>A column's type: by its declared type's affinity where that says one, else by its first value (text where that is NULL).</summary>
        private static int TypeOf(sqlite3_stmt statement, int column, bool hasRow)
        {
            var declared = raw.sqlite3_column_decltype(statement, column).utf8_to_string()?.ToUpperInvariant() ?? "";
            if (declared.Contains("INT")) return raw.SQLITE_INTEGER;
            if (declared.Contains("CHAR") || declared.Contains("CLOB") || declared.Contains("TEXT")) return raw.SQLITE_TEXT;
            if (declared.Contains("BLOB")) return raw.SQLITE_BLOB;
            if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB")) return raw.SQLITE_FLOAT;
            var first = hasRow ? raw.sqlite3_column_type(statement, column) : raw.SQLITE_NULL;
            return first == raw.SQLITE_NULL ? raw.SQLITE_TEXT : first;
        }

        /// <summary>COLMETADATA: bigint as INTN(8), float as FLTN(8), text as nvarchar(max), blobs as varbinary(max).</summary>
        private void Columns(sqlite3_stmt statement, int[] types) => Write(w =>
        {
            w.Write(TokenColMetadata);
            w.Write((ushort)types.Length);
            for (var column = 0; column < types.Length; column++)
            {
                w.Write(0u);                       // user type
                w.Write((ushort)0x0001);           // nullable
                switch (types[column])
                {
                    case raw.SQLITE_INTEGER: w.Write([0x26, 8]); break;
                    case raw.SQLITE_FLOAT: w.Write([0x6D, 8]); break;
                    case raw.SQLITE_BLOB: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write([0x09, 0x04, 0xD0, 0x00, 0x34]); break;
                }
                Name(w, raw.sqlite3_column_name(statement, column).utf8_to_string() ?? "");
            }
        });

        /// <summary>ROW: each value in its column's type, SQLite turning it into that type where it is stored as another.</summary>
        private void Row(sqlite3_stmt statement, int[] types)
        {
            Write(w =>
            {
                w.Write(TokenRow);
                for (var column = 0; column < types.Length; column++)
                {
                    var isNull = raw.sqlite3_column_type(statement, column) == raw.SQLITE_NULL;
                    switch (types[column])
                    {
                        case raw.SQLITE_INTEGER when !isNull: w.Write((byte)8); w.Write(raw.sqlite3_column_int64(statement, column)); break;
                        case raw.SQLITE_FLOAT when !isNull: w.Write((byte)8); w.Write(raw.sqlite3_column_double(statement, column)); break;
                        case raw.SQLITE_INTEGER or raw.SQLITE_FLOAT: w.Write((byte)0); break;
                        case var _ when isNull: w.Write(ulong.MaxValue); break;
                        case raw.SQLITE_BLOB: Pieces(w, raw.sqlite3_column_blob(statement, column).ToArray()); break;
                        default: Pieces(w, Encoding.Unicode.GetBytes(raw.sqlite3_column_text(statement, column).utf8_to_string() ?? "")); break;
                    }
                }
            });
            if (_out.Length >= _packetSize) Send(end: false);
        }

        /// <summary>A long value: its whole length, its bytes as one piece, and the empty piece that ends them.</summary>
        private static void Pieces(BinaryWriter w, byte[] value)
        {
            w.Write((ulong)value.Length);
            if (value.Length > 0)
            {
                w.Write(value.Length);
                w.Write(value);
            }
            w.Write(0);
        }

        /// <summary>An attention: the running batch stops and acknowledges it; with none running, the acknowledgement goes alone.</summary>
        private void Stop()
        {
            lock (_gate)
            {
                _stopped = true;
                if (_answering) return;
                Done(DoneAttention, 0);
                Send(end: true);
            }
        }

        private void Error(int number, byte severity, string message, int line) => Token(TokenError, w =>
        {
            w.Write(number);
            w.Write((byte)1);                      // state
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            Name(w, "SQLite");
            Name(w, "");
            w.Write(line);
        });

        private void EnvChange(byte kind, string now, string before) => Token(TokenEnvChange, w =>
        {
            w.Write(kind);
            Name(w, now);
            Name(w, before);
        });

        private void Done(ushort status, long count) => Write(w =>
        {
            w.Write(TokenDone);
            w.Write(status);
            w.Write((ushort)0);                    // the current command
            w.Write(count);
        });

        /// <summary>A token whose body goes behind its two-byte length.</summary>
        private void Token(byte token, Action<BinaryWriter> body)
        {
            var bytes = new MemoryStream();
            using (var w = new BinaryWriter(bytes)) body(w);
            var written = bytes.ToArray();
            Write(w =>
            {
                w.Write(token);
                w.Write((ushort)written.Length);
                w.Write(written);
            });
        }

        private static void Name(BinaryWriter w, string name)
        {
            w.Write((byte)name.Length);
            w.Write(Encoding.Unicode.GetBytes(name));
        }

        private void Write(Action<BinaryWriter> write)
        {
            using var w = new BinaryWriter(_out, Encoding.Unicode, leaveOpen: true);
            write(w);
        }

        private void Send(byte[] payload, bool end)
        {
            _out.Write(payload);
            Send(end);
        }

        /// <summary>Sends what is written so far as response packets: all of it when the message ends, else its whole packets.</summary>
        private void Send(bool end)
        {
            var bytes = _out.ToArray();
            var room = _packetSize - 8;
            var sent = 0;
            while (end || bytes.Length - sent > room)
            {
                var take = Math.Min(room, bytes.Length - sent);
                var last = end && sent + take == bytes.Length;
                var packet = new byte[8 + take];
                packet[0] = Response;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = ++_packetNumber;
                bytes.AsSpan(sent, take).CopyTo(packet.AsSpan(8));
                _stream.Write(packet);
                sent += take;
                if (last) break;
            }
            _out.SetLength(0);
            _out.Write(bytes, sent, bytes.Length - sent);
        }
    }
}
