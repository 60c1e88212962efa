using System.Text;
using System.Text.Json;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Le cifre misurate di una cartella — l'anteprima della sua documentazione e il suo peso — ciascuna con l'istante della misura.
///
/// La data dice quando va rimisurata: appena uno script della cartella cambia dopo la misura,
/// la prossima lettura la rifà.
/// </summary>
public sealed class CodeFolderFigures
{
    public CodeDocPreview? Preview { get; set; }
    public string? PreviewAt { get; set; }
    public CodeFolderWeightFigures? Weight { get; set; }
    public string? WeightAt { get; set; }
}

/// <summary>Il peso di una cartella rispetto all'archivio intero.</summary>
public sealed class CodeFolderWeightFigures
{
    public long FolderTriples { get; set; }
    public long TotalTriples { get; set; }
    public long DatasetMb { get; set; }
    public long PreallocatedMb { get; set; }
    public double Share { get; set; }
    public double EstimatedMb { get; set; }
}

public static class CodeFolderFiguresStore
{
    /// <summary>
    /// Property names are stored in camelCase, so renaming a property stops older files from
    /// filling it.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// One lock covers every project, so each read-modify-write finishes before another starts,
    /// within this process only.
    /// </summary>
    private static readonly object Gate = new();

    private static string FileOf(string projectPath)
    {
        // The full path has its trailing separators trimmed and is lowercased before hashing. So
        // "C:\Proj\" and "c:\proj" share one file, named by the first 16 hex digits of the
        // SHA-256.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant())))[..16].ToLowerInvariant();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "MdExplorer", "code-figures");
        return Path.Combine(dir, key + ".json");
    }

    private static Dictionary<string, CodeFolderFigures> ReadAll(string projectPath)
    {
        var file = FileOf(projectPath);
        // A missing file reads as no figures. Malformed JSON throws.
        if (!File.Exists(file)) return new Dictionary<string, CodeFolderFigures>(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string, CodeFolderFigures>>(File.ReadAllText(file, Encoding.UTF8), Json)
               ?? new Dictionary<string, CodeFolderFigures>(StringComparer.Ordinal);
    }

    /// <summary>Le cifre misurate di una cartella; <c>null</c> se né l'anteprima né il peso sono mai stati misurati.</summary>
    public static CodeFolderFigures? Get(string projectPath, string folder)
    {
        // A null folder is looked up under the empty key, the same key that Change writes.
        lock (Gate) return ReadAll(projectPath).TryGetValue(folder ?? string.Empty, out var figures) ? figures : null;
    }

    private static void Change(string projectPath, string folder, System.Action<CodeFolderFigures> change)
    {
        lock (Gate)
        {
            var all = ReadAll(projectPath);
            // The entry is created on the first save. Each save replaces one figure and its
            // timestamp and leaves the other as it was.
            if (!all.TryGetValue(folder ?? string.Empty, out var figures)) all[folder ?? string.Empty] = figures = new CodeFolderFigures();
            change(figures);
            var file = FileOf(projectPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(all, Json), Encoding.UTF8);
        }
    }

    public static void SavePreview(string projectPath, string folder, CodeDocPreview preview, string at)
        => Change(projectPath, folder, f => { f.Preview = preview; f.PreviewAt = at; });

    public static void SaveWeight(string projectPath, string folder, CodeFolderWeightFigures weight, string at)
        => Change(projectPath, folder, f => { f.Weight = weight; f.WeightAt = at; });

    /// <summary>
    /// Vero se un file della cartella degli script è stato scritto dopo l'istante della misura, oppure se quell'istante
    /// non si legge o la cartella non c'è: allora le cifre vanno rimisurate.
    /// </summary>
    public static bool ChangedSince(string scriptsFolder, string at)
    {
        // An unreadable timestamp counts as changed. RoundtripKind keeps a "Z" or offset; a
        // timestamp without either is taken as local time when converted to UTC.
        if (!DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)) return true;
        if (!Directory.Exists(scriptsFolder)) return true;
        // L'istante si legge in UTC, sia quello salvato sia quello del file: il fuso non c'entra con l'ordine di due istanti.
        return new DirectoryInfo(scriptsFolder).EnumerateFiles("*", SearchOption.AllDirectories).Any(f => f.LastWriteTimeUtc > when.ToUniversalTime());
    }
}
