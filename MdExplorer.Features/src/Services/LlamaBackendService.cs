/*
 * Finds and installs the llama.cpp server for this machine under a folder holding one folder per
 * release. Lookups scan that folder on each call and take the most recently written release folder
 * that contains the server executable, ignoring dot-prefixed folders. EnsureServerAsync returns
 * true when one is found; otherwise it reads the release description from the configured URL,
 * picks the archive matching this platform's suffix and downloads it. The archive is unpacked into
 * a temporary dot-folder, the server is marked executable on Unix, and the folder is moved into
 * place under the release tag. Failures of the listed kinds are reported through the progress as
 * an Error status and give false.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace MdExplorer.Features.Services;

/// The llama.cpp engine (llama-server): where it is installed, which version, its download.
public interface ILlamaBackendService
{
    /// The llama-server executable, or null when the engine is not installed.
    string? GetServerPath();

    /// The release the installed engine comes from, or null.
    string? GetVersion();

    /// Installs the engine when it is missing. False when it could not: the reason went to the
    /// progress as a status starting with "Error".
    Task<bool> EnsureServerAsync(IProgress<DownloadProgress>? progress, CancellationToken ct);
}

public class LlamaBackendService(IOptionsMonitor<LocalModelOptions> options, IHttpClientFactory http) : ILlamaBackendService
{
    /// One folder per installed release, named after its tag.
    public static string BackendsFolder => Path.Combine(ModelDownloadService.ModelsFolder, "llama-backends");

    private static string ServerFileName => OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server";

    /// The end of the name of the release's archive for this machine, or null where the engine has no build.
    public static string? PlatformAsset => (OperatingSystem.IsLinux(), OperatingSystem.IsWindows(), OperatingSystem.IsMacOS(), RuntimeInformation.OSArchitecture) switch
    {
        (true, _, _, Architecture.X64) => "bin-ubuntu-x64",
        (true, _, _, Architecture.Arm64) => "bin-ubuntu-arm64",
        (_, true, _, Architecture.X64) => "bin-win-cpu-x64",
        (_, true, _, Architecture.Arm64) => "bin-win-cpu-arm64",
        (_, _, true, Architecture.Arm64) => "bin-macos-arm64",
        (_, _, true, Architecture.X64) => "bin-macos-x64",
        _ => null
    };

    public string? GetServerPath() => Installed()?.Server;

    public string? GetVersion() => Installed()?.Version;

    /// The newest release folder that holds the server.
    private static (string Version, string Server)? Installed()
    {
        // No backends folder means nothing is installed.
        if (!Directory.Exists(BackendsFolder)) return null;
        // Dot-prefixed folders are unpack areas and are skipped; the newest by last write time
        // wins, not the highest tag, so a folder written later is preferred even if its release is
        // older.
        return Directory.EnumerateDirectories(BackendsFolder)
            .Where(folder => !Path.GetFileName(folder).StartsWith('.'))
            .OrderByDescending(Directory.GetLastWriteTimeUtc)
            .Select(folder => (Version: Path.GetFileName(folder),
                Server: Directory.EnumerateFiles(folder, ServerFileName, SearchOption.AllDirectories).FirstOrDefault()))
            .Where(found => found.Server != null)
            .Select(found => ((string, string)?)found)
            .FirstOrDefault();
    }

    public async Task<bool> EnsureServerAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        // An installed engine ends the call at once, with no check against the latest release.
        if (GetServerPath() != null) return true;
        try
        {
            using var client = http.CreateClient();
            // No client timeout, as the archive download can be long; only ct ends it early.
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MdExplorer");
            // The release JSON is read for "tag_name" and an "assets" array whose entries carry
            // "name", "size" and "browser_download_url".
            using var release = JsonDocument.Parse(await client.GetStringAsync(options.CurrentValue.EngineReleaseUrl, ct));
            var tag = release.RootElement.GetProperty("tag_name").GetString()!;
            // An unsupported platform throws here and is reported through the catch below.
            var suffix = PlatformAsset ?? throw new PlatformNotSupportedException(RuntimeInformation.RuntimeIdentifier);
            // First asset whose name contains the suffix and ends in .zip or .tar.gz; e.g. with
            // suffix "bin-ubuntu-x64" a name ending "-bin-ubuntu-x64.zip" matches.
            var asset = release.RootElement.GetProperty("assets").EnumerateArray().FirstOrDefault(a =>
                a.GetProperty("name").GetString() is { } name && name.Contains(suffix) && (name.EndsWith(".zip") || name.EndsWith(".tar.gz")));
            // With no match FirstOrDefault yields the default element, whose kind is Undefined.
            if (asset.ValueKind == JsonValueKind.Undefined)
                throw new InvalidDataException(UiText.Say($"la release {tag} non ha il motore per {suffix}", $"release {tag} has no engine for {suffix}"));

            var name = asset.GetProperty("name").GetString()!;
            // A missing size gives 0, so progress then reports a total of 0.
            var size = asset.TryGetProperty("size", out var declared) ? declared.GetInt64() : 0;
            // The archive lands in the backends folder itself; lookups enumerate folders only, so
            // the file is never taken for a release.
            var archive = Path.Combine(BackendsFolder, name);
            await ModelDownloadService.DownloadFileAsync(client, asset.GetProperty("browser_download_url").GetString()!, archive,
                bytes => progress?.Report(new DownloadProgress { BytesDownloaded = bytes, TotalBytes = size, Status = $"Downloading llama.cpp {tag}" }), ct);

            // Unpacked aside and moved into place whole, so a half-unpacked engine is never taken for one.
            var unpacking = Path.Combine(BackendsFolder, ".unpacking-" + Guid.NewGuid().ToString("N"));
            if (name.EndsWith(".zip")) ZipFile.ExtractToDirectory(archive, unpacking);
            else
            {
                Directory.CreateDirectory(unpacking);
                await using var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gzip, unpacking, overwriteFiles: true, ct);
            }
            File.Delete(archive);
            var server = Directory.EnumerateFiles(unpacking, ServerFileName, SearchOption.AllDirectories).FirstOrDefault()
                         ?? throw new InvalidDataException(UiText.Say($"nell'archivio {name} non c'è {ServerFileName}", $"the archive {name} holds no {ServerFileName}"));
            // Execute rights for user, group and others are added on Unix so the server can be
            // started whatever the archive recorded.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(server, File.GetUnixFileMode(server) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            var folder = Path.Combine(BackendsFolder, tag);
            // A folder of the same tag is replaced whole, then the unpacked folder is renamed into
            // its place.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Move(unpacking, folder);
            // The last report, with downloaded equal to total, carries the tag as its status.
            progress?.Report(new DownloadProgress { BytesDownloaded = size, TotalBytes = size, Status = $"llama.cpp {tag}" });
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException
                                       or KeyNotFoundException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Only these exception kinds become a false result; others, cancellation included,
            // propagate to the caller.
            progress?.Report(new DownloadProgress { Status = "Error: " + ex.Message });
            return false;
        }
    }
}
