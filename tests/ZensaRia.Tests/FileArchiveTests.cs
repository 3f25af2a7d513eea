/*
 * Builds a temporary tree of two source folders holding three files. It checks that
 * FileArchiveService writes the tree as zip, tar and gzip-compressed tar, with each entry under
 * its source's display name. Further tests cover the checks made before writing: the extension, a
 * destination inside a source, and an existing file. Others cover cancellation without a partial
 * file and a missing source being reported and skipped. xUnit creates a new instance per test, so
 * each test gets a fresh tree, and Dispose deletes it.
 */
using System.Formats.Tar;
using System.IO.Compression;
using ZensaRia.Models;
using ZensaRia.Services;

namespace ZensaRia.Tests;

public sealed class FileArchiveTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zensaria-archive-").FullName;
    private readonly FileArchiveService _service = new();
    private readonly ArchiveSource[] _sources;

    public FileArchiveTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "docs", "sub"));
        File.WriteAllText(Path.Combine(_root, "docs", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_root, "docs", "sub", "b.txt"), "beta");
        Directory.CreateDirectory(Path.Combine(_root, "saves"));
        File.WriteAllText(Path.Combine(_root, "saves", "game.sav"), "save");
        _sources = new[]
        {
            new ArchiveSource("Documents", Path.Combine(_root, "docs")),
            new ArchiveSource("Saves", Path.Combine(_root, "saves"))
        };
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Entry names join the display name and the path relative to the source with forward slashes,
    /// including for the nested file.
    /// </summary>
    private static readonly Dictionary<string, string> Expected = new()
    {
        ["Documents/a.txt"] = "alpha",
        ["Documents/sub/b.txt"] = "beta",
        ["Saves/game.sav"] = "save"
    };

    [Fact]
    public async Task ZipHoldsEachFileUnderItsSourceName()
    {
        var path = Path.Combine(_root, "out", "backup.zip");

        var result = await _service.CreateArchiveAsync(_sources, path, _ => { });

        Assert.Equal(3, result.FilesArchived);
        using var zip = ZipFile.OpenRead(path);
        // Maps each entry name to its text, so the comparison ignores entry order.
        var entries = zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
        Assert.Equal(Expected, entries);
    }

    /// <summary>
    /// The upper-case "backup.TAR.GZ" is expected to pass the extension check for TarGZip.
    /// </summary>
    [Theory]
    [InlineData(ArchiveFormat.Tar, "backup.tar")]
    [InlineData(ArchiveFormat.TarGZip, "backup.TAR.GZ")]
    public async Task TarArchivesReadBackWithTheSameEntries(ArchiveFormat format, string name)
    {
        var path = Path.Combine(_root, name);

        await _service.CreateArchiveAsync(_sources, path, _ => { }, format);

        // For TarGZip the file stream is wrapped, so TarReader reads the decompressed tar.
        Stream stream = File.OpenRead(path);
        if (format == ArchiveFormat.TarGZip)
        {
            stream = new GZipStream(stream, CompressionMode.Decompress);
        }

        using var reader = new TarReader(stream);
        var entries = new Dictionary<string, string>();
        while (reader.GetNextEntry() is { } entry)
        {
            entries[entry.Name] = new StreamReader(entry.DataStream!).ReadToEnd();
        }

        // Disposing the outer stream also closes the file, since GZipStream does not leave its
        // base stream open by default; the open file would otherwise stand in the way of deleting
        // the folder.
        stream.Dispose();
        Assert.Equal(Expected, entries);
    }

    [Fact]
    public async Task WrongExtensionDestinationInsideASourceAndExistingFileAreRefused()
    {
        // A .gz name for TarGZip is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            _service.CreateArchiveAsync(_sources, Path.Combine(_root, "backup.gz"), _ => { }, ArchiveFormat.TarGZip));
        // A destination under the Documents source folder is refused with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.CreateArchiveAsync(_sources, Path.Combine(_root, "docs", "sub", "backup.zip"), _ => { }));

        var existing = Path.Combine(_root, "existing.zip");
        File.WriteAllText(existing, "keep");
        // An existing file is not overwritten: IOException is thrown and its content stays intact.
        await Assert.ThrowsAsync<IOException>(() => _service.CreateArchiveAsync(_sources, existing, _ => { }));
        Assert.Equal("keep", File.ReadAllText(existing));
    }

    [Fact]
    public async Task CancelledRunLeavesNoPartialArchiveAndTheSamePathWorksAgain()
    {
        var path = Path.Combine(_root, "cancelled.zip");
        using var cancellation = new CancellationTokenSource();

        // The progress callback cancels at its first report, so the run stops partway through the
        // archive.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.CreateArchiveAsync(_sources, path, _ => cancellation.Cancel(), cancellationToken: cancellation.Token));

        // No partial archive remains, so the same path succeeds on a second run with all three
        // files.
        Assert.False(File.Exists(path));
        Assert.Equal(3, (await _service.CreateArchiveAsync(_sources, path, _ => { })).FilesArchived);
    }

    [Fact]
    public async Task MissingSourceIsReportedAndTheOthersAreArchived()
    {
        var progress = new List<string>();
        var sources = new[] { new ArchiveSource("Gone", Path.Combine(_root, "missing")), _sources[1] };

        var result = await _service.CreateArchiveAsync(sources, Path.Combine(_root, "partial.zip"), progress.Add);

        // The missing folder yields this progress message instead of failing the run; only the
        // single save file is archived.
        Assert.Contains("Skipped missing folder: Gone", progress);
        Assert.Equal(1, result.FilesArchived);
    }
}
