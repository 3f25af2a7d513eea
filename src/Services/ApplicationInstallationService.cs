using System.IO;
using System.Text.RegularExpressions;

namespace ZensaRia.Services;

/// <summary>
/// Installs a downloaded update when it is the executable that runs: it takes the place of
/// ZensaRia.exe in the same folder.
/// </summary>
public sealed class ApplicationInstallationService
{
    /// <summary>The name that CheckApplicationUpdateAsync gives a download.</summary>
    private static readonly Regex PendingUpdateName = new(
        @"^ZensaRia-[^\\/]+-[0-9a-f]{32}\.pending\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly SelfUpdateService _selfUpdateService = new();

    /// <summary>
    /// When the running executable is a downloaded update and ZensaRia.exe stands beside it,
    /// schedules the replacement of ZensaRia.exe and returns true, after which the caller must
    /// exit. Otherwise returns false. Never throws.
    /// </summary>
    public bool ScheduleInstallForCurrentExecutable()
    {
        try
        {
            var current = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(current) || !PendingUpdateName.IsMatch(Path.GetFileName(current)))
            {
                return false;
            }

            var installed = Path.Combine(Path.GetDirectoryName(current)!, "ZensaRia.exe");
            if (!File.Exists(installed))
            {
                return false;
            }

            _selfUpdateService.ScheduleReplacement(installed, current);
            return true;
        }
        catch (Exception)
        {
            // Window_Loaded does not catch: a failed install leaves the update running as it is.
            return false;
        }
    }
}
