/*
 * Installs one grammar for the store's platform. It resolves the grammar in GrammarCatalog and
 * builds the addon id from the RID. AddonArchive fetches and verifies the zip into a fresh temp
 * folder. Only the native library named for that RID is extracted and passed to
 * GrammarStore.Install with the manifest's version and checksum. For example, "csharp" on
 * "win-x64" gives addon "grammar-csharp-win-x64" and file "tree-sitter-csharp.dll". The temp
 * folder is deleted in finally on success or failure.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph.Grammars;

/// <inheritdoc cref="IGrammarDownloader"/>
public sealed class GrammarDownloader : IGrammarDownloader
{
    private readonly System.Net.Http.IHttpClientFactory _http;
    private readonly GrammarStore _store;
    private readonly CodeGraphOptions _options;
    private readonly ILogger<GrammarDownloader> _logger;

    public GrammarDownloader(
        System.Net.Http.IHttpClientFactory http,
        GrammarStore store,
        CodeGraphOptions options,
        ILogger<GrammarDownloader> logger)
    {
        _http = http;
        _store = store;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<InstalledGrammar> DownloadAsync(string grammarId, CancellationToken ct = default)
    {
        var grammar = GrammarCatalog.Require(grammarId);
        var addonId = grammar.AddonId(_store.Rid);
        // A null URL counts as empty, and trailing slashes are trimmed so joining with "/" never
        // doubles them.
        var baseUrl = (_options.GrammarApiUrl ?? string.Empty).TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            throw new InvalidOperationException(UiText.Say(
                "MdExplorer:GrammarApiUrl non è configurato: impossibile determinare da dove scaricare le grammatiche.",
                "MdExplorer:GrammarApiUrl is not configured: I do not know where to download the grammars from."));
        }

        var client = _http.CreateClient("MdExplorerGrammars");
        client.Timeout = TimeSpan.FromMinutes(5);

        // Lavoro in una cartella temporanea dedicata, rimossa alla fine.
        var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mde-grammars", Guid.NewGuid().ToString("N"));
        // The GUID in "N" form gives each call its own folder, so parallel downloads do not
        // overwrite each other's zip.
        System.IO.Directory.CreateDirectory(tmp);
        try
        {
            var (manifest, zipPath) = await AddonArchive.FetchAsync(client, baseUrl, addonId, "Grammatica '" + grammar.Id + "' per " + _store.Rid, "Grammar '" + grammar.Id + "' for " + _store.Rid, tmp, ct);

            // Estraggo SOLO il file atteso per questa piattaforma: lo zip potrebbe contenere
            // piu' grammatiche, e non mi devo fidare che contenga quella giusta.
            var expectedName = grammar.FileName(_store.Rid);
            string? extracted;
            using (var zip = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // Only the entry's file name is compared, case-insensitively, so folders inside
                // the zip are ignored; if several entries share the name, the first one is used.
                var entry = zip.Entries.FirstOrDefault(e =>
                    string.Equals(System.IO.Path.GetFileName(e.FullName), expectedName, StringComparison.OrdinalIgnoreCase));
                if (entry is null)
                {
                    throw new InvalidOperationException(UiText.Say(
                        $"Lo zip di '{addonId}' non contiene '{expectedName}' (contiene: {string.Join(", ", zip.Entries.Select(e => e.FullName))}).",
                        $"The zip of '{addonId}' does not contain '{expectedName}' (it contains: {string.Join(", ", zip.Entries.Select(e => e.FullName))})."));
                }
                // The destination uses expectedName rather than the entry's stored path, so the
                // zip's internal folders never decide where the file is written.
                extracted = System.IO.Path.Combine(tmp, expectedName);
                entry.ExtractToFile(extracted, overwrite: true);
            }

            // extracted is set whenever this line is reached, because a missing entry already
            // threw. The file sits in the temp folder deleted below, so anything Install keeps
            // must lie outside it.
            var installed = _store.Install(grammar, extracted!, manifest.Version, manifest.Checksum);
            _logger?.LogInformation("[CodeGraph] grammatica '{Id}' {Version} installata in {Path}", grammar.Id, manifest.Version, installed.Path);
            return installed;
        }
        finally
        {
            try { System.IO.Directory.Delete(tmp, recursive: true); } catch { /* al peggio la cartella resta nella %TEMP% */ }
        }
    }
}
