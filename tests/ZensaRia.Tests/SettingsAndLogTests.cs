/*
 * Runs DatabaseService on a SQLite file in a temporary folder. It checks that a saved setting
 * overwrites the previous value and persists across instances. It also checks that recent logs
 * come back newest first, up to the requested count.
 */
using ZensaRia.Services;

namespace ZensaRia.Tests;

public sealed class SettingsAndLogTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zensaria-db-").FullName;
    private readonly DatabaseService _database;

    /// <summary>
    /// The "sub" folder does not exist yet, so the service must create it before opening the
    /// database.
    /// </summary>
    public SettingsAndLogTests() => _database = new DatabaseService(Path.Combine(_folder, "sub", "test.db"));

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open; clearing the pools lets the folder be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task SettingIsSavedOverwrittenAndReadBack()
    {
        Assert.Null(await _database.GetSettingAsync("Theme"));

        await _database.SaveSettingAsync("Theme", "dark");
        await _database.SaveSettingAsync("Theme", "nord");
        await _database.SaveSettingAsync("Language", "en");

        Assert.Equal("nord", await _database.GetSettingAsync("Theme"));
        // A second instance on the same path reads what the first one wrote.
        Assert.Equal("en", await new DatabaseService(_database.GetDatabasePath()).GetSettingAsync("Language"));
    }

    [Fact]
    public async Task RecentLogsComeNewestFirstAndAreLimited()
    {
        for (var i = 1; i <= 4; i++)
        {
            await _database.LogAsync("Info", "entry " + i, "test");
        }

        var logs = await _database.GetRecentLogsAsync(3);

        Assert.Equal(new[] { "entry 4", "entry 3", "entry 2" }, logs.Select(log => log.Message));
        Assert.All(logs, log => Assert.Equal("Info", log.Level));
    }
}
