using System.Globalization;
using System.Xml.Linq;
using Remote.Database;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// Navicat's connections, brought over from the file it exports them to (File, Export Connections: a .ncx file,
/// one <c>Connection</c> element each): MySQL, MariaDB, PostgreSQL, SQL Server and SQLite, each with the SSH
/// session its tunnel goes through, made for it or found among the sessions already here.  The passwords in the
/// file, encrypted Navicat's own way, are read (<see cref="Password"/>) and kept as every password here is; one that
/// cannot be read is asked for on the first connection.
/// </summary>
internal sealed partial class NavicatImportDialog : ImportDialog
{
	private readonly AppServices _services;

	/// <summary>A connection as Navicat exports it, and the SSH session its tunnel goes through, if any.</summary>
	private sealed record Found(string Name, SessionProtocol? Protocol, string Kind, string Host, int Port, string User, string Database,
		bool Tls, Tunnel? Through, string? Password);

	private sealed record Tunnel(string Host, int Port, string User, string Key);

	public NavicatImportDialog(AppServices services)
		: base("Import from Navicat",
			"Navicat's connections, as it exports them (File, Export Connections: a .ncx file). MySQL, MariaDB, PostgreSQL, SQL Server " +
			"and SQLite come over, with the SSH sessions their tunnels go through, and the passwords exported with them; one that cannot " +
			"be read is asked for on the first connection, and can be saved then.",
			"Navicat", ("Connection", 190), ("Kind", 90), ("Host", 170), ("Through SSH", 160))
	{
		_services = services;
		Choose("Choose the file...", ChooseFile);
	}

	/// <summary>How many sessions were made, how many of those are the SSH sessions of tunnels, and how many brought
	/// their password.</summary>
	public (int Found, int Skipped, int Kept) Imported { get; private set; }

	private void ChooseFile()
	{
		using var dialog = new OpenFileDialog { Title = "Navicat's connections", Filter = "Navicat connections (*.ncx)|*.ncx|All files|*.*" };
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		List<Found> found;
		try { found = Read(XDocument.Load(dialog.FileName)); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Xml.XmlException)
		{
			Refused(error.Message);
			return;
		}
		List(found.Select(connection => ((object)connection,
			new[] { connection.Name, connection.Kind, connection.Protocol == SessionProtocol.Sqlite ? connection.Database : connection.Host,
				connection.Through is { } ssh ? ssh.User + "@" + ssh.Host : "" },
			connection.Protocol is null ? connection.Kind + " is not one of the databases here" : null)));
	}

	/// <summary>The connections of the file: the <c>Connection</c> elements under <c>Connections</c>, an attribute
	/// left out where it has its default.</summary>
	private static List<Found> Read(XDocument file)
	{
		var found = new List<Found>();
		foreach (var connection in file.Root?.Elements("Connection") ?? [])
		{
			string Value(string name) => ((string?)connection.Attribute(name) ?? "").Trim();
			int Number(string name) => int.TryParse(Value(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
			var kind = Value("ConnType").ToUpperInvariant();
			SessionProtocol? protocol = kind switch
			{
				"MYSQL" => SessionProtocol.MySql,
				"MARIADB" => SessionProtocol.MariaDb,
				"POSTGRESQL" or "PGSQL" => SessionProtocol.PostgreSql,
				"SQLSERVER" or "MSSQL" => SessionProtocol.SqlServer,
				"SQLITE" => SessionProtocol.Sqlite,
				_ => null,
			};
			var database = protocol switch
			{
				SessionProtocol.Sqlite => Value("DatabaseFileName"),
				SessionProtocol.PostgreSql when Value("InitialDatabase").Length > 0 => Value("InitialDatabase"),
				_ => Value("Database"),
			};
			var through = Value("SSH").Equals("true", StringComparison.OrdinalIgnoreCase) && protocol != SessionProtocol.Sqlite
				? new Tunnel(Value("SSH_Host"), Number("SSH_Port") is > 0 and var port ? port : 22, Value("SSH_UserName"),
					Value("SSH_AuthenMethod").Equals("PUBLICKEY", StringComparison.OrdinalIgnoreCase) ? Value("SSH_PrivateKey") : "")
				: null;
			found.Add(new Found(Value("ConnectionName"), protocol, kind, Value("Host"), Number("Port"), Value("UserName"), database,
				Value("SSL").Equals("true", StringComparison.OrdinalIgnoreCase), through, Password(Value("Password"))));
		}
		return found;
	}

	protected override void Import(IReadOnlyList<object> ticked, string folder)
	{
		var saved = new List<SessionProfile>();
		var (tunnels, withPassword) = (0, 0);
		foreach (var connection in ticked.OfType<Found>())
		{
			Guid? through = null;
			if (connection.Through is { } ssh)
			{
				// The SSH session of a tunnel is one already here, or one made with this import, to the same server as the same user.
				var carrier = _services.Sessions.All.Concat(saved).FirstOrDefault(session => session.Protocol == SessionProtocol.Ssh && !session.Temporary
					&& session.Host.Equals(ssh.Host, StringComparison.OrdinalIgnoreCase) && session.EffectivePort == ssh.Port && session.Username == ssh.User);
				if (carrier is null)
				{
					carrier = new SessionProfile
					{
						Name = $"{ssh.User}@{ssh.Host} (SSH of {connection.Name})", Folder = folder, Protocol = SessionProtocol.Ssh,
						Host = ssh.Host, Port = ssh.Port, Username = ssh.User,
						AuthType = ssh.Key.Length > 0 ? AuthenticationType.PublicKey : AuthenticationType.Password, PrivateKeyPath = ssh.Key.Length > 0 ? ssh.Key : null,
					};
					saved.Add(carrier);
					tunnels++;
				}
				through = carrier.Id;
			}
			var kept = Kept(_services, folder, connection.Name, connection.Protocol!.Value);
			saved.Add((kept ?? new SessionProfile { Name = connection.Name, Folder = folder, Protocol = connection.Protocol.Value }) with
			{
				Host = connection.Host, Port = connection.Port, Username = connection.User, Database = connection.Database,
				DatabaseTls = connection.Tls ? DatabaseTls.Require : DatabaseTls.Prefer, TunnelThrough = through,
				Password = connection.Password is null ? kept?.Password : _services.Secrets.Protect(connection.Password),
			});
			if (connection.Password is not null) withPassword++;
		}
		_services.Sessions.SaveAll(saved);
		Imported = (saved.Count, tunnels, withPassword);
	}
}
