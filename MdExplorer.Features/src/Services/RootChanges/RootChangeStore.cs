using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MdExplorer.Features.Services.RootChanges;

/// <summary>A file of a code root that an assistant changed, with the text it had before.</summary>
public sealed class RootChange
{
    public string Alias { get; set; } = "";
    public string Relative { get; set; } = "";
    public bool OriginalExists { get; set; }
    public string? OriginalText { get; set; }
    public string? Encoding { get; set; }
    public bool Bom { get; set; }
    /// <summary>The stamp of the file after the last change seen; null once it is deleted.</summary>
    public string? LastStamp { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// The changes under review, one JSON file per project in the program's data folder, so a review
/// outlives a restart.
/// </summary>
public sealed class RootChangeStore
{
    private readonly string _folder;
    private readonly object _lock = new();

    public RootChangeStore(string folder) => _folder = folder;

    /// <summary>A path relative to its root, in «/» form with no separator at the edges.</summary>
    public static string Normalize(string? path)
        => string.Join('/', (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    public IReadOnlyList<RootChange> List(string projectPath)
    {
        lock (_lock) return Read(projectPath);
    }

    public RootChange? Get(string projectPath, string alias, string relative)
    {
        lock (_lock) return Read(projectPath).FirstOrDefault(c => Same(c, alias, relative));
    }

    public void Save(string projectPath, RootChange change)
    {
        change.Relative = Normalize(change.Relative);
        lock (_lock)
        {
            var all = Read(projectPath);
            all.RemoveAll(c => Same(c, change.Alias, change.Relative));
            all.Add(change);
            Write(projectPath, all);
        }
    }

    public void Remove(string projectPath, string alias, string relative)
    {
        lock (_lock)
        {
            var all = Read(projectPath);
            if (all.RemoveAll(c => Same(c, alias, relative)) > 0) Write(projectPath, all);
        }
    }

    private static bool Same(RootChange c, string alias, string relative)
        => c.Alias == alias && c.Relative == Normalize(relative);

    private string FileOf(string projectPath)
    {
        var key = Path.GetFullPath(projectPath).TrimEnd('/', '\\');
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32].ToLowerInvariant();
        return Path.Combine(_folder, hash + ".json");
    }

    private List<RootChange> Read(string projectPath)
    {
        var file = FileOf(projectPath);
        return File.Exists(file) ? JsonSerializer.Deserialize<List<RootChange>>(File.ReadAllText(file)) ?? [] : [];
    }

    private void Write(string projectPath, List<RootChange> all)
    {
        Directory.CreateDirectory(_folder);
        var file = FileOf(projectPath);
        if (all.Count == 0) File.Delete(file);
        else File.WriteAllText(file, JsonSerializer.Serialize(all));
    }
}
