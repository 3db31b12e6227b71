namespace Reg;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Absolute path of a node of the registry: a predefined root and, below it, a path inside
/// that root, seen exactly as regedit shows it:
/// <para><c>HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft</c></para>
/// </summary>
/// <remarks>
/// The differences between the notations that may be introduced are resolved here, once
/// and for all: PowerShell writes <c>Registry::HKEY_LOCAL_MACHINE\...</c> and <c>HKLM:\...</c>,
/// reg.exe writes <c>HKLM\...</c>, and everything ends up in the same place, which is also
/// the one identifier under which everything resolves.
/// </remarks>
public sealed class RegPath : IEquatable<RegPath>
{
    /// <summary>Relationship between each hive, its names and its internal kernel path.</summary>
    private static readonly (Hive Hive, string Name, string Short, string Kernel)[] Hives =
    [
        (Hive.ClassesRoot, "HKEY_CLASSES_ROOT", "HKCR", ""),
        (Hive.CurrentUser, "HKEY_CURRENT_USER", "HKCU", ""),
        (Hive.LocalMachine, "HKEY_LOCAL_MACHINE", "HKLM", @"\REGISTRY\MACHINE"),
        (Hive.Users, "HKEY_USERS", "HKU", @"\REGISTRY\USER"),
        (Hive.CurrentConfig, "HKEY_CURRENT_CONFIG", "HKCC", ""),
    ];

    /// <summary>The five roots, in the order regedit lists them.</summary>
    public static IReadOnlyList<RegPath> AllHives { get; } = [.. Hives.Select(h => new RegPath(h.Hive))];

    /// <summary>Path below the given hive.</summary>
    public RegPath(Hive hive, string sub = "")
    {
        Hive = hive;
        // Leading and trailing backslashes are dropped so that Sub is empty exactly for the hive,
        // which IsHive, Name and Parent rely on.
        Sub = sub.Trim('\\');
    }

    /// <summary>Root hive.</summary>
    public Hive Hive { get; }

    /// <summary>Sub-path, without a leading backslash, empty for the hive itself.</summary>
    public string Sub { get; }

    /// <summary>True for the root of the hive itself, where only the predefined keys are seen.</summary>
    public bool IsHive => Sub.Length == 0;

    /// <summary>Name of the node: last component, or the name of the hive if there is none.</summary>
    public string Name => IsHive ? HiveName(Hive) : Sub[(Sub.LastIndexOf('\\') + 1)..];

    /// <summary>One level up, <c>null</c> if the current path is the hive itself.</summary>
    public RegPath? Parent => IsHive ? null : new RegPath(Hive, Sub.LastIndexOf('\\') is int i && i >= 0 ? Sub[..i] : "");

    /// <summary>Components of the sub-path, from the outermost to the innermost.</summary>
    public string[] Parts => IsHive ? [] : Sub.Split('\\');

    /// <summary>Depth from the root of the hive, so 0 for the hive itself.</summary>
    public int Depth => IsHive ? 0 : Parts.Length;

    /// <summary>
    /// The child of the current path with this name. The name is used as is.
    /// </summary>
    public RegPath Child(string name) => new(this.Hive, IsHive ? name : $"{Sub}\\{name}");

    /// <summary>This path and all of its ancestors, from the hive to here.</summary>
    public IEnumerable<RegPath> SelfAndAncestors()
    {
        // Parent walks upward, so the list is built from here to the hive and then reversed; for
        // HKLM\A\B the result is HKLM, HKLM\A, HKLM\A\B.
        var list = new List<RegPath>();
        for (RegPath? p = this; p is not null; p = p.Parent)
            list.Add(p);
        list.Reverse();
        return list;
    }

    /// <summary>Whether this path lies on <paramref name="other" />, or below it.</summary>
    public bool IsAtOrUnder(RegPath other) =>
        this.Hive == other.Hive
        &&
        (
            other.IsHive
            || Sub.Equals(other.Sub, StringComparison.OrdinalIgnoreCase)
            || Sub.StartsWith(other.Sub + "\\", StringComparison.OrdinalIgnoreCase)
        );

    /// <summary>The full name of a hive, the name shown by Registry Editor.</summary>
    public static string HiveName(Hive hive) => Hives[(int)hive].Name;

    /// <summary>The short name of a hive, the one used by reg.exe and PowerShell.</summary>
    public static string HiveShort(Hive hive) => Hives[(int)hive].Short;

    /// <summary>Full notation, the one Registry Editor shows as its address bar.</summary>
    public override string ToString() => IsHive ? HiveName(Hive) : $"{HiveName(Hive)}\\{Sub}";

    /// <summary>Notation with the short name of the hive, accepted indifferently by reg.exe, PowerShell and <see cref="Parse" />.</summary>
    public string Short => IsHive ? HiveShort(Hive) : $"{HiveShort(Hive)}\\{Sub}";

