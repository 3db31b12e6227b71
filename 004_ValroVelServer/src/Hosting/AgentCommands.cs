/*
 * Runs the agent commands against a Store the caller has already opened, writing results to
 * `output` and problems to `error`. Each command returns an exit code: 0 on success, 1 when it
 * fails, and 2 when the arguments are wrong. `Add` and `ResetPassword` both get the password from
 * `NewPassword`. It reads the password from standard input, or from two hidden prompts, and then
 * checks it with `PasswordHasher.Weakness`. Only after that does either command change the store
 * and write an audit entry.
 */
using ValroVel.Server.Storage;
using ValroVel.Server.Support;
using System.Text;

namespace ValroVel.Server.Hosting;

// `chat agent add` / `chat agent password` / `chat agents`: managing the agents
// from the command line.
internal static class AgentCommands
{
    // `chat agent add USER [--admin] [--name "Display Name"] [--password-stdin]`
    public static int Add(Store store, IReadOnlyList<string> arguments, TextWriter output, TextWriter error)
    {
        // The list is a copy, so flags can be removed as they are found. `Remove` reports whether
        // the flag was there, so `--admin` counts wherever it appears, and only its first
        // occurrence is dropped.
        var words = arguments.ToList();
        var admin = words.Remove("--admin");
        var stdin = words.Remove("--password-stdin");
        string? name = null;
        // Both `--name` and its value are removed, so the value is not picked up as the username.
        // For example, ["--name", "Ann Lee", "ann"] gives the name "Ann Lee" and the username
        // "ann".
        var at = words.IndexOf("--name");
        if (at >= 0)
        {
            if (at + 1 >= words.Count)
            {
                error.WriteLine("chat: --name needs a value.");
                return 2;
            }
            name = words[at + 1];
            words.RemoveRange(at, 2);
        }
        // The first word that does not start with '-' is the username. Unknown flags and any later
        // words are ignored.
        var username = words.FirstOrDefault(a => !a.StartsWith('-'));
        if (username is null || username.Length < 2 || username.Length > 64 || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or '@'))
        {
            error.WriteLine("chat: the agent's USERNAME is 2 to 64 letters, digits, . - _ @.");
            return 2;
        }
        // A duplicate username is rejected before any password is asked for.
        if (store.GetAgentCredentials(username) is not null)
        {
            error.WriteLine($"chat: {username} already exists (a new password: chat --reset-password {username}).");
            return 1;
        }
        var password = NewPassword(stdin, error);
        if (password is null)
        {
            return 1;
        }
        // The display name falls back to the username, and the role stored is either "admin" or
        // "agent".
        var agent = store.CreateAgent(username, name ?? username, PasswordHasher.Hash(password), admin ? "admin" : "agent");
        store.Audit(null, "agent.create", agent.Username + " (" + agent.Role + ") from the command line");
        // The directory holding the database file is handed to `SetupCode.Clear`, now that an
        // agent exists.
        SetupCode.Clear(Path.GetDirectoryName(store.Path)!);
        output.WriteLine($"Added {(admin ? "administrator" : "agent")} {agent.Username}.");
        return 0;
    }

    // `chat agent password USER [--password-stdin]`
    public static int ResetPassword(Store store, IReadOnlyList<string> arguments, TextWriter output, TextWriter error)
    {
        var username = arguments.FirstOrDefault(a => !a.StartsWith('-'));
        var found = username is null ? null : store.GetAgentCredentials(username);
        if (found is null)
        {
            error.WriteLine(username is null ? "chat: which agent? (the username)" : "chat: no agent " + username + ".");
            return 1;
        }
        // The password is asked for only once the agent has been found.
        var password = NewPassword(arguments.Contains("--password-stdin"), error);
        if (password is null)
        {
            return 1;
        }
        var (agent, _) = found.Value;
        store.SetPasswordHash(agent.Id, PasswordHasher.Hash(password));
        // Sessions are deleted after the new hash is stored, and how many were ended goes into the
        // message.
        var ended = store.DeleteSessionsForAgent(agent.Id);
        store.Audit(null, "agent.password_reset", agent.Username + " from the command line");
        output.WriteLine($"New password set for {agent.Username}; {ended.Count} session(s) ended (a running server drops their connections within a minute).");
        return 0;
    }

    public static int List(Store store, TextWriter output)
    {
        var agents = store.ListAgents();
        if (agents.Count == 0)
        {
            output.WriteLine("No agents. chat --add-agent admin --admin adds the first administrator - or the dashboard's first-run setup does, with the setup code (chat --server-status).");
            return 0;
        }
        // The header's column widths match those of the rows below.
        output.WriteLine($"{"USERNAME",-24} {"NAME",-28} {"ROLE",-6} {"STATE",-9} LAST SIGN-IN");
        foreach (var agent in agents)
        {
            // `LastLoginAt` holds Unix milliseconds, shown in local time; an agent with no sign-in
            // shows "never".
            var last = agent.LastLoginAt is { } at ? DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "never";
            output.WriteLine($"{agent.Username,-24} {agent.DisplayName,-28} {agent.Role,-6} {(agent.Disabled ? "disabled" : "active"),-9} {last}");
        }
        return 0;
    }

    // A piped or scripted run reads a line from stdin, an interactive run asks twice.
    private static string? NewPassword(bool fromStdin, TextWriter error)
    {
        string password;
        // Redirected input is read as one line even without `--password-stdin`. At end of input
        // the password is "", which then goes through the same weakness check.
        if (fromStdin || Console.IsInputRedirected)
        {
            password = Console.In.ReadLine() ?? "";
        }
        else
        {
            password = ReadHidden("Password: ");
            if (ReadHidden("Again: ") != password)
            {
                error.WriteLine("chat: the two passwords are not the same.");
                return null;
            }
        }
        // `Weakness` gives back a message for a password it rejects, or null for one it accepts.
        if (PasswordHasher.Weakness(password) is { } weakness)
        {
            error.WriteLine("chat: " + weakness);
            return null;
        }
        return password;
    }

    /// <summary>
    /// Keys are intercepted, so nothing is echoed, and the prompt goes to stderr so it stays out of
    /// `output`. Backspace removes the last character, other control keys are dropped, and Enter
    /// ends the input.
    /// </summary>
    private static string ReadHidden(string prompt)
    {
        Console.Error.Write(prompt);
        var text = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(intercept: true);
            if (key.Key == ConsoleKey.Enter)
            {
                break;
            }
            if (key.Key == ConsoleKey.Backspace)
            {
                if (text.Length > 0)
                {
                    text.Length--;
                }
                continue;
            }
            if (!char.IsControl(key.KeyChar))
            {
                text.Append(key.KeyChar);
            }
        }
        Console.Error.WriteLine();
        return text.ToString();
    }
}
