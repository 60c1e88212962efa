/*
 * Keeps confirmed seed closures outside the project, as one indented camelCase JSON array per
 * project in the user's application-data folder. Reads rebuild a dictionary keyed by seed. Every
 * write goes through Update, which reloads, applies one change and replaces the file through a
 * temporary file, all under one lock.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Una chiusura confermata: il suo seme, la lingua e i file, fuori dal progetto.</summary>
public sealed class CodeSeedClosure
{
    public string? Seed { get; set; }
    public string? Language { get; set; }
    public string? ConfirmedAt { get; set; }
    public List<string> Files { get; set; } = new();
}

/// <summary>
/// Dove stanno le chiusure confermate: fuori dal progetto, scrivibile anche senza
/// .git. Un file per progetto, nella cartella dell'utente.
/// </summary>
public sealed class CodeSeedStore
{
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    /// <summary>
    /// Guards only this instance. C# lock is re-entrant on the same thread, so Update can call All
    /// while holding it.
    /// </summary>
    private readonly object _gate = new object();

    private static string FileOf(string projectPath)
    {
        var norm = Path.GetFullPath(projectPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The path is lower-cased before hashing, so "C:\Proj\" and "c:\proj" give the same 16 hex
        // digits and the same file.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(norm.ToLowerInvariant()))).Substring(0, 16).ToLowerInvariant();
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MdExplorer", "code-seeds", hash + ".json");
    }

    public IReadOnlyDictionary<string, CodeSeedClosure> All(string projectPath)
    {
        lock (_gate)
        {
            var file = FileOf(projectPath);
            if (!File.Exists(file))
            {
                return new Dictionary<string, CodeSeedClosure>(StringComparer.Ordinal);
            }
            var list = JsonSerializer.Deserialize<List<CodeSeedClosure>>(File.ReadAllText(file), Json) ?? new List<CodeSeedClosure>();
            // Entries without a seed are dropped. When a seed appears twice, the later entry in
            // the file wins.
            return list.Where(c => c.Seed is not null)
                       .GroupBy(c => c.Seed!)
                       .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
        }
    }

    public CodeSeedClosure? Get(string projectPath, string seed)
        => All(projectPath).TryGetValue(seed, out var c) ? c : null;

    /// <summary>Salva (o sostituisce) la chiusura di un seme.</summary>
    public void Save(string projectPath, CodeSeedClosure closure) => Update(projectPath, all => all[closure.Seed!] = closure);

    /// <summary>
    /// The file is rewritten, and created if absent, even when the seed was not stored.
    /// </summary>
    public void Remove(string projectPath, string seed) => Update(projectPath, all => all.Remove(seed));

    private void Update(string projectPath, Action<Dictionary<string, CodeSeedClosure>> change)
    {
        lock (_gate)
        {
            var all = new Dictionary<string, CodeSeedClosure>(All(projectPath), StringComparer.Ordinal);
            change(all);
            var file = FileOf(projectPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing to a .tmp file and then moving it over the target replaces the file in one
            // step instead of writing it in place. Ordinal ordering by seed keeps the file's
            // content stable.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all.Values.OrderBy(c => c.Seed, StringComparer.Ordinal).ToList(), Json));
            File.Move(tmp, file, overwrite: true);
        }
    }
}
