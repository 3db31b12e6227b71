namespace Remote.Link;

/// <summary>
/// The names a certificate says a user may take.
/// </summary>
public static class Rights
{
    /// <summary>
    /// These values are compared exactly as written, and Describe hands any other string back
    /// unchanged, so a misspelt right shows up as itself.
    /// </summary>
    public const string Control = "control";
    public const string View = "view";
    public const string Files = "files";
    public const string Manage = "manage";
    public const string Shell = "shell";
    public const string Clipboard = "clipboard";
    /// <summary>
    /// Power and Unattended have no channel in For and are not in Modes, so no connection is ever
    /// opened for either of them.
    /// </summary>
    public const string Power = "power";

    /// <summary>Connect without anyone answering.</summary>
    public const string Unattended = "unattended";

    /// <summary>
    /// Every right a certificate may carry, in the order people read them.
    /// </summary>
    public static readonly string[] All =
    [
        View,
        Control,
        Clipboard,
        Files,
        Manage,
        Shell,
        Power,
        Unattended,
    ];

    /// <summary>The rights a connection can be opened for.</summary>
    public static readonly string[] Modes =
    [
        Control,
        View,
        Files,
        Manage,
        Shell,
    ];

    /// <summary>
    /// The right that decides a channel, by its number in the
    /// specification.
    /// </summary>
    public static string? For(byte channel) => channel switch
    {
        Channels.Screen => View,
        Channels.Input => Control,
        Channels.Clipboard => Clipboard,
        Channels.Files => Files,
        Channels.Manage => Manage,
        Channels.Shell => Shell,
        _ => null,
    };

    /// <summary>
    /// What a right lets a person do, in words a person can read.
    /// </summary>
    public static string Describe(string right) => right switch
    {
        View => "see the screen",
        Control => "use the keyboard and mouse",
        Clipboard => "share the clipboard",
        Files => "copy files to and from this computer",
        Manage => "manage processes, services, the registry and event logs",
        Shell => "open a command prompt",
        Power => "restart or shut down this computer",
        Unattended => "connect without anyone answering",
        _ => right,
    };
}
