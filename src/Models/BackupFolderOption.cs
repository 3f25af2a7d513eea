using ZensaRia.Services;

namespace ZensaRia.Models;

/// <summary>
/// A folder listed in the archive options window, with whether it is ticked for the archive.
/// </summary>
public sealed class BackupFolderOption
{
    public BackupFolderOption(ArchiveSource source, bool isSelected, bool isGameSave)
    {
        Source = source;
        IsSelected = isSelected;
        IsGameSave = isGameSave;
    }

    /// <summary>The folder and the name it takes inside the archive.</summary>
    public ArchiveSource Source { get; }

    /// <summary>Full path of the folder, shown beside its check box.</summary>
    public string Path => Source.Path;

    /// <summary>Whether the folder goes into the archive; the check box binds it both ways.</summary>
    public bool IsSelected { get; set; }

    /// <summary>Whether the folder was suggested as a game save location.</summary>
    public bool IsGameSave { get; }
}
