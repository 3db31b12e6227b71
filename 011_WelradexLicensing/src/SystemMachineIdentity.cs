using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Welradex.Licensing;

/// <summary>
/// This machine's identity facts, read from the system itself: on Linux from /proc, /sys and /etc, on
/// Windows from the registry, on macOS from IOKit and sysctl (<see cref="MacPlatform"/>). A fact that
/// cannot be read is "".
/// </summary>
public static class SystemMachineIdentity
{
    private sealed record Facts(string Cpu, string Board, string Disk, string Mac, string Os) : IMachineIdentitySource;

    /// <summary>
    /// Reads the facts once. A <paramref name="server"/> leaves out the network adapters that containers and
    /// virtual machines add and remove as they come and go (docker0, veth..., br-..., virbr...), so its
    /// fingerprint stays the same through them.
    /// </summary>
    public static IMachineIdentitySource Read(bool server = false)
    {
        var mac = Mac(server);
        if (OperatingSystem.IsWindows())
        {
            const string processor = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0";
            const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
            const string windows = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            return new Facts(
                Join(Registry.GetValue(processor, "ProcessorNameString", null), Registry.GetValue(processor, "Identifier", null)),
                Join(Registry.GetValue(bios, "BaseBoardManufacturer", null), Registry.GetValue(bios, "BaseBoardProduct", null), Registry.GetValue(bios, "SystemProductName", null)),
                Join(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)),
                mac,
                Join(Registry.GetValue(windows, "ProductName", null), Registry.GetValue(windows, "CurrentBuild", null)));
        }
        if (OperatingSystem.IsMacOS())
        {
            var (serial, uuid) = MacPlatform.SerialAndUuid();
            return new Facts(MacPlatform.Sysctl("machdep.cpu.brand_string"), serial, uuid, mac,
                Join(MacPlatform.Sysctl("kern.ostype"), MacPlatform.Sysctl("kern.osproductversion")));
        }
        return new Facts(
            Join(CpuInfo("model name"), CpuInfo("cpu family"), CpuInfo("model"), CpuInfo("stepping")),
            Join(FileText("/sys/class/dmi/id/board_serial"), FileText("/sys/class/dmi/id/product_uuid")),
            FileText("/etc/machine-id"),
            mac,
            OsRelease());
    }

    /// <summary>The hardware address of the first physical adapter by name, loopback and tunnels left out.</summary>
    private static string Mac(bool server)
    {
        string[] virtualNames = ["docker", "veth", "br-", "virbr", "vnet", "tap", "tun"];
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Where(nic => !server || !virtualNames.Any(name => nic.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)))
                .Select(nic => (nic.Name, Address: nic.GetPhysicalAddress().ToString()))
                .Where(nic => nic.Address.Length > 0 && nic.Address.Any(c => c != '0'))
                .OrderBy(nic => nic.Name, StringComparer.Ordinal)
                .Select(nic => nic.Address)
                .FirstOrDefault() ?? "";
        }
        catch (NetworkInformationException)
        {
            return "";
        }
    }

    /// <summary>A field of the first processor in /proc/cpuinfo.</summary>
    private static string CpuInfo(string field) =>
        FileText("/proc/cpuinfo").Split('\n')
            .Select(line => line.Split(':', 2))
            .FirstOrDefault(pair => pair.Length == 2 && pair[0].Trim() == field)?[1].Trim() ?? "";

    /// <summary>The distribution and its version, which stay through kernel updates.</summary>
    private static string OsRelease()
    {
        var pretty = FileText("/etc/os-release").Split('\n').FirstOrDefault(line => line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
        return pretty is null ? RuntimeInformation.OSDescription : pretty["PRETTY_NAME=".Length..].Trim('"');
    }

    /// <summary>A file's text, "" when it is not there or may not be read (board_serial needs root).</summary>
    private static string FileText(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private static string Join(params object?[] parts) =>
        string.Join(' ', parts.Select(part => part?.ToString()?.Trim()).Where(part => !string.IsNullOrEmpty(part)));
}
