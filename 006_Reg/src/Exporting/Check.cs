namespace Reg.Exporting;

/// <summary>Whether a line or operation is on or off.</summary>
public enum Check
{
    /// <summary>No part of it is on.</summary>
    Off,
    /// <summary>
    /// All of it is on.
    /// </summary>
    On,
    /// <summary>Some of it is on.</summary>
    Partly,
}
