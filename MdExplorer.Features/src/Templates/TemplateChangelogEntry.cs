namespace MdExplorer.Features.Templates;

/// <summary>One entry of a template's CHANGELOG.md: its version, its day, its lines and the incompatible ones.</summary>
public sealed class TemplateChangelogEntry
{
    public string Version { get; init; } = null!;
    public string? Date { get; init; }
    public List<string> Lines { get; init; } = [];
    public List<string> Incompatible { get; init; } = [];
}