    /// <summary>Notation PowerShell understands, i.e. the one it accepts after <c>Set-Location</c>.</summary>
    public string PowerShell =>
        Hive == Hive.CurrentUser || Hive == Hive.LocalMachine
            ? $"{HiveShort(Hive)}:\\{Sub}"
            : $"Registry::{ToString()}";

    /// <summary>
    /// Equality ignores case in the sub-path, so "HKLM\Software" and "HKEY_LOCAL_MACHINE\SOFTWARE"
    /// are equal; the hive is compared by value.
    /// </summary>
    public bool Equals(RegPath? other) =>
        other is not null && Hive == other.Hive
        && Sub.Equals(other.Sub, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => Equals(obj as RegPath);
    /// <summary>
    /// The hash folds case on the sub-path the same way Equals compares it, so paths differing only
    /// in case land in the same bucket.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Hive, StringComparer.OrdinalIgnoreCase.GetHashCode(Sub));

    /// <summary>Parses a path as the writer would write it, whatever notation it has been written in.</summary>
    /// <exception cref="FormatException">If the text does not start with a hive.</exception>
    public static RegPath Parse(string text) =>
        TryParse(text, out RegPath? path)
            ? path!
            : throw new FormatException($"\"{text}\" is not a path of the registry: it starts with a hive such as HKEY_LOCAL_MACHINE or HKLM.");

    /// <summary>
    /// Parses a path in any of the notations it can be written in, including those of
    /// PowerShell and of reg.exe.
    /// </summary>
    public static bool TryParse(string text, out RegPath? path)
    {
        path = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Quotes, trailing spaces and the backslash at the end are inattention, not syntax.
        string p = text.Trim().Trim('"', '\'').Trim().Replace('/', '\\');

        // Prefixes by which a path is accepted and which are pronounced the same way.
        foreach (string prefix in new[] { @"Microsoft.PowerShell.Core\Registry::", "Registry::", @"Computer\", @"\\Computer\", "Computer:" })
            if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching prefix is removed; the longer PowerShell prefix is
                // tested before "Registry::" so that it is not cut halfway.
                p = p[prefix.Length..];
                break;
            }

        // What remains is the absolute path, starting with the root of the hive.
        p = p.TrimStart('\\');

        // \REGISTRY\MACHINE\... and \REGISTRY\USER\...: the notation the kernel uses.
        if (p.StartsWith(@"REGISTRY\", StringComparison.OrdinalIgnoreCase) || p.Equals("REGISTRY", StringComparison.OrdinalIgnoreCase))
            return TryParseKernel(@"\" + p, out path);

        // Without a backslash the whole text is the root and the sub-path is empty, so "HKLM"
        // alone parses to the hive itself.
        int sep = p.IndexOf('\\');
        string root = sep < 0 ? p : p[..sep];
        string sub = sep < 0 ? "" : p[(sep + 1)..];

        // A drive such as "HKLM:" has as much right as "HKLM" to designate the hive.
        root = root.TrimEnd(':');

        // Either the full or the short name is accepted, compared without case; the kernel column
        // is ignored here.
        foreach (var (hive, name, shortName, _) in Hives)
            if (root.Equals(name, StringComparison.OrdinalIgnoreCase) || root.Equals(shortName, StringComparison.OrdinalIgnoreCase))
            {
                // Clean collapses doubled backslashes, so "HKLM\\SOFTWARE\\\\Microsoft" gives the
                // sub-path "SOFTWARE\Microsoft".
                path = new RegPath(hive, Clean(sub));
                return true;
            }

        // An unknown root leaves path null and yields false rather than throwing.
        return false;
    }

    /// <summary>
    /// Parses a path in the form in which the kernel writes it, such as
    /// <c>\REGISTRY\MACHINE\SOFTWARE\Microsoft</c>.
    /// </summary>
    public static bool TryParseKernel(string kernel, out RegPath? path)
    {
        path = null;
        // Hives with an empty kernel root are skipped, so only HKEY_LOCAL_MACHINE and HKEY_USERS
        // can come from a kernel path.
        foreach (var (hive, _, _, kernelRoot) in Hives)
            if (kernelRoot.Length > 0 && (kernel.Equals(kernelRoot, StringComparison.OrdinalIgnoreCase) || kernel.StartsWith(kernelRoot + '\\', StringComparison.OrdinalIgnoreCase)))
            {
                // The remainder keeps its leading backslash, which the constructor trims;
                // "\REGISTRY\MACHINE\SOFTWARE" gives HKLM with sub-path "SOFTWARE".
                path = new RegPath(hive, kernel[kernelRoot.Length..]);
                return true;
            }
        return false;
    }

    /// <summary>Cleans the sub-path of duplicate and outlying backslashes.</summary>
    private static string Clean(string sub)
    {
        while (sub.Contains(@"\\", StringComparison.Ordinal)) sub = sub.Replace(@"\\", @"\", StringComparison.Ordinal);
        // The trim follows the loop, so at most one backslash is left at each end before it is
        // removed.
        return sub.Trim('\\');
    }
}
