/*
 * Lists the PC's graphics chips and picks a main one. On Windows it reads driver entries under one
 * registry class key, and elsewhere it reads the card entries under /sys/class/drm. VendorOf turns
 * driver text or a numeric vendor id into a vendor. List swallows any failure and returns an empty
 * list, so callers never see an exception. Main and HasNvidia each call List afresh, which reads
 * the system again every time.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Sellanix.Logic;

public sealed record GpuInfo(GpuVendor Vendor, string Name);

/// <summary>
/// The PC's graphics chips. Detection failing is not an error: the answer is simply "unknown".
/// </summary>
public static class Gpus
{
    /// <summary>
    /// A matching id wins over the text. The text checks run NVIDIA, then AMD, then Intel, so a
    /// name that mentions both NVIDIA and Intel counts as Nvidia. Linux passes empty text, so there
    /// only the id decides.
    /// </summary>
    static GpuVendor VendorOf(string text, uint? id = null) =>
        id == 0x10DE || text.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Nvidia
        : id == 0x1002 || text.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Amd
        : id == 0x8086 || text.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? GpuVendor.Intel
        : GpuVendor.Other;

    public static IReadOnlyList<GpuInfo> List()
    {
        try { return OperatingSystem.IsWindows() ? Windows() : Linux(); }
        catch (Exception) { return Array.Empty<GpuInfo>(); }
    }

    [SupportedOSPlatform("windows")]
    static IReadOnlyList<GpuInfo> Windows()
    {
        var found = new List<GpuInfo>();
        using var classes = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}", false);
        if (classes is null)
            return found;
        foreach (var number in classes.GetSubKeyNames())
        {
            // Only four-digit subkey names are read as device entries; any other subkey is passed
            // over.
            if (number.Length != 4 || !number.All(char.IsDigit))
                continue;
            try
            {
                using var chip = classes.OpenSubKey(number, false);
                if (chip?.GetValue("DriverDesc") is not string name || string.IsNullOrWhiteSpace(name))
                    continue;
                var provider = chip.GetValue("ProviderName") as string ?? "";
                var vendor = VendorOf($"{name} {provider}");
                // Basic and Remote names are dropped only when no vendor was recognised, so a
                // vendor's own driver with such a word is kept.
                if (vendor == GpuVendor.Other && (name.Contains("Basic", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("Remote", StringComparison.OrdinalIgnoreCase)))
                    continue; // the fallback drivers are not chips
                // Entries are matched by name, so two identical cards under the same driver
                // description are listed once.
                if (!found.Exists(g => g.Name == name))
                    found.Add(new GpuInfo(vendor, name));
            }
            catch (Exception) { }
        }
        return found;
    }

    static IReadOnlyList<GpuInfo> Linux()
    {
        var found = new List<GpuInfo>();
        if (!Directory.Exists("/sys/class/drm"))
            return found;
        foreach (var card in Directory.GetDirectories("/sys/class/drm", "card*"))
        {
            if (Path.GetFileName(card).Contains('-'))
                continue; // card0-HDMI-A-1 and friends are outputs
            try
            {
                var vendor = File.ReadAllText(Path.Combine(card, "device", "vendor")).Trim();
                var device = File.Exists(Path.Combine(card, "device", "device"))
                    ? File.ReadAllText(Path.Combine(card, "device", "device")).Trim() : "";
                // The vendor file is taken as hex with an optional 0x prefix. A value that does
                // not parse throws, and the catch below skips that card.
                var id = Convert.ToUInt32(vendor.Replace("0x", ""), 16);
                var chip = VendorOf("", id);
                // The name is the vendor plus the raw device id from /sys, not a product name.
                found.Add(new GpuInfo(chip, $"{chip} {device}"));
            }
            catch (Exception) { }
        }
        // The closed Nvidia driver does not always appear in /sys.
        if (found.All(g => g.Vendor != GpuVendor.Nvidia) && File.Exists("/proc/driver/nvidia/version"))
            found.Add(new GpuInfo(GpuVendor.Nvidia, "NVIDIA"));
        return found;
    }

    /// <summary>The chip that renders: NVIDIA first (it is the one that can run DLSS), then AMD, else the first found.</summary>
    public static GpuInfo? Main()
    {
        var gpus = List();
        return gpus.FirstOrDefault(g => g.Vendor == GpuVendor.Nvidia)
            ?? gpus.FirstOrDefault(g => g.Vendor == GpuVendor.Amd)
            ?? gpus.FirstOrDefault();
    }

    /// <summary>
    /// Each call runs the full detection again through List.
    /// </summary>
    public static bool HasNvidia() => List().Any(g => g.Vendor == GpuVendor.Nvidia);
}
