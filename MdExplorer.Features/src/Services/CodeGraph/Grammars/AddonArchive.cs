/*
 * Downloads an addon's JSON manifest from baseUrl/addonId/manifest, requires it to carry both a
 * download URL and a checksum, then streams the referenced zip into the caller's folder as
 * addonId.zip. The zip is accepted only if its SHA-256 hex digest matches the manifest checksum.
 * Every failure throws InvalidOperationException with a two-language message built through
 * UiText.Say from the whatIt/whatEn labels. On success the zip stays in tmpFolder, and the caller
 * extracts it and removes it.
 */
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph.Grammars;

public static class AddonArchive
{
public static async Task<(AddonManifest Manifest, string ZipPath)> FetchAsync(
        System.Net.Http.HttpClient client,
        string baseUrl,
        string addonId,
        string whatIt,
        string whatEn,
        string tmpFolder,
        CancellationToken ct)
    {
        var manifestUrl = baseUrl + "/" + addonId + "/manifest";
        AddonManifest? manifest;
        using (var res = await client.GetAsync(manifestUrl, ct))
        {
            if (!res.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(UiText.Say(
                        $"{whatIt}: manifest non disponibile ({(int)res.StatusCode} {res.ReasonPhrase}) da {manifestUrl}",
                        $"{whatEn}: manifest not available ({(int)res.StatusCode} {res.ReasonPhrase}) from {manifestUrl}"));
            }
            var body = await res.Content.ReadAsStringAsync(ct);
            // Matching is case-insensitive so keys like downloadUrl fill DownloadUrl; a body of
            // JSON null deserializes to null and is turned into an exception.
            manifest = System.Text.Json.JsonSerializer.Deserialize<AddonManifest>(body, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("Manifest vuoto da " + manifestUrl);
        }
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            throw new InvalidOperationException(UiText.Say(
                "Il manifest di '" + addonId + "' non ha downloadUrl.",
                "The manifest of '" + addonId + "' has no downloadUrl."));
        }
        if (string.IsNullOrWhiteSpace(manifest.Checksum))
        {
            throw new InvalidOperationException(UiText.Say(
                "Il manifest di '" + addonId + "' non ha checksum: senza non si installa.",
                "The manifest of '" + addonId + "' has no checksum: without it nothing is installed."));
        }

        // A relative download URL is joined to baseUrl: "/files/x.zip" with base ".../addons"
        // becomes ".../addons/files/x.zip"; an absolute URL is used unchanged.
        var downloadUrl = Uri.IsWellFormedUriString(manifest.DownloadUrl, UriKind.Absolute)
            ? manifest.DownloadUrl : baseUrl + "/" + manifest.DownloadUrl.TrimStart('/');
        var zipPath = System.IO.Path.Combine(tmpFolder, addonId + ".zip");
        // ResponseHeadersRead lets the body be copied straight into the file instead of buffered
        // in memory first.
        using (var res = await client.GetAsync(downloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!res.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(UiText.Say(
                    $"Download di '{addonId}' fallito ({(int)res.StatusCode}) da {downloadUrl}",
                    $"Download of '{addonId}' failed ({(int)res.StatusCode}) from {downloadUrl}"));
            }
            // The stream is disposed when this block ends, so the file is complete and closed
            // before Sha256File reopens it.
            await using var fs = System.IO.File.Create(zipPath);
            await res.Content.CopyToAsync(fs, ct);
        }

        var actual = Sha256File(zipPath);
        // Sha256File returns lowercase hex, so the comparison ignores case to accept an uppercase
        // checksum in the manifest.
        if (!actual.Equals(manifest.Checksum, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(UiText.Say(
                $"Checksum di '{addonId}' non corrisponde: atteso {manifest.Checksum}, trovato {actual}. Non installo.",
                $"Checksum of '{addonId}' does not match: expected {manifest.Checksum}, found {actual}. Not installing."));
        }
        return (manifest, zipPath);
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns 64 lowercase hex characters.
    /// </summary>
    public static string Sha256File(string path)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var fs = System.IO.File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
}
