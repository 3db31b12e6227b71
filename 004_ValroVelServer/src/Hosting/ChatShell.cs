/*
 * Runs the `chat` commands. With arguments it runs them once through `ExecuteAsync`; with none it
 * loops, reading lines, splitting each with `Split` and dispatching it the same way.
 * `ExecuteAsync` maps each verb onto `SettingsCommand`, `StatusCommand`, `ReloadCommand` or
 * `AgentCommands`. The agent commands go through `WithStore`, which loads the config, sets up
 * logging and SQLite, and opens the database around the action. In the loop, a non-interactive run
 * returns the first failing code, while an interactive one returns 0.
 */
using System.Text;
using ValroVel.Server.Configuration;
using ValroVel.Server.Design;
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using Welradex.Settings;

namespace ValroVel.Server.Hosting;

// `chat` with arguments runs one command; plain `chat` reads the same commands
// at a prompt, so a change made there reaches a running server with "reload".
internal static class ChatShell
{
    public const string Prompt = "chat> ";

    public const string HelpText = """
        Settings (kept in settings.db; a change reaches the running server with "reload"):
          settings                     what is set - everything else has its default
          settings all                 every setting there is, with its value or its default
          get KEY                      one setting: server.listen, agents.allow, ...
          set KEY VALUE                set one (several words are one value)
          set KEY=VALUE KEY=VALUE      set several as one change (tls.certificate and tls.key)
          unset KEY [KEY ...]          back to the default
          export | import FILE.conf    all of them, in the format of chat.conf.example
          check                        read the settings and say what is wrong with them
          reload                       make the running server apply the settings

        Agents:
          agents                       list them
          agent add USER [--admin] [--name "Display Name"]
                                       add an agent, or an administrator; asks for the password
          agent password USER          set a new password, and end the agent's sessions

        The server:
          server-status                where it listens, whether it answers, where the dashboard
                                       is, and the setup code while there is no agent yet
          help                         this
          exit                         leave
        """;

