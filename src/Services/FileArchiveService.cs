/*
 * Builds one backup archive in zip, plain tar or gzip-compressed tar format from a set of named
 * folders, and offers two fixed lists of candidate folders, each filtered down to those that
 * exist. CreateArchiveAsync validates its arguments and then runs CreateArchive on the thread
 * pool. CreateArchive checks the destination, creates the file exclusively, hands the open stream
 * to the zip or tar writer, and deletes the file if writing throws. Both writers walk each folder
 * through EnumerateFilesSafely and report progress through the optional onProgress callback. Files
 * that cannot be read are counted as skipped instead of stopping the run.
 */
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZensaRia.Models;

namespace ZensaRia.Services;

public sealed class FileArchiveService
{
    /// <summary>
    /// Downloads is built from the user profile because Environment.SpecialFolder has no entry for
    /// it, and only folders that exist at call time are returned.
    /// </summary>
    public IReadOnlyList<ArchiveSource> GetImportantFolders() =>
    new ArchiveSource[]
    {
        new("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
        new("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
        new("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
        new("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
        new("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
        new("Downloads", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
    }
    .Where(folder => Directory.Exists(folder.Path))
    .ToArray();

    /// <summary>
    /// Only these fixed default locations are checked, so saves stored anywhere else are not found.
    /// </summary>
    public IReadOnlyList<ArchiveSource> GetGameSaveFolders()
    {
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        return new ArchiveSource[]
        {
            new("Saved Games", Path.Combine(userProfile, "Saved Games")),
            new("My Games", Path.Combine(documents, "My Games")),
            new("Steam Userdata", Path.Combine(programFilesX86, "Steam", "userdata")),
            new(
                "Ubisoft Savegames",
                Path.Combine(programFilesX86, "Ubisoft", "Ubisoft Game Launcher", "savegames"))
        }
        .Where(folder => Directory.Exists(folder.Path))
        .ToArray();
    }

    /// <summary>
    /// Argument checks run before Task.Run, so bad arguments throw to the caller directly rather
    /// than from the returned task.
    /// </summary>
    public Task<FileArchiveResult> CreateArchiveAsync(
        IEnumerable<ArchiveSource> sources,
        string archivePath,
        Action<string> onProgress,
        ArchiveFormat format = ArchiveFormat.Zip,
        CompressionLevel compressionLevel = CompressionLevel.Optimal,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);

        // The sources are copied into an array here so the background work uses a fixed snapshot
        // with a known Count, even if the caller's sequence is lazy or changes later.
        return Task.Run(() => CreateArchive(
            sources.ToArray(),
            archivePath,
            onProgress,
            format,
            compressionLevel,
            cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Validation comes first, in this order: a non-empty source list, the extension, a destination
    /// outside every source, and a valid parent folder. Only after that is any file created.
    /// </summary>
    private static FileArchiveResult CreateArchive(
        IReadOnlyCollection<ArchiveSource> sources,
        string archivePath,
        Action<string> onProgress,
        ArchiveFormat format,
        CompressionLevel compressionLevel,
        CancellationToken cancellationToken)
    {
        if (sources.Count == 0)
        {
            throw new InvalidOperationException("No folders are available to archive.");
        }

        var fullArchivePath = Path.GetFullPath(archivePath);
        var requiredExtension = GetFileExtension(format);

        // For example, "backup.tar.gz" passes for TarGZip but fails for Tar, because it ends in
        // ".gz" and not ".tar".
        if (!fullArchivePath.EndsWith(requiredExtension, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                $"The archive file must use the {requiredExtension} extension.",
                nameof(archivePath));
        }

        // Missing folders are ignored here, and the writers report them later as skipped.
        foreach (var source in sources)
        {
            var sourcePath = Path.GetFullPath(source.Path);

            if (!Directory.Exists(sourcePath))
            {
                continue;
            }

            // The trailing separator stops a false match on sibling folders. For a source
            // "C:\Users\A\Documents", the prefix is "C:\Users\A\Documents\", so
            // "C:\Users\A\DocumentsBackup\b.zip" is allowed while "C:\Users\A\Documents\b.zip" is
            // refused.
            var sourcePrefix = sourcePath.TrimEnd(Path.DirectorySeparatorChar) +
                               Path.DirectorySeparatorChar;

            if (fullArchivePath.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Choose a destination outside the folder being archived.");
            }
        }

        var directoryName = Path.GetDirectoryName(fullArchivePath);

        // GetDirectoryName yields null or empty for a root path, which leaves no folder to create.
        if (string.IsNullOrEmpty(directoryName))
        {
            throw new InvalidOperationException("The archive destination is invalid.");
        }

        // Creates any missing parent folders, and does nothing if they already exist.
        Directory.CreateDirectory(directoryName);

        // CreateNew makes an existing file at the destination throw instead of being overwritten.
        // A cancelled or failed run removes its own partial file below, so it cannot pass for a
        // backup or block the same path on the next attempt.
        using var outputStream = new FileStream(
            fullArchivePath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);

        ArchiveWriteCounts counts;

        try
        {
            counts = format switch
            {
                ArchiveFormat.Zip => WriteZipArchive(
                    outputStream,
                    sources,
                    onProgress,
                    compressionLevel,
                    cancellationToken),

                ArchiveFormat.Tar => WriteTarArchive(
                    outputStream,
                    sources,
                    onProgress,
                    gzip: false,
                    cancellationToken),

                ArchiveFormat.TarGZip => WriteTarArchive(
                    outputStream,
                    sources,
                    onProgress,
                    gzip: true,
                    cancellationToken),

                _ => throw new ArgumentOutOfRangeException(nameof(format))
            };
        }
        catch
        {
            // The handle is closed before the delete because FileShare.None keeps this process
            // holding the file exclusively. The later using disposal is then a harmless second
            // dispose.
            outputStream.Dispose();
            File.Delete(fullArchivePath);
            throw;
        }

        // FilesArchived and SkippedFiles come from the writer, so a run where every file was
        // skipped still returns normally with a zero archived count.
        return new FileArchiveResult(
            fullArchivePath,
            counts.FilesArchived,
            counts.SkippedFiles);
    }

    /// <summary>
    /// The ZipArchive writes its central directory when it is disposed at the end of this method.
    /// leaveOpen keeps the file stream usable for CreateArchive, which owns and closes it.
    /// </summary>
    private static ArchiveWriteCounts WriteZipArchive(
        Stream output,
        IReadOnlyCollection<ArchiveSource> sources,
        Action<string> onProgress,
        CompressionLevel compressionLevel,
        CancellationToken cancellationToken)
    {
        var filesArchived = 0;
        var skippedFiles = 0;

        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);

        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // This repeats the existence check per folder, so a folder that is missing produces a
            // progress message instead of an error.
            if (!Directory.Exists(source.Path))
            {
                onProgress?.Invoke($"Skipped missing folder: {source.Name}");
                continue;
            }

            onProgress?.Invoke($"Archiving {source.Name}...");

            foreach (var filePath in EnumerateFilesSafely(source.Path, onProgress))
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var relativePath = Path.GetRelativePath(source.Path, filePath);
                    // For a source named "Documents" at "C:\Users\A\Documents", the file
                    // "C:\Users\A\Documents\Work\a.txt" becomes the entry "Documents/Work/a.txt".
                    // Archive entry names use '/' whatever the platform separator is.
                    var entryName = $"{source.Name}/{relativePath.Replace(Path.DirectorySeparatorChar, '/')}";

                    // A locked or unreadable file is counted and skipped. Any other exception type
                    // escapes, aborts the run and causes the partial archive to be deleted.
                    archive.CreateEntryFromFile(filePath, entryName, compressionLevel);
                    filesArchived++;
                }
                catch (UnauthorizedAccessException)
                {
                    skippedFiles++;
                    onProgress?.Invoke($"Access denied, skipped: {filePath}");
                }
                catch (IOException)
                {
                    skippedFiles++;
                    onProgress?.Invoke($"File unavailable, skipped: {filePath}");
                }
            }
        }

        return new ArchiveWriteCounts(filesArchived, skippedFiles);
    }
    /// <summary>
    /// When gzip is true, tar output goes through a GZipStream wrapped around the file stream.
    /// </summary>
    private static ArchiveWriteCounts WriteTarArchive(
        Stream output,
        IReadOnlyCollection<ArchiveSource> sources,
        Action<string> onProgress,
        bool gzip,
        CancellationToken cancellationToken)
    {
        var filesArchived = 0;
        var skippedFiles = 0;

        // A null value here is allowed by using. Because tarWriter is declared later, it is
        // disposed first, so the tar end blocks reach the gzip stream before the gzip stream
        // finishes.
        using var gzipStream = gzip
            ? new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true)
            : null;

        using var tarWriter = new TarWriter(
            gzipStream ?? output,
            leaveOpen: true);

        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!Directory.Exists(source.Path))
            {
                onProgress?.Invoke($"Skipped missing folder: {source.Name}");
                continue;
            }

            onProgress?.Invoke($"Archiving {source.Name}...");

            foreach (var filePath in EnumerateFilesSafely(source.Path, onProgress))
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var relativePath = Path.GetRelativePath(source.Path, filePath);
                    var entryName = $"{source.Name}/{relativePath.Replace(Path.DirectorySeparatorChar, '/')}";

                    // FileShare.Read lets other readers keep the file open. A file already open
                    // for writing elsewhere fails to open, and the IOException handler below then
                    // skips it.
                    using var fileStream = new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read);

                    // Only the name, type and content are set here. The file stream is disposed
                    // after each entry by its using declaration.
                    var entry = new PaxTarEntry(TarEntryType.RegularFile, entryName)
                    {
                        DataStream = fileStream
                    };

                    tarWriter.WriteEntry(entry);
                    filesArchived++;
                }
                catch (UnauthorizedAccessException)
                {
                    skippedFiles++;
                    onProgress?.Invoke($"Access denied, skipped: {filePath}");
                }
                catch (IOException)
                {
                    skippedFiles++;
                    onProgress?.Invoke($"File unavailable, skipped: {filePath}");
                }
            }
        }

        return new ArchiveWriteCounts(filesArchived, skippedFiles);
    }

    /// <summary>
    /// Keeps the extension rule in one place for CreateArchive's destination check.
    /// </summary>
    private static string GetFileExtension(ArchiveFormat format) =>
        format switch
        {
            ArchiveFormat.Zip => ".zip",
            ArchiveFormat.Tar => ".tar",
            ArchiveFormat.TarGZip => ".tar.gz",
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };

    /// <summary>
    /// Walks depth-first and lazily: the files of a folder come first, then each subfolder in turn.
    /// Unreadable folders end only their own branch and never throw to the writer.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafely(string directory, Action<string> onProgress)
    {
        IEnumerable<string> files;

        try
        {
            files = Directory.EnumerateFiles(directory);
        }
        catch (UnauthorizedAccessException)
        {
            // Reports the folder that could not be listed and yields nothing for it or anything
            // beneath it.
            onProgress?.Invoke($"Access denied, skipped folder: {directory}");
            yield break;
        }
        catch (IOException)
        {
            onProgress?.Invoke($"Folder unavailable, skipped: {directory}");
            yield break;
        }

        foreach (var file in files)
        {
            yield return file;
        }

        IEnumerable<string> subdirectories;

        try
        {
            subdirectories = Directory.EnumerateDirectories(directory);
        }
        catch (UnauthorizedAccessException)
        {
            // If subfolders cannot be listed, the files already yielded stay archived, and no
            // message is sent for this case.
            yield break;
        }
        catch (IOException)
        {
            yield break;
        }

        foreach (var subdirectory in subdirectories)
        {
            foreach (var file in EnumerateFilesSafely(subdirectory, onProgress))
            {
                yield return file;
            }
        }
    }
}
    
/// <summary>
/// Name becomes the top-level folder of every entry taken from Path.
/// </summary>
public sealed record ArchiveSource(string Name, string Path);

/// <summary>
/// ArchivePath holds the full path after resolution, which may differ from the path the caller
/// passed.
/// </summary>
public sealed record FileArchiveResult(
    string ArchivePath,
    int FilesArchived,
    int SkippedFiles);

/// <summary>
/// Counts returned by each writer to CreateArchive, which copies them into the public result.
/// </summary>
internal sealed record ArchiveWriteCounts(
    int FilesArchived,
    int SkippedFiles);
