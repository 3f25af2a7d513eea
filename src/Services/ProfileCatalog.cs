using ZensaRia.Models;

namespace ZensaRia.Services;

/// <summary>
/// Provides predefined application installation presets.
/// 
/// A profile lets users install a recommended group of applications rather
/// than manually selecting multiple packages.
/// </summary>
public static class ProfileCatalog
{
    /// <summary>
    /// Immutable mapping between profile identifiers and installation profiles.
    /// </summary>
    public static IReadOnlyDictionary<string, InstallationProfile> All { get; } =
        new Dictionary<string, InstallationProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["essentials"] = new()
            {
                Id = "essentials",
                Name = "Essentials",
                Description = "Browser, archive tool, media player and text editor.",
                PackageIds = new[] { "Google.Chrome", "7zip.7zip", "VideoLAN.VLC", "Notepad++.Notepad++" }
            },
            ["developer"] = new()
            {
                Id = "developer",
                Name = "Developer",
                Description = "Core tools for a development workstation.",
                PackageIds = new[] { "Google.Chrome", "7zip.7zip", "Microsoft.VisualStudioCode", "Git.Git" }
            },
            ["gaming"] = new()
            {
                Id = "gaming",
                Name = "Gaming",
                Description = "Essential services for a gaming PC.",
                PackageIds = new[] { "Google.Chrome", "Discord.Discord", "Valve.Steam", "VideoLAN.VLC" }
            },
            ["technician"] = new()
            {
                Id = "technician",
                Name = "Technician",
                Description = "Utilities for diagnostics and remote assistance.",
                PackageIds = new[] { "7zip.7zip", "CPUID.CPU-Z", "voidtools.Everything", "TeamViewer.TeamViewer" }
            }
        };
}
