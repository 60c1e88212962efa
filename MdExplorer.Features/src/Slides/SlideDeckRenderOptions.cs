/*
 * Carries init-only settings for rendering a slide deck: string hooks around markdown conversion,
 * an optional Markdig pipeline, theme and export flags, and optional path and identifier strings.
 */
namespace MdExplorer.Features.Slides;

public sealed class SlideDeckRenderOptions
{
    /// <summary>
    /// Both hooks default to identity functions, so an unset hook passes its text through
    /// unchanged.
    /// </summary>
    public Func<string, string> BeforeMarkdown { get; init; } = static markdown => markdown;

    public Func<string, string> AfterMarkdown { get; init; } = static html => html;

    public Markdig.MarkdownPipeline? Pipeline { get; init; }

    public bool DarkTheme { get; init; }

    public string? ResourceQuery { get; init; }

    public string? DocumentPath { get; init; }

    public string? ProjectPath { get; init; }

    public string? ConnectionId { get; init; }

    public string? SourceHash { get; init; }

    public string? Pages { get; init; }

    public bool StaticExport { get; init; }

    public string? KatexBase { get; init; }
}
