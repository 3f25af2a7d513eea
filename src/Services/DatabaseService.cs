using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using ZensaRia.Models;

namespace ZensaRia.Services;

/// <summary>
/// Stores settings and the activity log in one SQLite file under the user's local application
/// data folder.
/// </summary>
public sealed class DatabaseService
{
    private const string CreateTablesSql =
        "CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);" +
        "CREATE TABLE IF NOT EXISTS Logs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp TEXT NOT NULL, Level TEXT NOT NULL, Message TEXT NOT NULL, Source TEXT);";

    private readonly string _databasePath;

    /// <summary>
    /// Uses the given file, or ZensaRia\zensaria.db under LocalApplicationData when none is given.
    /// </summary>
    public DatabaseService(string? databasePath = null)
    {
        _databasePath = databasePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZensaRia",
            "zensaria.db");
    }

    /// <summary>Full path of the SQLite file.</summary>
    public string GetDatabasePath() => _databasePath;

    /// <summary>Returns the saved value of a setting, or null when it was never saved.</summary>
    public async Task<string?> GetSettingAsync(string key)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM Settings WHERE Key = $key";
        command.Parameters.AddWithValue("$key", key);
        return await command.ExecuteScalarAsync().ConfigureAwait(false) as string;
    }

    /// <summary>Saves a setting, replacing any earlier value.</summary>
    public async Task SaveSettingAsync(string key, string value)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO Settings (Key, Value) VALUES ($key, $value)";
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>Stores one log entry with the current local time.</summary>
    public async Task LogAsync(string level, string message, string source)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO Logs (Timestamp, Level, Message, Source) VALUES ($timestamp, $level, $message, $source)";
        command.Parameters.AddWithValue("$timestamp", DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$level", level);
        command.Parameters.AddWithValue("$message", message);
        command.Parameters.AddWithValue("$source", source);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>Returns at most <paramref name="count"/> stored entries, newest first.</summary>
    public async Task<IReadOnlyList<LogEntry>> GetRecentLogsAsync(int count)
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Id follows the order of insertion, unlike the text timestamps across a change of clock.
        command.CommandText = "SELECT Timestamp, Level, Message FROM Logs ORDER BY Id DESC LIMIT $count";
        command.Parameters.AddWithValue("$count", count);

        var logs = new List<LogEntry>();
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            logs.Add(new LogEntry
            {
                Timestamp = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Level = reader.GetString(1),
                Message = reader.GetString(2)
            });
        }

        return logs;
    }

    /// <summary>
    /// Opens the file, creating its folder and tables on first use. Every call awaits with
    /// ConfigureAwait(false) because MainWindow blocks on GetSettingAsync before it is shown.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString());
        await connection.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = CreateTablesSql;
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        return connection;
    }
}
