using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using Welradex.Settings;

namespace ValroVel.Server.Configuration;

// The settings database that holds the server's live settings, in place of the configuration files.
// Every change is made in one transaction and raises a revision number, so a reader can tell when the
// settings have changed.
internal sealed class ChatSettings : IReloadRequests
{
	public const string FileName = "settings.db";
	private const int SchemaVersion = 1;

	public ChatSettings( string path ) => Path = System.IO.Path.GetFullPath( path );
	public string Path { get; }
	public bool Exists => File.Exists( Path );

	// Where the settings for a configuration file live: settings.db alongside the file if it is a
	// configuration file, and the path as given otherwise.
	public static string DatabaseFor( string path )
		=> path.EndsWith( ".conf", StringComparison.OrdinalIgnoreCase )
			? System.IO.Path.Combine( System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( path ) )!, FileName )
			: path;

	// The configuration file whose settings could be imported into a settings database: the file itself
	// when it's given and exists, or the first of the conventional names that exists next to the path.
	public static string ImportableFor( string path )
		=> path.EndsWith( ".conf", StringComparison.OrdinalIgnoreCase )
			? File.Exists( path ) ? System.IO.Path.GetFullPath( path ) : null
			: new[] { "chat.conf", "valrovel.conf" }
				.Select( name => System.IO.Path.Combine( System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( path ) )!, name ) )
				.FirstOrDefault( File.Exists );

	// Every setting stored, by its lowercased name.
	public IReadOnlyDictionary<string, string> Values()
	{
		var values = new SortedDictionary<string, string>( StringComparer.Ordinal );
		// Without a file, reads return nothing and do not create one.
		if ( !Exists ) return values;

		using var db = Open( true );
		foreach ( var (key, value) in db.Query( "SELECT key, value FROM settings", row => (row.String( "key" ), row.String( "value" )) ) )
			values[key] = value;
		return values;
	}

	public string Get( string key ) => Values().TryGetValue( key.ToLowerInvariant(), out var value ) ? value : null;

	public long Revision => Meta( "revision" );

	// When each setting was last changed: the time all settings were last replaced, or the later time
	// at which the setting was set or unset since.
	public IReadOnlyDictionary<string, long> ChangedAt()
	{
		// Case-insensitive, so that known names in any casing meet the lowercased stored keys.
		var changed = new Dictionary<string, long>( StringComparer.OrdinalIgnoreCase );
		if ( !Exists ) return changed;

		using var db = Open( true );
		var replaced = db.Query( "SELECT value FROM meta WHERE key = 'replaced'", row => Time( row.String( "value" ) ) )
			.FirstOrDefault();
		// Every known setting starts at the last full replacement, or 0 if there never was one, so
		// a setting never touched still has a time.
		foreach ( var setting in ServerConfig.Keys )
			changed[setting] = replaced;
		foreach ( var (key, at) in db.Query( "SELECT key, updated_at FROM settings",
			row => (row.String( "key" ), Time( row.String( "updated_at" ) )) ) )
			Later( key, at );
		// substr is 1-based and "unset:" is six characters, so "unset:motd" yields "motd".
		foreach ( var (key, at) in db.Query( "SELECT substr(key, 7) AS key, value FROM meta WHERE key LIKE 'unset:%'",
			row => (row.String( "key" ), Time( row.String( "value" ) )) ) )
			Later( key, at );
		return changed;

		// A key that is not among the known settings starts from 0.
		void Later( string key, long at ) => changed[key] = Math.Max( changed.GetValueOrDefault( key ), at );
	}

	// Times are stored as ISO 8601 text in UTC; anything unreadable counts as 0.
	private static long Time( string text ) => DateTimeOffset.TryParse( text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at ) ? at.ToUnixTimeMilliseconds() : 0;

	public void Set( string key, string value ) => Set( [ new KeyValuePair<string, string>( key, value ) ] );

	// Sets several settings as one change, merging with any already stored.
	public void Set( IEnumerable<KeyValuePair<string, string>> changes )
		=> Change( db =>
		{
			foreach ( var (key, value) in changes )
			{
				if ( value.Length == 0 )
				{
					// An empty value unsets the setting; the time of the unset is kept so that it still
					// counts as a change.
					db.Execute( "DELETE FROM settings WHERE key = @key", ("@key", key.ToLowerInvariant()) );
					db.Execute(
						"INSERT INTO meta (key, value) VALUES (@key, @now) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
						("@key", "unset:" + key.ToLowerInvariant()), ("@now", Now()) );
				}
				else
					db.Execute(
						"INSERT INTO settings (key, value, updated_at) VALUES (@key, @value, @now) "
						+ "ON CONFLICT (key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at",
						("@key", key.ToLowerInvariant()), ("@value", value), ("@now", Now()) );
			}
		} );

	// The empty value unsets the setting.
	public void Unset( string key ) => Set( key, "" );

	// Replaces all settings, e.g., when importing a configuration file.
	public void ReplaceAll( IEnumerable<KeyValuePair<string, string>> values )
		=> Change( db =>
		{
			db.Execute( "DELETE FROM settings" );
			Insert( db, values );
		} );

	// Rewrites every value, reporting whether anything changed.
	public bool Rewrite( Func<string, string> rewrite )
	{
		// The values are compared before a writer is opened, so a rewrite that changes nothing
		// leaves the revision as it is.
		var changed = Values()
			.Select( entry => (entry.Key, Value: rewrite( entry.Value ), Old: entry.Value) )
			.Where( entry => entry.Value != entry.Old )
			.ToList();
		if ( changed.Count == 0 ) return false;

		Change( db =>
		{
			foreach ( var (key, value, _) in changed )
				db.Execute( "UPDATE settings SET value = @value, updated_at = @now WHERE key = @key", ("@key", key),
					("@value", value), ("@now", Now()) );
		} );
		return true;
	}

	// Creates the settings database with these values: written to a temporary file in the same
	// directory first, given the permissions of the reference file, and then moved into place, so that
	// a reader never sees a half-written database. An existing settings database is left as it is.
	public void Create( IEnumerable<KeyValuePair<string, string>> values, string reference = null )
	{
		Sqlite.Initialise();

		Directory.CreateDirectory( System.IO.Path.GetDirectoryName( Path )! );
		// The process id keeps two processes that create the database at once from sharing one
		// temporary file.
		var pending = $"{Path}.new-{Environment.ProcessId}";
		// Leftovers from an earlier failed attempt by a process with the same id are removed,
		// together with SQLite's rollback journal, so that CreateNew below does not fail.
		File.Delete( pending );
		File.Delete( pending + "-journal" );
		// Outside Windows the file is created first, readable by its owner and group and not by others,
		// before SQLite opens it.
		if ( !OperatingSystem.IsWindows() )
			using ( new FileStream( pending, new FileStreamOptions
			{
				Mode = FileMode.CreateNew, Access = FileAccess.Write,
				UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead,
			} ) ) { }
		try
		{
			using ( var db = new SqliteConnection( pending, readOnly: false ) )
			{
				Schema( db );
				db.Transaction( () =>
				{
					Insert( db, values );
					// A new database starts at revision 1.
					BumpRevision( db );
				} );
			}
			MatchPermissions( pending, reference );
			// Without overwrite, a database that another process moved into place in the meantime
			// wins over this one.
			try { File.Move( pending, Path, overwrite: false ); }
			catch ( IOException ) when ( File.Exists( Path ) )
			{
				// A settings database that already exists is kept, with its live settings.
				File.Delete( pending );
			}
		}
		catch
		{
			File.Delete( pending );
			throw;
		}
	}

	// Imports a configuration file into settings. The file is moved aside first so that it is never
	// imported twice; an existing settings database is backed up before its settings are replaced, and
	// the backup's path is returned. If the import fails, the file is moved back.
	public string Import( string file )
	{
		// The file is read before it is moved, so a file that cannot be read stays where it was.
		var ini = IniFile.Load( file );
		var stash = file + ".imported";
		// An earlier import's stash is not overwritten; a timestamped name such as
		// "chat.conf.imported-20240101120000" is used instead.
		if ( File.Exists( stash ) )
			stash = $"{file}.imported-{DateTime.Now:yyyyMMddHHmmss}";
		File.Move( file, stash );
		try
		{
			if ( !Exists )
			{
				// The new database takes the permissions of the imported file.
				Create( ini.Entries, reference: stash );
				return null;
			}

			var backup = $"{Path}.bak-{DateTime.Now:yyyyMMddHHmmss}";
			// Two imports within the same second share the backup name, and the later backup
			// overwrites the earlier.
			File.Copy( Path, backup, overwrite: true );
			ReplaceAll( ini.Entries );
			return backup;
		}
		catch
		{
			// A failure to move the file back is dropped, so that the import's own exception is
			// the one thrown.
			try { File.Move( stash, file ); }
			catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException ) { }
			throw;
		}
	}

	// The number of the most recent reload requested.
	public long Latest() => Meta( "reload.requested" );

	// Requests that the running service reload its settings. The request is counted apart from the
	// settings revision, and the new count is returned so that the request can be seen to have been
	// acted on.
	public long Add()
	{
		if ( !Exists ) Create( [] );
		using var db = Open( readOnly: false );

		return db.Transaction( () =>
		{
			// Values in meta are text, so the count is cast to add to it; a reload request never
			// raises the settings revision.
			db.Execute( "INSERT INTO meta (key, value) VALUES ('reload.requested', '1') "
				+ "ON CONFLICT (key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + 1 AS TEXT)" );
			// Read in the same transaction, so the count returned is this request's own.
			return db.ScalarInt64( "SELECT CAST(value AS INTEGER) AS value FROM meta WHERE key = 'reload.requested'" );
		} );
	}

	private long Meta( string key )
	{
		if ( !Exists ) return 0;

		using var db = Open( true );
		return db.ScalarInt64( "SELECT CAST(value AS INTEGER) AS value FROM meta WHERE key = @key", ("@key", key) );
	}

	private void Change( Action<SqliteConnection> change )
	{
		// The first change creates an empty settings database.
		if ( !Exists ) Create( [] );
		using var db = Open( readOnly: false );
		db.Transaction( () =>
		{
			change( db );
			BumpRevision( db );
		} );
	}

	// Opened once per need, not a connection to hold on to.
	private SqliteConnection Open( bool readOnly )
	{
		Sqlite.Initialise();
		var db = new SqliteConnection( Path, readOnly );
		try
		{
			// Only a writable connection can create the schema; readers run only after Exists has
			// held.
			if ( !readOnly ) Schema( db );
			return db;
		}
		catch
		{
			db.Dispose();
			throw;
		}
	}

	// Idempotent, and quick enough to do on every open.
	private static void Schema( SqliteConnection db )
	{
		var version = db.Query( "PRAGMA user_version", row => row.Int64( "user_version" ) ).FirstOrDefault();
		// A new file reports user_version 0, so the tables are created once.
		if ( version >= SchemaVersion ) return;

		db.ExecuteScript(
			$$"""
				PRAGMA journal_mode = DELETE;
				CREATE TABLE IF NOT EXISTS settings (
				    key TEXT NOT NULL PRIMARY KEY,
				    value TEXT NOT NULL,
				    updated_at TEXT NOT NULL
				);
				CREATE TABLE IF NOT EXISTS meta (
				    key TEXT NOT NULL PRIMARY KEY,
				    value TEXT NOT NULL
				);
				PRAGMA user_version = {{SchemaVersion}};
				""" );
	}

	private static void Insert( SqliteConnection db, IEnumerable<KeyValuePair<string, string>> values )
	{
		// A full set counts as a change of every setting.
		db.Execute( "INSERT INTO meta (key, value) VALUES ('replaced', @now) "
			+ "ON CONFLICT (key) DO UPDATE SET value = excluded.value", ("@now", Now()) );
		// Empty values are skipped, so a full set never stores an empty value.
		foreach ( var (key, value) in values )
			if ( value.Length > 0 )
				db.Execute(
					"INSERT INTO settings (key, value, updated_at) VALUES (@key, @value, @now) "
					+ "ON CONFLICT (key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at",
					("@key", key.ToLowerInvariant()), ("@value", value), ("@now", Now()) );
	}

	// The revision changes with every settings change.
	private static void BumpRevision( SqliteConnection db )
		=> db.Execute( "INSERT INTO meta (key, value) VALUES ('revision', '1') "
			+ "ON CONFLICT (key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + 1 AS TEXT)" );

	/// <summary>
	/// Fixed width UTC text that Time reads back; "2024-05-01T12:00:00.000Z" becomes 1714564800000.
	/// </summary>
	private static string Now()
		=> DateTimeOffset.UtcNow.ToString( "yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture );

	// The new database takes the permissions of the reference file, where there is one: its ACL on
	// Windows, its owner and mode elsewhere when running as root. Without a reference, a database in the
	// system configuration folder is given to root and the service's group.
	private static void MatchPermissions( string file, string reference )
	{
		try
		{
			if ( OperatingSystem.IsWindows() )
				MatchWindows( file, reference );
			else if ( Hosting.Installer.IsRoot )
			{
				if ( reference != null && File.Exists( reference ) )
				{
					Run( "chown", "--reference=" + reference, file );
					// Only the owner and group bits of the reference are kept.
					File.SetUnixFileMode( file, File.GetUnixFileMode( reference )
						& ( UnixFileMode.GroupWrite | UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead ) );
				}
				else if ( string.Equals( System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( file ) ),
					"/etc/welradex/chat", StringComparison.Ordinal ) )
					Run( "chown", "root:welradex-chat", file );
			}
		}
		catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException )
		{
			// Permissions are best effort: a failure is logged and the database is kept.
			Log.Warn( "could not give the settings database the permissions of the file it replaces", ("path", file), ("error", ex.Message) );
		}
	}

	[System.Runtime.Versioning.SupportedOSPlatform( "windows" )]
	private static void MatchWindows( string file, string reference )
	{
		if ( reference != null && File.Exists( reference ) )
		{
			var acl = new FileInfo( reference ).GetAccessControl( System.Security.AccessControl.AccessControlSections.Access );
			new FileInfo( file ).SetAccessControl( acl );
			return;
		}

		// Otherwise the service account is given read access.
		try
		{
			FilePermissions.GrantServiceRead( file );
		}
		catch ( System.Security.Principal.IdentityNotMappedException )
		{
			// The service account does not exist; there is nothing to grant.
		}
	}

	private static void Run( string file, params string[] arguments )
	{
		var start = new System.Diagnostics.ProcessStartInfo( file ) { UseShellExecute = false, RedirectStandardError = true };
		foreach ( var argument in arguments )
			start.ArgumentList.Add( argument );

		try
		{
			using var process = System.Diagnostics.Process.Start( start )!;
			// Standard error is read to its end before waiting, so a full pipe cannot stall the
			// child.
			process.StandardError.ReadToEnd();
			process.WaitForExit();
		}
		catch ( System.ComponentModel.Win32Exception ) { }
	}
}
