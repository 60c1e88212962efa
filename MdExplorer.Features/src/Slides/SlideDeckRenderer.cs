/*
 * Turns a Markdown deck into one standalone HTML page. The text passes through the options'
 * before-hook and is cut into segments; the first segment must be front matter naming the slides
 * type. Each later segment that is not blank becomes one HTML section, after Markdig and the
 * options' after-hook. The page title comes from the first heading of the first slide, and the
 * body class picks the dark or light style.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.MarkPoint;

namespace MdExplorer.Features.Slides;

/// <summary>A Markdown text that cannot be shown as slides; the message says why.</summary>
public sealed class SlideDeckException(string message) : Exception(message);

/// <summary>
/// Renders a deck as one HTML page with a section per slide. A deck opens with front matter that says
/// <c>document_type: slides</c>; its slides are divided by <c>---</c> or <c>--</c> lines outside code fences.
/// </summary>
public static class SlideDeckRenderer
{
    private static readonly Regex DeckType = new(@"^\s*document_type\s*:\s*[""']?slides[""']?\s*$", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Strips a closing line of two or three dashes, with its line breaks, from the end of a
    /// segment, so the separator does not render as a rule or heading.
    /// </summary>
    private static readonly Regex Delimiter = new(@"\n?[ \t]*-{2,3}[ \t]*\n?$", RegexOptions.Compiled);
    private static readonly Regex Title = new(@"<h[1-6][^>]*>(.*?)</h[1-6]>", RegexOptions.Singleline | RegexOptions.Compiled);

    public static string Render(string markdown, SlideDeckRenderOptions options)
    {
        var segments = DeckExcerpt.Split(options.BeforeMarkdown(markdown ?? string.Empty));
        // The first segment must begin with dashes and carry the document_type line; otherwise the
        // text is refused before anything is rendered.
        if (segments.Count == 0 || !segments[0].TrimStart().StartsWith("---") || !DeckType.IsMatch(segments[0]))
            throw new SlideDeckException(UiText.Say(
                "Il documento non è una presentazione: la sua intestazione non dice document_type: slides.",
                "The document is not a presentation: its front matter does not say document_type: slides."));
        var pipeline = options.Pipeline ?? new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        var slides = segments.Skip(1)
            .Select(s => Delimiter.Replace(s, ""))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => options.AfterMarkdown(Markdown.ToHtml(s, pipeline)))
            .ToList();
        if (slides.Count == 0)
            throw new SlideDeckException(UiText.Say("La presentazione non ha slide.", "The presentation has no slides."));
        // Tags inside the heading are stripped. Decoding and then encoding keeps entities that
        // Markdig already wrote, such as &amp;, from being encoded twice. Without any heading the
        // title is "slides".
        var title = Title.Match(slides[0]) is { Success: true } m ? Regex.Replace(m.Groups[1].Value, "<[^>]+>", "") : "slides";
        var page = new StringBuilder();
        page.Append($"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{WebUtility.HtmlEncode(WebUtility.HtmlDecode(title))}</title>
            <style>
            body {"{"} margin: 0; font-family: sans-serif; {"}"}
            body.dark {"{"} background: #1e1e1e; color: #e8e8e8; {"}"}
            section.slide {"{"} min-height: 100vh; box-sizing: border-box; padding: 3em 4em; border-bottom: 1px solid #8884; {"}"}
            section.slide img {"{"} max-width: 100%; {"}"}
            </style></head>
            <body class="{(options.DarkTheme ? "dark" : "light")}">

            """);
        // Ids count from one: the third slide gets slide-3.
        for (var i = 0; i < slides.Count; i++)
            page.Append($"<section class=\"slide\" id=\"slide-{i + 1}\">\n{slides[i]}</section>\n");
        page.Append("</body></html>\n");
        return page.ToString();
    }
}
