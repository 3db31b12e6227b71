namespace Remote.Terminal;

/// <summary>Special and keypad keys handled by the terminal.</summary>
public enum TerminalKey
{
    /// <summary>
    /// Values are implicit and follow declaration order, so inserting a key renumbers every later
    /// key.
    /// </summary>
    Up,
    Down,
    Left,
    Right,
    Home,
    End,
    PageUp,
    PageDown,
    Insert,
    Delete,
    Backspace,
    Tab,
    Enter,
    Escape,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20,
    KeypadEnter,
    Keypad0, Keypad1, Keypad2, Keypad3, Keypad4,
    Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadMultiply, KeypadAdd, KeypadSubtract, KeypadDecimal, KeypadDivide,
}

/// <summary>Modifier keys; flags may be combined.</summary>
[System.Flags]
public enum KeyModifiers
{
    /// <summary>
    /// Zero is the type's default and means no bit is set.
    /// </summary>
    None = 0,
    /// <summary>
    /// Each value is a separate bit, so combinations such as Shift | Control (5) stay decodable; a
    /// new modifier needs the next power of two, 8.
    /// </summary>
    Shift = 1,
    Alt = 2,
    Control = 4,
}

/// <summary>Cursor styles.</summary>
public enum CursorShape
{
    Block,
    Underline,
    Bar,
}

/// <summary>Which mouse events the application reports.</summary>
public enum MouseTracking
{
    /// <summary>
    /// Being first, None is the zero default of an unset field.
    /// </summary>
    None,
    X10,
    Normal,
    ButtonEvent,
    AnyEvent,
}

/// <summary>Encoding of mouse reports sent to the application.</summary>
public enum MouseEncoding
{
    Default,
    Utf8,
    Sgr,
}

/// <summary>Kinds of mouse events.</summary>
public enum MouseEventKind
{
    Press,
    Release,
    Move,
    WheelUp,
    WheelDown,
}
