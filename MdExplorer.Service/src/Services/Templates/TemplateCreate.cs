/*
 * Defines the request and outcome shapes for creating a project from a template, adding templates
 * to a project, theory requests and updates, and loads the template catalog bundled with the
 * assembly. Outcome lists default to empty collections, so callers can enumerate them without null
 * checks. The catalog loader reads the embedded JSON on each call and hands the text to
 * TemplateCatalog.Read for parsing.
 */
using MdExplorer.Features.Templates;
namespace MdExplorer.Services.Templates;

public sealed class TemplateCreateRequest
{
    public string? Path { get; init; }
    public required string TemplateUrl { get; init; }
    public string? Language { get; init; }
    public bool Example { get; init; }
    public string? OriginUrl { get; init; }
    public string? MdeVersion { get; init; }
    public IReadOnlyList<string>? Methods { get; init; }
    public IReadOnlyList<string>? Theory { get; init; }
    public string? Harness { get; init; }
    public bool AgentCity { get; init; }
    public bool AgentCityGuide { get; init; }
}

public sealed class TemplateCreateOutcome
{
    public string? Path { get; init; }
    public string? Id { get; init; }
    public string? Title { get; init; }
    public string? Version { get; init; }
    public string? Origin { get; init; }
    /// <summary>
    /// Per-method results use the same shape as the outcome of a standalone add.
    /// </summary>
    public IReadOnlyList<TemplateAddOutcome> Methods { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}

public sealed class TemplateAddRequest
{
    public string? ProjectPath { get; init; }
    public required string TemplateUrl { get; init; }
    public string? Language { get; init; }
    public bool Example { get; init; }
    public bool Theory { get; init; }
    public string? MdeVersion { get; init; }
}

public sealed class TemplateAddOutcome
{
    public string? Id { get; init; }
    public string? Title { get; init; }
    public string? Version { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
}

public sealed class TemplateTheoryRequest
{
    public string? ProjectPath { get; init; }
    public string? Id { get; init; }
}

public sealed class TemplateUpdateInfo
{
    public string? Id { get; init; }
    public string? Title { get; init; }
    public string? Kind { get; init; }
    public string? Url { get; init; }
    public string? Current { get; init; }
    public string? Available { get; init; }
    public bool Incompatible { get; init; }
    public bool Migration { get; init; }
    public string? Problem { get; init; }
    public IReadOnlyList<TemplateChangelogEntry> Entries { get; init; } = [];
}

public sealed class TemplateUpdateRequest
{
    public string? ProjectPath { get; init; }
    public string? Id { get; init; }
    public bool AcceptIncompatible { get; init; }
    public string? MdeVersion { get; init; }
}

public sealed class TemplateUpdateOutcome
{
    public string? Id { get; init; }
    public string? From { get; init; }
    public string? To { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
}

public static class TemplateCatalogResource
{
    /// <summary>
    /// Opens the resource fresh on every call, with no caching, so repeated calls reparse the JSON.
    /// A missing resource throws InvalidOperationException instead of returning an empty list.
    /// </summary>
    public static IReadOnlyList<TemplateCatalogEntry> Entries()
    {
        using var source = typeof(TemplateCatalogResource).Assembly
            .GetManifestResourceStream("MdExplorer.Service.project-templates.json")
            ?? throw new InvalidOperationException("MdExplorer non contiene MdExplorer.Service.project-templates.json: la build è incompleta.");
        // StreamReader decodes as UTF-8 by default, detecting a byte order mark; ReadToEnd loads
        // the whole catalog into one string before parsing, and both using declarations dispose
        // the reader and stream when the method returns.
        using var reader = new StreamReader(source);
        return TemplateCatalog.Read(reader.ReadToEnd());
    }
}
