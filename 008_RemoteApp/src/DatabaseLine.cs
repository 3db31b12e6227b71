using Remote.Database;
using Remote.Sessions;

namespace Remote.App;

// Databases: the way a database's connection is made, which the connection check and the pages share.  The
// saved password is recovered, or asked for when there is none; a server reached through an SSH session is
// reached through a forwarded port of that session, which is opened for it.  SQLite's file is on this
// computer: no password is asked for it and no SSH session carries it.

/// <summary>
/// A database's connection together with the SSH session that carries it, when there is one, which is kept
/// open for as long as the connection is.
/// </summary>
internal sealed class DatabaseLine : IAsyncDisposable
{
	private DatabaseLine(IDatabaseConnection connection, RemoteSession? tunnel)
	{
		Connection = connection;
		_tunnel = tunnel;
	}

	/// <summary>The database's own connection.</summary>
	public IDatabaseConnection Connection { get; }

	/// <summary>The SSH session carrying it, or null when there is none.</summary>
	public RemoteSession? Tunnel => _tunnel;

	private readonly RemoteSession? _tunnel;

	/// <summary>
	/// Opens a database's connection.  When no saved password can be recovered, the password is asked for;
	/// a session that goes through another is reached through that SSH session for the length of this line.
	/// </summary>
	public static async Task<DatabaseLine> OpenAsync(AppServices services, SessionProfile session, Control? owner, string? database, CancellationToken cancellationToken)
	{
		// Only a session with a database kind can be opened here; others throw before anything is
		// asked.
		if (session.DatabaseKind is not { } kind) throw new InvalidOperationException("Not a database's session.");

		// SQLite is a file on this computer: it takes no password.
		string? password = null;
		if (kind != DatabaseKind.Sqlite)
		{
			string? saved = session.PasswordToUse;
			// A password that cannot be unprotected, such as one saved for another Windows user,
			// is treated as missing and asked for.
			if (saved is { Length: > 0 })
				try { password = services.Secrets.Unprotect(saved); }
				catch (InvalidOperationException) { /* saved elsewhere: asked for */ }
			if (password == null)
			{
				UiPrompts prompts = new(owner, _ => { });
				password = await prompts.SecretAsync(session.DisplayName, $"Password of {(session.Username.Length > 0 ? session.Username : "the user")} on {session.Host}:",
					cancellationToken: cancellationToken);
			}
		}

		// The SSH session is opened first, and closed again when the database cannot be reached.
		RemoteSession? carrying = null;
		try
		{
			// Non-null when the line goes through an SSH session.
			Func<CancellationToken, Task<Stream>>? open = null;
			// A carrier id that no longer finds a saved session leaves open null, and the host is
			// then reached directly.
			if (kind != DatabaseKind.Sqlite && session.TunnelThrough is { } carrier && services.Sessions.Find(carrier) is { } carrierSession)
			{
				carrying = new RemoteSession(carrierSession, services.Secrets, services.KnownHosts, new UiPrompts(owner, _ => { }), services.Log, services.LogDirectory);
				// The session is opened before the forward, so a failing SSH server fails before
				// the database is tried.
				await carrying.ConnectAsync(80, 24, cancellationToken, shell: false);
				// The host and port are taken as the SSH server reaches them; the effective port
				// puts in the default when none is saved.
				open = token => carrying.OpenTunnelAsync(session.Host, session.EffectivePort, token);
			}

			IDatabaseConnection connection = await DatabaseConnector.ConnectAsync(new DatabaseTarget
			{
				Kind = kind, Host = session.Host, Port = session.Port, Username = session.Username,
				Password = password, Database = database ?? session.Database, Tls = session.DatabaseTls, Open = open
			}, cancellationToken);
			return new DatabaseLine(connection, carrying);
		}
		catch
		{
			// The connection failed, so nothing else owns the SSH session; it is closed here
			// before the error goes on.
			if (carrying != null) await carrying.DisposeAsync();
			throw;
		}
	}

	/// <summary>Closes the database's connection, and the SSH session carrying it when there is one.</summary>
	public async ValueTask DisposeAsync()
	{
		// The database connection is closed before the SSH session, since the connection's traffic
		// runs over that session.
		await Connection.DisposeAsync();
		if (_tunnel != null) await _tunnel.DisposeAsync();
	}
}
