using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph.Grammars;

/// <summary>
/// Dove stanno le grammatiche in AppData: una per sistema operativo, architettura
/// e grammatica.
///
/// <para>Un file nativo non esiste in una build per tutti i sistemi: le grammatiche
/// stanno nell'AppData, ciascuna con il suo manifest e il suo checksum.</para>
/// </summary>
public sealed class GrammarStore
{
    /// <summary>
    /// Read once at construction. Every path below sits under grammars/&lt;rid&gt;, so grammars for
    /// other platforms in the same AppData never collide.
    /// </summary>
    public string Rid { get; } = GrammarCatalog.CurrentRid();

    private readonly string _root;

    public GrammarStore(string appDataPath)
    {
        if (string.IsNullOrWhiteSpace(appDataPath)) throw new ArgumentException("appDataPath is required", nameof(appDataPath));
        _root = Path.Combine(appDataPath, "grammars");
    }

    public string Folder => Path.Combine(_root, Rid);

    public string PathOf(GrammarInfo g) => Path.Combine(Folder, g.FileName(Rid));
    private string MetaPathOf(GrammarInfo g) => Path.Combine(Folder, g.Id + ".json");

    public bool IsInstalled(GrammarInfo g) => File.Exists(PathOf(g));

    /// <summary>
    /// The native file alone decides whether a grammar is installed; the manifest only adds
    /// Version, Checksum and InstalledAt. A manifest holding JSON null also falls back, and Path
    /// always comes from the current folder.
    /// </summary>
    public InstalledGrammar? Installed(GrammarInfo g)
    {
        if (!IsInstalled(g)) return null;
        var meta = MetaPathOf(g);
        if (File.Exists(meta))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<InstalledGrammar>(File.ReadAllText(meta));
                if (loaded is not null) { loaded.Path = PathOf(g); return loaded; }
            }
            catch (JsonException) { /* un manifesto illeggibile ricade sui soli dati del file */ }
        }
        // Senza manifesto: IsInstalled ha già detto che il file c'è.
        return new InstalledGrammar { Id = g.Id, Path = PathOf(g) };
    }

    /// <summary>
    /// Only catalog entries are listed; other files in the folder are ignored.
    /// </summary>
    public IReadOnlyList<InstalledGrammar> InstalledAll() =>
        GrammarCatalog.All.Select(Installed).Where(i => i is not null).ToList();

    /// <summary>Copia il file appena scaricato (in una cartella temporanea) al suo
    /// posto, e ne registra la prova.</summary>
    public InstalledGrammar Install(GrammarInfo g, string downloadedFile, string version, string checksum)
    {
        Directory.CreateDirectory(Folder);
        var target = PathOf(g);
        // Copy, not move: the downloaded file stays where the caller put it. An existing grammar
        // is overwritten, and the manifest is written only after the copy succeeds.
        File.Copy(downloadedFile, target, overwrite: true);
        var meta = new InstalledGrammar
        {
            Id = g.Id, Version = version, Checksum = checksum,
            InstalledAt = DateTime.UtcNow.ToString("o"), Path = target,
        };
        // Path is left out of the manifest, so it is always recomputed on read.
        File.WriteAllText(MetaPathOf(g), JsonSerializer.Serialize(new { meta.Id, meta.Version, meta.Checksum, meta.InstalledAt }));
        return meta;
    }

    public void Remove(GrammarInfo g)
    {
        if (File.Exists(PathOf(g))) File.Delete(PathOf(g));
        if (File.Exists(MetaPathOf(g))) File.Delete(MetaPathOf(g));
    }
}
