/*
 * Downloads the Clang add-on for the store's platform into a throwaway temp folder, then hands the
 * zip to the store, which unpacks it and writes its marker. The API root comes from options, and
 * an empty root fails before any network call. The temp folder is deleted whether the install
 * succeeds or throws, and any error during that cleanup is ignored.
 */
using System.Runtime.InteropServices;
using MdExplorer.Features.Services.CodeGraph.Grammars;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>Performs the one-time download of the Clang add-on. Everything on disk lives in <see cref="ClangToolchainStore"/>.</summary>
public sealed class ClangToolchainDownloader : IClangToolchainDownloader
{
    private readonly IHttpClientFactory _http;
    private readonly ClangToolchainStore _store;
    private readonly CodeGraphOptions _options;
    private readonly ILogger<ClangToolchainDownloader> _logger;

    public ClangToolchainDownloader(IHttpClientFactory http, ClangToolchainStore store, CodeGraphOptions options, ILogger<ClangToolchainDownloader> logger)
    {
        _http = http;
        _store = store;
        _options = options;
        _logger = logger;
    }

    public async Task<InstalledClang> DownloadAsync(CancellationToken ct = default)
    {
        var id = ClangToolchain.AddonId(_store.Rid);
        // A null URL, or one made only of slashes, trims to an empty root, so the check below
        // throws.
        var apiRoot = (_options.GrammarApiUrl ?? string.Empty).TrimEnd('/');
        if (apiRoot.Length == 0) throw new InvalidOperationException(UiText.Say(
            "MdExplorer:GrammarApiUrl non è configurato: impossibile determinare da dove scaricare il compilatore C/C++.",
            "MdExplorer:GrammarApiUrl is not configured: cannot determine where to download the C/C++ compiler from."));

        var client = _http.CreateClient("MdExplorerGrammars");
        client.Timeout = TimeSpan.FromMinutes(30);

        // A fresh GUID-named folder for each call keeps concurrent or leftover downloads from
        // sharing files.
        var tmp = Path.Combine(Path.GetTempPath(), "mde-clang", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            var (manifest, zip) = await AddonArchive.FetchAsync(client, apiRoot, id,
                "Compilatore C/C++ per " + _store.Rid, "C/C++ compiler for " + _store.Rid, tmp, ct);

            // InstallFromZip rejects any manifest version other than the pinned one before
            // touching the existing install, so a mismatch throws here and nothing changes on
            // disk.
            var installed = _store.InstallFromZip(zip, manifest.Version, manifest.Checksum);
            _logger?.LogInformation("[CodeGraph] compilatore C/C++ (Clang {Version}) installato in {Path}",
                manifest.Version, installed.Home);
            return installed;
        }
        finally
        {
            try { Directory.Delete(tmp, true); } catch { }
        }
    }
}
