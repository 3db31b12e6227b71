using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Remote.Sessions;

namespace Remote.App;

/// <summary>
/// SecureCRT's SSH sessions, brought over from what it keeps them in: the settings it exports (an XML file of
/// nested keys, the sessions under "Sessions") or its session files (one .ini a session, in folders).  A session
/// already brought over is brought up to date.  The passwords SecureCRT keeps, encrypted its own way, are read
/// (<see cref="Password"/>) and kept as every password here is; one that cannot be read is asked for on the first connection.
/// </summary>
internal sealed partial class SecureCrtImportDialog : ImportDialog
{
	private readonly AppServices _services;

	/// <summary>A session as SecureCRT keeps it.</summary>
	private sealed record Found(string Folder, string Name, string Protocol, string Host, int Port, string User, string Key, string? Password);

	public SecureCrtImportDialog(AppServices services)
		: base("Import from SecureCRT",
			"SecureCRT's SSH sessions: choose the settings it exported (File, Export Settings: an .xml file), its session files (.ini), " +
			"or the Sessions folder of its configuration. Passwords SecureCRT saved come too; one it keeps under a passphrase of your own " +
			"is asked for on the session's first connection, and can be saved then.",
			"SecureCRT", ("Session", 190), ("Folder", 150), ("Host", 170), ("", 110))
	{
		_services = services;
		Choose("Choose files...", ChooseFiles);
		Choose("Choose a folder...", ChooseFolder);
	}

	/// <summary>How many sessions came, how many of them were here already, and how many brought their password.</summary>
	public (int Added, int Merged, int WithPassword) Imported { get; private set; }

	private void ChooseFiles()
	{
		using var dialog = new OpenFileDialog { Title = "SecureCRT's settings or sessions", Filter = "SecureCRT settings and sessions (*.xml;*.ini)|*.xml;*.ini|All files|*.*", Multiselect = true };
		if (dialog.ShowDialog(this) == DialogResult.OK) Read(dialog.FileNames.Select(file => (file, "")));
	}

	private void ChooseFolder()
	{
		using var dialog = new FolderBrowserDialog { Description = "SecureCRT's Sessions folder" };
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		var root = dialog.SelectedPath;
		// Each session file sits in the folder it is shown in; the folders' own data files are no sessions.
		Read(Directory.EnumerateFiles(root, "*.ini", SearchOption.AllDirectories)
			.Where(file => !Path.GetFileName(file).StartsWith("__", StringComparison.Ordinal) && !Path.GetFileName(file).Equals("Default.ini", StringComparison.OrdinalIgnoreCase))
			.Select(file => (file, Path.GetRelativePath(root, Path.GetDirectoryName(file)!).Replace('\\', '/').Trim('.', '/'))));
	}

	private void Read(IEnumerable<(string File, string Folder)> files)
	{
		var found = new List<Found>();
		try
		{
			foreach (var (file, folder) in files)
				found.AddRange(Path.GetExtension(file).Equals(".xml", StringComparison.OrdinalIgnoreCase)
					? FromXml(XDocument.Load(file))
					: [FromIni(File.ReadAllLines(file), folder, Path.GetFileNameWithoutExtension(file))]);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Xml.XmlException)
		{
			Refused(error.Message);
			return;
		}
		List(found.Select(session => ((object)session, new[] { session.Name, session.Folder, session.Host, "" },
			session.Host.Length == 0 ? "no host" : session.Protocol.StartsWith("SSH", StringComparison.OrdinalIgnoreCase) ? null : session.Protocol + ": not SSH")));
	}

	/// <summary>The sessions of exported settings: the keys under "Sessions", a key with keys under it a folder.</summary>
	private static IEnumerable<Found> FromXml(XDocument settings)
	{
		var sessions = settings.Root?.Elements("key").FirstOrDefault(key => (string?)key.Attribute("name") == "Sessions");
		return sessions is null ? [] : Walk(sessions, "");

		static IEnumerable<Found> Walk(XElement folder, string path)
		{
			foreach (var key in folder.Elements("key"))
			{
				var name = (string?)key.Attribute("name") ?? "";
				var values = key.Elements().Where(value => value.Name != "key")
					.GroupBy(value => (string?)value.Attribute("name") ?? "").ToDictionary(group => group.Key, group => group.First().Value);
				if (values.ContainsKey("Hostname") || values.ContainsKey("Protocol Name") || values.GetValueOrDefault("Is Session") == "1")
					yield return Session(path, name, values, number => int.TryParse(number, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : 0);
				else
					foreach (var session in Walk(key, path.Length == 0 ? name : path + "/" + name)) yield return session;
			}
		}
	}

	/// <summary>A session file: lines such as <c>S:"Hostname"=host</c>, numbers (<c>D:</c>) in hexadecimal.</summary>
	private static Found FromIni(IEnumerable<string> lines, string folder, string name)
	{
		var values = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var line in lines)
			if (IniLine().Match(line) is { Success: true } match) values.TryAdd(match.Groups[2].Value, match.Groups[3].Value.Trim());
		return Session(folder, name, values, number => int.TryParse(number, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var port) ? port : 0);
	}

	[GeneratedRegex(@"^([SDB]):""([^""]+)""=(.*)$")]
	private static partial Regex IniLine();

	private static Found Session(string folder, string name, IReadOnlyDictionary<string, string> values, Func<string, int> number)
	{
		var protocol = values.GetValueOrDefault("Protocol Name") ?? "SSH2";
		var port = number(values.GetValueOrDefault($"[{protocol}] Port") ?? values.GetValueOrDefault("Port") ?? "");
		return new Found(folder, name, protocol, values.GetValueOrDefault("Hostname") ?? "", port > 0 ? port : 22,
			values.GetValueOrDefault("Username") ?? "", values.GetValueOrDefault("Identity Filename V2") ?? values.GetValueOrDefault("Identity Filename") ?? "",
			Password(values.GetValueOrDefault("Password V2"), values.GetValueOrDefault("Password")));
	}

	protected override void Import(IReadOnlyList<object> ticked, string folder)
	{
		var (added, merged, withPassword) = (0, 0, 0);
		var saved = new List<SessionProfile>();
		foreach (var session in ticked.OfType<Found>())
		{
			var into = Under(folder, session.Folder);
			var key = session.Key.Length > 0 ? session.Key : null;
			var kept = Kept(_services, into, session.Name, SessionProtocol.Ssh);
			saved.Add((kept ?? new SessionProfile { Name = session.Name, Folder = into, Protocol = SessionProtocol.Ssh }) with
			{
				Host = session.Host, Port = session.Port, Username = session.User,
				AuthType = key is null ? AuthenticationType.Password : AuthenticationType.PublicKey, PrivateKeyPath = key,
				Password = session.Password is null ? kept?.Password : _services.Secrets.Protect(session.Password),
			});
			if (session.Password is not null) withPassword++;
			if (kept is null) added++;
			else merged++;
		}
		_services.Sessions.SaveAll(saved);
		Imported = (added + merged, merged, withPassword);
	}
}
