/*
 * Checks that SystemToolsService refuses unknown tool actions, returns five health checks and
 * builds its text summaries from them. It also checks that DriverBackupService creates its
 * destination before the export tool fails to start. The expectations assume a machine without
 * kernel32 or pnputil.
 */
using System.ComponentModel;
using ZensaRia.Services;

namespace ZensaRia.Tests;

public sealed class SystemToolsTests
{
    private readonly SystemToolsService _tools = new();

    [Fact]
    public void UnknownToolActionIsRefused()
    {
        // An action name the service does not know throws ArgumentException.
        Assert.Throws<ArgumentException>(() => _tools.Open("format-disk"));
    }

    [Fact]
    public void FiveHealthChecksComeBackAndAnUnreadableOneIsUnavailable()
    {
        var checks = _tools.GetHealthChecks();

        Assert.Equal(5, checks.Count);
        Assert.All(checks, check => Assert.False(string.IsNullOrWhiteSpace(check.StatusText)));
        // Memory is read through kernel32, which this Linux machine lacks.
        var memory = checks[1];
        Assert.Equal(HealthStatus.Unavailable, memory.Status);
        Assert.Equal(LocalizationService.Instance["HealthMemoryUnavailable"], memory.Details);
    }

    [Fact]
    public void SummariesCarryTheChecksAndTheComputerName()
    {
        var health = _tools.GetHealthSummary();

        // Each check appears in the health summary as "Name: StatusText".
        Assert.All(_tools.GetHealthChecks(), check => Assert.Contains(check.Name + ": " + check.StatusText, health));
        Assert.Contains(Environment.MachineName, _tools.GetSystemSummary());
    }

    [Fact]
    public async Task DriverBackupCreatesItsFolderAndFailsWithoutPnpUtil()
    {
        var destination = Path.Combine(Path.GetTempPath(), "zensaria-drivers-" + Guid.NewGuid().ToString("N"));

        // Process.Start throws Win32Exception when pnputil cannot be launched; the folder must
        // already exist by then.
        await Assert.ThrowsAsync<Win32Exception>(() => new DriverBackupService().ExportAsync(destination, _ => { }));

        Assert.True(Directory.Exists(destination));
        // A non-recursive delete suffices because the export never ran, leaving the folder empty.
        Directory.Delete(destination);
    }
}
