/*
 * Runs the update flow against a local HTTP listener. CheckAsync reads and validates a JSON
 * manifest, and DownloadAsync fetches the executable the manifest points to and checks its
 * SHA-256. The self-update and installation services refuse unsuitable files. The constructor
 * starts the listener and a background serving loop before any test runs. Each test writes the
 * manifest it needs into _files, and Dispose closes the listener, which ends the loop, then
 * deletes the temporary folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ZensaRia.Services;

namespace ZensaRia.Tests;

/// <summary>
/// Runs the update service against an HTTP listener on 127.0.0.1 that serves a manifest and an
/// executable.
/// </summary>
public sealed class ApplicationUpdateTests : IDisposable
{
    /// <summary>
    /// Bytes served for /app.exe; the passing test hashes these same bytes for its manifest, so the
    /// download and the expected digest agree.
    /// </summary>
    private static readonly byte[] Executable = Encoding.UTF8.GetBytes("MZ new version");
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Maps a request path to its response body; every path except /app.exe is answered from here,
    /// or with an empty JSON object when the path is absent.
    /// </summary>
    private readonly Dictionary<string, string> _files = new();
    private readonly string _baseUri;
    private readonly string _folder = Directory.CreateTempSubdirectory("zensaria-update-").FullName;
    private readonly ApplicationUpdateService _service = new();

    public ApplicationUpdateTests()
    {
        // Binding to port 0 lets the system pick a free port; the probe is stopped so HttpListener
        // can take that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_baseUri);
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_folder, true);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // Closing the listener in Dispose makes GetContextAsync throw; returning here ends
                // the serving loop.
                return;
            }

            var body = context.Request.Url!.AbsolutePath == "/app.exe"
                ? Executable
                : Encoding.UTF8.GetBytes(_files.GetValueOrDefault(context.Request.Url.AbsolutePath, "{}"));
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private async Task<ApplicationUpdateManifest> CheckAsync(string sha256)
    {
        // In a $$ raw string, single braces are literal JSON and {{...}} interpolates the listener
        // address and the given hash.
        _files["/update.json"] = $$"""{"version":"2.1.0","releaseNotes":"Fixes","downloadUrl":"{{_baseUri}}app.exe","sha256":"{{sha256}}"}""";
        return await _service.CheckAsync(new Uri(_baseUri + "update.json"));
    }

    [Fact]
    public async Task ManifestIsReadAndTheDownloadMatchesItsHash()
    {
        // The manifest carries the lowercase hex digest of exactly the bytes the listener serves,
        // so the download must pass the hash check.
        var manifest = await CheckAsync(Convert.ToHexString(SHA256.HashData(Executable)).ToLowerInvariant());
        Assert.Equal("2.1.0", manifest.Version);
        Assert.Equal("Fixes", manifest.ReleaseNotes);

        var path = Path.Combine(_folder, "ZensaRia-2.1.0.pending.exe");
        var status = new List<string>();
        await _service.DownloadAsync(manifest, path, status.Add);

        Assert.Equal(Executable, File.ReadAllBytes(path));
        // A successful download reports two progress messages.
        Assert.Equal(2, status.Count);
    }

    [Fact]
    public async Task WrongHashThrowsAndLeavesNoFile()
    {
        var manifest = await CheckAsync(new string('0', 64));
        var path = Path.Combine(_folder, "ZensaRia-2.1.0.pending.exe");

        await Assert.ThrowsAsync<InvalidDataException>(() => _service.DownloadAsync(manifest, path, _ => { }));

        // A download rejected for its hash must leave no file at the target path.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task ManifestWithoutDownloadUrlIsRefused()
    {
        // Manifest without downloadUrl; CheckAsync must refuse it and name the missing URL in its
        // message.
        _files["/update.json"] = """{"version":"2.1.0","sha256":"00"}""";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CheckAsync(new Uri(_baseUri + "update.json")));

        Assert.Contains("download URL", error.Message);
    }

    [Fact]
    public void SelfUpdateRefusesAFileThatIsNotAnExecutableOrIsMissing()
    {
        var current = Path.Combine(_folder, "ZensaRia.exe");
        var notExecutable = Path.Combine(_folder, "update.zip");
        File.WriteAllText(current, "old");
        File.WriteAllText(notExecutable, "new");
        var service = new SelfUpdateService();

        // First a .zip is refused as not an executable, then a replacement that does not exist
        // gives FileNotFoundException.
        Assert.Throws<InvalidOperationException>(() => service.ScheduleReplacement(current, notExecutable));
        Assert.Throws<FileNotFoundException>(() => service.ScheduleReplacement(current, Path.Combine(_folder, "missing.exe")));
    }

    [Fact]
    public void RunningProgramThatIsNoDownloadedUpdateInstallsNothing()
    {
        // The test host is not a downloaded update, so no install is scheduled and false comes
        // back.
        Assert.False(new ApplicationInstallationService().ScheduleInstallForCurrentExecutable());
    }
}
