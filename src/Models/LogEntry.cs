namespace ZensaRia.Models;

/// <summary>
/// One line of the activity log, shown in the log panel and stored in the database.
/// </summary>
public sealed class LogEntry
{
    /// <summary>Local time at which the entry was written.</summary>
    public DateTime Timestamp { get; init; }

    /// <summary>Info, Success, Warning or Error; the log panel colours its lines by this value.</summary>
    public string Level { get; init; } = string.Empty;

    /// <summary>Text of the entry.</summary>
    public string Message { get; init; } = string.Empty;
}
