using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZensaRia.Services;

/// <summary>
/// Reads the update.json manifest and downloads the executable it names, verified against the
/// manifest's SHA-256.
/// </summary>
public sealed class ApplicationUpdateService
{
    private static readonly HttpClient HttpClient = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Downloads and reads the manifest. A manifest without a version, download URL or SHA-256
    /// is refused.
    /// </summary>
    public async Task<ApplicationUpdateManifest> CheckAsync(Uri manifestUri)
    {
        var manifest = await HttpClient.GetFromJsonAsync<ApplicationUpdateManifest>(manifestUri, JsonOptions)
            ?? throw new InvalidOperationException("The update manifest is empty.");

        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw new InvalidOperationException("The update manifest has no version.");
        }

        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            throw new InvalidOperationException("The update manifest has no download URL.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Sha256))
        {
            throw new InvalidOperationException("The update manifest has no SHA-256.");
        }

        return manifest;
    }

    /// <summary>
    /// Downloads the executable to <paramref name="destinationPath"/> and checks its SHA-256. A
    /// failed download or a hash that differs deletes the file and throws, so no unverified
    /// executable is left next to the application.
    /// </summary>
    public async Task DownloadAsync(ApplicationUpdateManifest manifest, string destinationPath, Action<string> status)
    {
        try
        {
            using (var response = await HttpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var file = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await response.Content.CopyToAsync(file);
            }

            status("Update downloaded.");

            byte[] hash;
            await using (var file = File.OpenRead(destinationPath))
            {
                hash = await SHA256.HashDataAsync(file);
            }

            if (!Convert.ToHexString(hash).Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded update does not match the SHA-256 of the manifest.");
            }

            status("Update verified.");
        }
        catch
        {
            File.Delete(destinationPath);
            throw;
        }
    }
}

/// <summary>Contents of update.json.</summary>
public sealed record ApplicationUpdateManifest(string Version, string DownloadUrl, string Sha256, string ReleaseNotes = "");
