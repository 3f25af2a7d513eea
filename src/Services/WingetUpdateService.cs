using System.Diagnostics;
using System.Text;
using ZensaRia.Models;

namespace ZensaRia.Services;

/// <summary>
/// Lists and installs application updates through winget, and reads the installed packages.
/// Every output line of winget is handed to the caller's log callback as it arrives.
/// </summary>
public sealed class WingetUpdateService
{
    /// <summary>Runs <c>winget upgrade</c> and returns the updates of its table.</summary>
    public async Task<IReadOnlyList<WingetPackageUpdate>> GetAvailablePackageUpdatesAsync(Action<string> log)
    {
        var result = await RunWingetAsync(log, "upgrade", "--accept-source-agreements");
        return ParsePackageTable(result.Output);
    }

    /// <summary>
    /// Updates each package in order. When any update fails, the rest still run and an exception
    /// naming the failed packages is thrown at the end.
    /// </summary>
    public async Task UpdateSelectedAsync(IEnumerable<WingetPackageUpdate> updates, Action<string> log)
    {
        var failed = new List<string>();
        foreach (var update in updates)
        {
            var result = await RunWingetAsync(
                log,
                "upgrade", "--id", update.Id, "--exact", "--silent",
                "--accept-package-agreements", "--accept-source-agreements");
            log($"{update.Id}: winget exit code {result.ExitCode}.");
            if (!result.Succeeded)
            {
                failed.Add(update.Id);
            }
        }

        if (failed.Count > 0)
        {
            throw new InvalidOperationException("Winget could not update: " + string.Join(", ", failed));
        }
    }

    /// <summary>Installs every available update silently.</summary>
    public Task<WingetCommandResult> UpdateAllAsync(Action<string> log) =>
        RunWingetAsync(log, "upgrade", "--all", "--silent", "--accept-package-agreements", "--accept-source-agreements");

    /// <summary>Lists the available updates in the log only.</summary>
    public Task<WingetCommandResult> GetAvailableUpdatesAsync(Action<string> log) =>
        RunWingetAsync(log, "upgrade", "--accept-source-agreements");

    /// <summary>
    /// Ids of the packages that <c>winget list</c> shows, or none when winget fails. Throws when
    /// winget cannot be started.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetInstalledPackageIdsAsync(Action<string> log)
    {
        var result = await RunWingetAsync(log, "list", "--accept-source-agreements");
        return result.Succeeded
            ? ParsePackageTable(result.Output).Select(package => package.Id).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
    }

    /// <summary>
    /// Reads the package table that <c>winget upgrade</c> and <c>winget list</c> print. The header
    /// is the line above the dashed line, and each column starts where a header word starts. Text
    /// before a carriage return is progress output that the terminal would overwrite, so only the
    /// text after the last one counts. The table ends at a blank line, and a line whose Id or
    /// Version cell is empty or holds a space, such as "2 upgrades available.", is no package.
    /// </summary>
    public static IReadOnlyList<WingetPackageUpdate> ParsePackageTable(string output)
    {
        var lines = output.Split('\n').Select(line => line[(line.LastIndexOf('\r') + 1)..]).ToArray();
        var dashes = Array.FindIndex(lines, 1, line => line.Contains("---") && line.Trim().Trim('-').Length == 0);
        var packages = new List<WingetPackageUpdate>();
        if (dashes < 1)
        {
            return packages;
        }

        var header = lines[dashes - 1];
        var starts = Enumerable.Range(0, header.Length)
            .Where(i => header[i] != ' ' && (i == 0 || header[i - 1] == ' '))
            .ToArray();
        var words = starts.Select(start => header[start..].Split(' ')[0]).ToArray();

        // Columns are found by their English names, else by their place, as winget translates
        // its headers.
        int Column(string name, int position) =>
            Array.FindIndex(words, word => word.Equals(name, StringComparison.OrdinalIgnoreCase)) is var index and >= 0
                ? index
                : position < starts.Length ? position : -1;

        var columns = new[] { Column("Name", 0), Column("Id", 1), Column("Version", 2), Column("Available", 3) };

        string Cell(string line, int column)
        {
            if (column < 0 || starts[column] >= line.Length)
            {
                return string.Empty;
            }

            var end = column + 1 < starts.Length ? Math.Min(starts[column + 1], line.Length) : line.Length;
            return line[starts[column]..end].Trim();
        }

        foreach (var line in lines.Skip(dashes + 1))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                break;
            }

            var id = Cell(line, columns[1]);
            var version = Cell(line, columns[2]);
            if (id.Length == 0 || version.Length == 0 || id.Contains(' ') || version.Contains(' '))
            {
                continue;
            }

            packages.Add(new WingetPackageUpdate
            {
                Name = Cell(line, columns[0]),
                Id = id,
                InstalledVersion = version,
                AvailableVersion = Cell(line, columns[3])
            });
        }

        return packages;
    }

    /// <summary>
    /// Runs winget.exe with each argument as its own ArgumentList entry and collects its UTF-8
    /// output. Lines that hold only spinner characters are not logged.
    /// </summary>
    private static async Task<WingetCommandResult> RunWingetAsync(Action<string> log, params string[] arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "winget.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Unable to start Winget.");
        var output = new StringBuilder();
        // ReadLineAsync also ends a line at a lone carriage return, so each spinner frame
        // arrives as its own line.
        while (await process.StandardOutput.ReadLineAsync() is { } line)
        {
            output.Append(line).Append('\n');
            if (line.Trim().Trim('-', '\\', '|', '/').Length > 0)
            {
                log(line);
            }
        }

        await process.WaitForExitAsync();
        return new WingetCommandResult(process.ExitCode, output.ToString());
    }
}

/// <summary>Exit code and output of one winget run.</summary>
public sealed record WingetCommandResult(int ExitCode, string Output)
{
    public bool Succeeded => ExitCode == 0;
}