    public static async Task<int> RunAsync(string configPath, bool configGiven,
        IReadOnlyList<string> arguments, TextReader input, TextWriter output, TextWriter error, bool interactive)
    {
        if (arguments.Count > 0)
        {
            return await ExecuteAsync(configPath, configGiven, arguments, output, error);
        }
        if (interactive)
        {
            output.WriteLine("Welradex Chat: settings and agents. \"help\" lists the commands, \"exit\" leaves.");
        }
        // Only the first non-zero code is kept. For example, lines returning 0, 2 and then 1 leave
        // `failed` at 2.
        var failed = 0;
        while (true)
        {
            if (interactive)
            {
                output.Write(Prompt);
                output.Flush();
            }
            var line = await input.ReadLineAsync();
            if (line is null)
            {
                break;
            }
            List<string> words;
            try
            {
                // An unclosed quote raises `FormatException`; that line is reported and skipped.
                words = Split(line);
            }
            catch (FormatException exception)
            {
                error.WriteLine("chat: " + exception.Message);
                continue;
            }
            // Blank lines and lines whose first word starts with '#' are skipped.
            if (words.Count > 0 && !words[0].StartsWith('#'))
            {
                var verb = words[0].ToLowerInvariant();
                // Both "exit" and "quit" end the loop, in any case, and so does the end of input.
                if (verb is "exit" or "quit")
                {
                    break;
                }
                try
                {
                    var code = await ExecuteAsync(configPath, configGiven, words, output, error);
                    if (code != 0 && failed == 0)
                    {
                        failed = code;
                    }
                }
                catch (Exception exception) when (exception is FormatException or FileNotFoundException
                    or ArgumentException or IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
                {
                    // Only the listed exception types are reported here, after which the loop goes
                    // on; any other exception leaves `RunAsync`.
                    error.WriteLine("chat: " + exception.Message);
                    if (failed == 0)
                    {
                        failed = 1;
                    }
                }
            }
        }
        // An interactive session always exits with 0, whatever failed inside it.
        return interactive ? 0 : failed;
    }

    public static async Task<int> ExecuteAsync(string configPath, bool configGiven, IReadOnlyList<string> words,
        TextWriter output, TextWriter error)
    {
        // Only the verb is lowercased; the rest of the words keep their case for keys, values and
        // usernames.
        var verb = words[0].ToLowerInvariant();
        var rest = words.Skip(1).ToList();
        switch (verb)
        {
            case "help" or "?" or "--help" or "-h":
                output.WriteLine(HelpText);
                return 0;
            case "server-status":
                return await StatusCommand.RunAsync(configPath, configGiven, output);
            case "settings":
            case "list":
                // No words list what is set; `settings all` lists every setting,
                // other words go on to `settings` itself. `list` takes no words.
                if (rest.Count == 0)
                {
                    // Plain `settings` or `list` runs `SettingsCommand` with "list", which shows
                    // what is set.
                    return SettingsCommand.Run(configPath, ["list"], output, error);
                }
                if (verb == "list")
                {
                    error.WriteLine("chat: there is no command \"" + words[0] + "\" here (help lists them).");
                    return 2;
                }
                // The listing of every setting needs exactly one word, "all"; anything else goes
                // to `SettingsCommand`.
                return rest is ["all"]
                    ? AllSettings(configPath, output)
                    : SettingsCommand.Run(configPath, rest, output, error);
            case "import" or "export" or "get" or "set" or "unset":
                return SettingsCommand.Run(configPath, [verb, .. rest], output, error);
            // `ServerConfig.Load` is passed `true` here. Its exceptions are not caught in this
            // method: they reach the caller, and `RunAsync`'s loop reports them.
            case "check":
            {
                // Loads the settings as a running server would, and reports them.
                var config = ServerConfig.Load(configPath, true);
                foreach (var warning in config.Warnings)
                {
                    output.WriteLine("warning: " + warning);
                }
                output.WriteLine($"{config.SourcePath} is valid: listening on {Listening(config)}{(config.TlsEnabled ? " with TLS" : "")}, database {config.DatabasePath}.");
                return 0;
            }
            case "reload":
                return Reload(configPath, output, error);
            // A bare "agent" matches neither this case nor the next, since the `when` applies to
            // both names, so it falls to `default`.
            case "agents" when rest.Count == 0:
                return WithStore(configPath, configGiven, error, store => AgentCommands.List(store, output));
            case "agent" or "agents" when rest.Count > 0:
                switch (rest[0].ToLowerInvariant())
                {
                    case "list":
                        return WithStore(configPath, configGiven, error, store => AgentCommands.List(store, output));
                    case "add":
                        return WithStore(configPath, configGiven, error, store => AgentCommands.Add(store, rest.Skip(1).ToList(), output, error));
                    case "password":
                        return WithStore(configPath, configGiven, error, store => AgentCommands.ResetPassword(store, rest.Skip(1).ToList(), output, error));
                }
                error.WriteLine("chat: agent add USER [--admin] [--name \"Display Name\"] | agent password USER | agents");
                return 2;
            default:
                error.WriteLine("chat: there is no command \"" + words[0] + "\" here (help lists them).");
                return 2;
        }
    }

    /// <summary>
    /// With `AgentsApart`, both sets of addresses are listed, each labelled with its side;
    /// otherwise only `config.Listen` is, joined by ", ".
    /// </summary>
    public static string Listening(ServerConfig config) =>
        string.Join(", ", config.Listen) + (config.AgentsApart ? " (the public side) and " + string.Join(", ", config.AgentListen) + " (the agents and the dashboard)" : "");

    // `settings all`: every key the server reads, with its value, what leaving it
    // unset means, or the example's default.
    private static readonly Dictionary<string, string> UnsetMeans =
        new(StringComparer.OrdinalIgnoreCase) { ["agents.listen"] = "(not set: server.listen answers the agents' side too)" };

    private static int AllSettings(string configPath, TextWriter output)
    {
        var store = new ChatSettings(ChatSettings.DatabaseFor(configPath));
        // With no settings database, every key is shown as unset.
        IReadOnlyDictionary<string, string> settings = store.Exists ? store.Values() : new Dictionary<string, string>(0);
        var examples = Installer.ExampleValues();
        // Keys are sorted ordinally, with `database.sqlite_library` left out.
        foreach (var key in ServerConfig.Keys.Where(key => key != "database.sqlite_library").Order(StringComparer.Ordinal))
        {
            // What is shown is chosen in order: the stored value, the `UnsetMeans` text, the
            // example's default, and finally "(not set)".
            var shown = settings.TryGetValue(key, out var value) ? value
                : UnsetMeans.TryGetValue(key, out var means) ? means
                : examples.TryGetValue(key, out var fallback) ? fallback : "(not set)";
            // A '*' marks a key stored in settings.db.
            output.WriteLine($"{(settings.ContainsKey(key) ? "*" : " ")} {key,-40} {shown}");
        }
        output.WriteLine();
        output.WriteLine("* set in " + store.Path + "; the others are the defaults. chat.conf.example says what each is (chat --write-config FILE.conf writes it out).");
        DashboardChanges(configPath, output);
        return 0;
    }

    // The settings changed in the dashboard, kept in dashboard-settings.json beside
    // the database, with their value and when they were changed.
    private static void DashboardChanges(string configPath, TextWriter output)
    {
        try
        {
            // `ServerConfig.Load` is passed `false` here. Any of the caught exceptions, from
            // loading or from parsing, leaves the dashboard section out.
            var directory = Path.GetDirectoryName(ServerConfig.Load(configPath, false).DatabasePath)!;
            var path = Path.Combine(directory, "dashboard-settings.json");
            // The section is printed only when the file exists and holds a JSON object with at
            // least one entry.
            if (!File.Exists(path) || System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) is not System.Text.Json.Nodes.JsonObject values || values.Count == 0)
            {
                return;
            }
            output.WriteLine();
            output.WriteLine("Changed in the dashboard (Settings, Server), and in force over the above until set here again:");
            foreach (var (key, node) in values)
            {
                // An entry whose value is missing or empty is shown as "(the default)", followed
                // by its "at" field.
                var value = node?["value"]?.GetValue<string>() is { Length: > 0 } text ? text : "(the default)";
                output.WriteLine($"  {key,-40} {value}   ({node?["at"]})");
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or FormatException or InvalidOperationException)
        {
            // A file that cannot be read adds nothing to the listing.
        }
    }

    // `chat reload`: asks the running server to apply settings.db, through the
    // reload state kept beside the database.
    public static int Reload(string configPath, TextWriter output, TextWriter error)
    {
        var config = ServerConfig.Load(configPath, true);
        // The reload state lives beside the database. `ReloadCommand` is also given the service's
        // status command for the current OS.
        var state = Path.Combine(Path.GetDirectoryName(config.DatabasePath)!, "reload.state");
        return ReloadCommand.Run(new ChatSettings(ChatSettings.DatabaseFor(config.SourcePath)), state,
            "the Chat server", OperatingSystem.IsWindows() ? "sc query WelradexChat" : "systemctl status welradex-chat", output, error);
    }

    // Opens the database for the agent commands, with the design service set up
    // over it before the command runs.
    public static int WithStore(string configPath, bool configGiven, TextWriter error, Func<Store, int> action)
    {
        // Logging goes to stderr at "warn", and SQLite is initialised before the store is opened.
        var config = ServerConfig.Load(configPath, configGiven);
        Log.Configure(null, "text", "warn", stderrToo: true);
        Sqlite.Initialise();
        int code;
        using (var store = Store.Open(config.DatabasePath))
        {
            // The `DesignService` is constructed over the store before the action runs; the
            // instance itself is not kept.
            new DesignService(store, config.WidgetConnect);
            code = action(store);
        }
        // Run as root, the database files may now belong to root; say how to hand them back.
        if (Installer.IsRoot)
        {
            error.WriteLine("note: run as root, the database files may now belong to root. If the service runs as welradex-chat:");
            error.WriteLine("      chown welradex-chat:welradex-chat " + config.DatabasePath + "*");
        }
        return code;
    }

    // `key=value key="a value with spaces" --flag`: a line split into words, quotes
    // keeping spaces inside one word.
    internal static List<string> Split(string line)
    {
        // Whitespace separates words, and a double or single quote keeps spaces until the same
        // quote closes it; the quotes themselves are dropped. For example, `set a="b c" 'd'` gives
        // ["set", "a=b c", "d"]. An empty pair of quotes still yields an empty word, because
        // `started` is set at the opening quote.
        var words = new List<string>();
        var current = new StringBuilder();
        var started = false;
        char? quote = null;
        foreach (var character in line)
        {
            if (quote is not null)
            {
                if (character == quote)
                {
                    quote = null;
                }
                else
                {
                    current.Append(character);
                }
                continue;
            }
            if (character is '"' or '\'')
            {
                quote = character;
                started = true;
            }
            else if (char.IsWhiteSpace(character))
            {
                if (started)
                {
                    words.Add(current.ToString());
                }
                current.Clear();
                started = false;
            }
            else
            {
                current.Append(character);
                started = true;
            }
        }
        if (quote is not null)
        {
            // The message names the quote character that was left open.
            throw new FormatException($"a quote ({quote}) is not closed");
        }
        if (started)
        {
            words.Add(current.ToString());
        }
        return words;
    }
}
