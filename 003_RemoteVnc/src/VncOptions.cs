namespace Remote.Vnc;

/// <summary>Tweakable connection behaviour. All properties have defaults; construct with an object initialiser to override only what you need.</summary>
public sealed record VncOptions
{
    /// <summary>Ask the server for a shared session. Defaults to <see langword="true"/>.</summary>
    public bool Shared { get; init; } = true;

    /// <summary>Whether the connection is a view-only viewer.</summary>
    public bool ViewOnly { get; init; }

    /// <summary>Supplies the password when the server requests VNC authentication. Defaults to <see langword="null"/>.</summary>
    public Func<CancellationToken, Task<string>>? Password { get; init; }

    /// <summary>The largest framebuffer width, in pixels, the client will accept. Defaults to <c>16384</c>.</summary>
    public int MaximumWidth { get; init; } = 16384;

    /// <summary>The largest framebuffer height, in pixels, the client will accept. Defaults to <c>16384</c>.</summary>
    public int MaximumHeight { get; init; } = 16384;

    /// <summary>Whether to negotiate the client-rendered pseudo cursor. Defaults to <see langword="true"/>.</summary>
    public bool LocalCursor { get; init; } = true;

    /// <summary>The largest cut-text payload, in bytes. Defaults to 4 MiB.</summary>
    public int MaximumClipboardLength { get; init; } = 4194304;

    /// <summary>How long the handshake may take. Defaults to 30 seconds.</summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
