using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZensaRia.Services;

/// <summary>
/// Replaces the currently running executable after the application exits.
/// A hidden helper waits briefly, copies the current version as .backup, moves
/// the verified executable into place, starts the new version, and deletes itself.
/// </summary>
public sealed class SelfUpdateService
{
    /// <summary>
    /// This only writes and starts the helper script, then returns at once. The caller must exit
    /// promptly, because the helper waits only a short fixed time before overwriting the running
    /// executable.
    /// </summary>
    public void ScheduleReplacement(string currentExecutablePath, string downloadedExecutablePath)
    {
        // Both paths are made absolute because the helper runs with its own working directory,
        // where relative paths would resolve differently.
        var current = Path.GetFullPath(currentExecutablePath);
        var downloaded = Path.GetFullPath(downloadedExecutablePath);

        // Both files are checked up front so that no helper is scheduled for a replacement that
        // cannot happen. Otherwise the script would silently copy or move nothing and then restart
        // whatever is in place.
        if (!File.Exists(current) || !File.Exists(downloaded))
            throw new FileNotFoundException("The current or downloaded application file was not found.");

        // The comparison ignores case, so ".EXE" is accepted. A path such as "app.exe.tmp" is
        // rejected.
        if (!current.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !downloaded.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only application executables can be replaced.");
        }

        // The backup sits next to the current executable, for example
        // "C:\Tools\ZensaRia.exe.backup". Each update overwrites the previous backup because of
        // `copy /Y`.
        var backup = current + ".backup";
        // A fresh GUID in "N" format (32 hex digits, no dashes) gives each update its own script
        // name in the temp folder. Concurrent or leftover helpers therefore never collide.
        var helper = Path.Combine(Path.GetTempPath(), $"ZensaRia-Update-{Guid.NewGuid():N}.cmd");
        // Order matters. The ping sends 3 echoes about one second apart, which gives roughly a 2
        // second delay for this process to exit and release the file. The copy then takes the
        // backup before the move overwrites the original. The restart runs only if the target
        // exists, and "%~f0" expands to the script's own full path so that it deletes itself last.
        var script = $"@echo off\r\n" +
            $"chcp 65001 > nul\r\n" +
            $"ping 127.0.0.1 -n 3 > nul\r\n" +
            $"copy /Y \"{current}\" \"{backup}\" > nul\r\n" +
            $"move /Y \"{downloaded}\" \"{current}\" > nul\r\n" +
            $"if exist \"{current}\" start \"\" \"{current}\"\r\n" +
            "del \"%~f0\"\r\n";
        // The script must be completely written to disk before cmd.exe is started below, since cmd
        // reads the file as it executes. It is UTF-8 without a byte order mark, and its chcp line
        // switches cmd to UTF-8 before the first path is read, so non-ASCII paths stay intact.
        File.WriteAllText(helper, script, new UTF8Encoding(false));

        // The helper runs hidden with no window, and it is not awaited. It keeps running after
        // this process exits, which is what allows the executable to be replaced.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{helper}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }
}
