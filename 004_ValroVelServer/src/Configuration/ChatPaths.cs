using System.Diagnostics.CodeAnalysis;

namespace ValroVel.Server.Configuration;

/// <summary>
/// Where the live server lives on a host: its program, settings, data, logs and services,
/// under the current names and under the names an older installation used.
/// </summary>
internal static class ChatPaths
{
    /// <summary>The service's unit name, without the <c>.service</c> suffix systemd appends.</summary>
    public const string ServiceUnit = "welradex-chat";

    /// <summary>The account the service runs as.</summary>
    public const string ServiceUser = "welradex-chat";

    /// <summary>Where the program is unpacked.</summary>
    public const string ProgramDirectory = "/opt/welradex/chat";

    /// <summary>The program itself; <see cref="BinaryLink"/> points here.</summary>
    public const string Binary = ProgramDirectory + "/chat";

    /// <summary>The command that runs the installed server.</summary>
    public const string BinaryLink = "/usr/local/bin/chat";

    /// <summary>Settings and configuration.</summary>
    public const string ConfigDirectory = "/etc/welradex/chat";

    /// <summary>The settings the operator can change.</summary>
    public const string SettingsFile = "/etc/welradex/chat/settings.db";

    /// <summary>The configuration file.</summary>
    public const string ConfigFile = ConfigDirectory + "/chat.conf";

    /// <summary>Its conversations and their files.</summary>
    public const string DataDirectory = "/var/lib/welradex/chat";

    /// <summary>The database inside it.</summary>
    public const string DatabaseFile = DataDirectory + "/chat.db";

    /// <summary>The log.</summary>
    public const string LogDirectory = "/var/log/welradex/chat";

    /// <summary>Where systemd looks for the service's definition.</summary>
    public const string UnitFile = "/etc/systemd/system/welradex-chat.service";

    // What a machine carries from before the rename, until its service moves.

    /// <summary>The service under its old name.</summary>
    public const string LegacyServiceUnit = "valrovel";

    /// <summary>Its account, and the files that account owns.</summary>
    public const string LegacyServiceUser = "valrovel";

    /// <summary>Its command.</summary>
    public const string LegacyBinaryLink = "/usr/local/bin/valrovel";

    /// <summary>Its settings.</summary>
    public const string LegacyConfigDirectory = "/etc/valrovel";

    /// <summary>Its configuration.</summary>
    public const string LegacyConfigFile = LegacyConfigDirectory + "/valrovel.conf";

    /// <summary>Its conversations and files.</summary>
    public const string LegacyDataDirectory = "/var/lib/valrovel";

    /// <summary>Its database.</summary>
    public const string LegacyDatabaseFile = LegacyDataDirectory + "/valrovel.db";

    /// <summary>Its log.</summary>
    public const string LegacyLogDirectory = "/var/log/valrovel";

    /// <summary>The unit it was installed under.</summary>
    public const string LegacyUnitFile = "/etc/systemd/system/valrovel.service";

    /// <summary>The service's registered name, on Windows.</summary>
    public const string WindowsServiceName = "WelradexChat";

    /// <summary>The name the service went under before the rename.</summary>
    public const string WindowsLegacyServiceName = "ValroVel";

    // The helper that applies an update while the service is down.
    /// <summary>The unit of the update helper.</summary>
    public const string UpdateUnit = "welradex-chat-update";

    /// <summary>Its unit file.</summary>
    public const string UpdateUnitFile = "/etc/systemd/system/welradex-chat-update.service";

    /// <summary>Its path unit, which starts the helper when the service writes its request.</summary>
    public const string UpdatePathUnitFile = "/etc/systemd/system/welradex-chat-update.path";

    /// <summary>What the service asks for.</summary>
    public const string UpdateRequestName = "update.request";

    /// <summary>What the helper answers with.</summary>
    public const string UpdateOutcomeName = "update.outcome";

    /// <summary>The helper's name on Windows.</summary>
    public const string WindowsUpdateServiceName = "WelradexChatUpdate";

    /// <summary>
    /// Where the settings live: beside the program on Windows; elsewhere the machine's own file,
    /// unless only an older installation's settings are present.
    /// </summary>
    public static string DefaultSettingsFile
    {
        get
        {
            // On Windows, settings always sit beside the program, with no fallback to an older
            // location.
            if (OperatingSystem.IsWindows()) return Path.Combine(AppContext.BaseDirectory, "settings.db");

            // A machine that pre-dates the move keeps its settings beside the old configuration.
            const string legacy = "/etc/valrovel/settings.db";
            // The old settings file is chosen only when the new one is missing, ImportableFor
            // returns null, and either the old settings or the old configuration exists. A fresh
            // machine with none of these gets SettingsFile.
            return File.Exists(SettingsFile) || ChatSettings.ImportableFor(SettingsFile) is not null || (!File.Exists(legacy) && !File.Exists(LegacyConfigFile))
                ? SettingsFile // the machine's own, or one that will hold the operator's settings
                : legacy; // what a machine that pre-dates the move keeps only
        }
    }

    /// <summary>
    /// Where the database lives: the current one when it exists or no older one does, otherwise
    /// the older one.
    /// </summary>
    public static string DefaultDatabaseFile
    {
        get
        {
            // Elsewhere, the fixed locations under /var/lib are used.
            if (!OperatingSystem.IsWindows()) return PreferExisting(DatabaseFile, LegacyDatabaseFile);

            // On Windows the database sits beside the program, under its new name or its old one.
            return PreferExisting(Path.Combine(AppContext.BaseDirectory, "data", "chat.db"), Path.Combine(AppContext.BaseDirectory, "data", "valrovel.db"));
        }
    }

    /// <summary>
    /// If both exist, the current one wins. If neither exists, the current one is returned, so a
    /// new database is created under the new name.
    /// </summary>
    private static string PreferExisting(string current, string legacy) => File.Exists(current) || !File.Exists(legacy) ? current : legacy;
}
