using System.Diagnostics;
using System.IO;

namespace ZensaRia.Services;

/// <summary>
/// Exports the third-party drivers of the Windows driver store with PnPUtil.
/// </summary>
public sealed class DriverBackupService
{
    /// <summary>
    /// Creates the destination folder and runs <c>pnputil /export-driver *</c> into it, handing
    /// each output line to the log.
    /// </summary>
    public async Task<DriverBackupResult> ExportAsync(string destination, Action<string> log)
    {
        var destinationDirectory = Path.GetFullPath(destination);
        Directory.CreateDirectory(destinationDirectory);

        var psi = new ProcessStartInfo
        {
            FileName = "pnputil.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        psi.ArgumentList.Add("/export-driver");
        psi.ArgumentList.Add("*");
        psi.ArgumentList.Add(destinationDirectory);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Unable to start PnPUtil.");
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                log(line);
            }
        }

        await process.WaitForExitAsync();
        return new DriverBackupResult(destinationDirectory, process.ExitCode);
    }
}

/// <summary>Folder and exit code of a driver export.</summary>
public sealed record DriverBackupResult(string DestinationDirectory, int ExitCode)
{
    public bool Succeeded => ExitCode == 0;
}
