namespace Remote.Vnc;

/// <summary>What went wrong with a VNC connection, for the message a caller shows and what it offers next.</summary>
public enum VncErrorKind
{
    /// <summary>The server sent something this client cannot follow.</summary>
    Protocol,
    ConnectionClosed,
    UnsupportedVersion,
    /// <summary>The server offers no way of signing in that this client has.</summary>
    AuthenticationUnsupported,
    /// <summary>The server asks for a password and none was supplied.</summary>
    PasswordRequired,
    AuthenticationFailed,
    TooManyAttempts,
    Refused,
    FramebufferTooLarge,
}
