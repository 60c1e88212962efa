using System.Text.Json;

namespace MdExplorer.Features.Templates;

/// <summary>
/// The catalog of the templates MdExplorer proposes: a JSON array of entries, each with its repository
/// address and, per language code, the title and description the showcase writes for it.
/// </summary>
public static class TemplateCatalog
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<TemplateCatalogEntry> Read(string json) =>
        JsonSerializer.Deserialize<List<TemplateCatalogEntry>>(json, Options) ?? [];
}

public sealed class TemplateCatalogEntry
{
    public string Url { get; set; } = null!;
    public Dictionary<string, string>? Title { get; set; }
    public Dictionary<string, string>? Description { get; set; }
}
