namespace Welradex.Licensing;

/// <summary>
/// Where the facts the machine key is built from come from.
///
/// A fact a host cannot read is <c>""</c> — absent, not guessed.
/// </summary>
public interface IMachineIdentitySource
{
    /// <summary>The processor's identifier.</summary>
    string Cpu { get; }

    /// <summary>The motherboard's serial.</summary>
    string Board { get; }

    /// <summary>The system drive's identity.</summary>
    string Disk { get; }

    /// <summary>A network adapter's hardware address.</summary>
    string Mac { get; }

    /// <summary>The operating-system build.</summary>
    string Os { get; }
}
