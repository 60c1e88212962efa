using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MdExplorer.Features.Utilities;

/// Where a markdown text holds code: code blocks (fenced or indented) and code spans, as offsets into
/// the text they were read from.
public sealed class MarkdownCodeRegions
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePreciseSourceLocation().Build();

    private readonly List<(int Start, int End)> _regions;

    private MarkdownCodeRegions(List<(int Start, int End)> regions) => _regions = regions;

    public static MarkdownCodeRegions Of(string markdown)
    {
        var document = Markdown.Parse(markdown ?? string.Empty, Pipeline);
        var regions = document.Descendants<CodeBlock>().Select(block => (block.Span.Start, block.Span.End))
            .Concat(document.Descendants<CodeInline>().Select(inline => (inline.Span.Start, inline.Span.End)))
            .ToList();
        return new MarkdownCodeRegions(regions);
    }

    /// Whether the offset lies inside a code block or a code span.
    public bool IsCode(int index) => _regions.Any(region => index >= region.Start && index <= region.End);
}
