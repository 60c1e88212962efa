/*
 * Before conversion, appends the request's connection id to local HTML link targets in the
 * markdown, and prefixes root-relative paths with the API route. The other hooks return their
 * input unchanged, and GetMatches returns no matches.
 */
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.Configuration.Models;
using MdExplorer.Features.Refactoring;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Commands;

internal class ManageHtmlLinkSources : ICommand
{
    private readonly ILogger<ManageHtmlLinkSources> _logger;
    public int Priority { get; set; } = 4;
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "ManageHtmlLinkSources";

    public ManageHtmlLinkSources(ILogger<ManageHtmlLinkSources> logger)
    {
        _logger = logger;
    }
    public List<CompatibilityMode>? SupportedModes => null;
    public MatchCollection GetMatches(string markdown) =>
        Regex.Matches(string.Empty, "x");

    public string PrepareMetadataBasedOnMD(string markdown, RequestInfo requestInfo) => markdown;

    public string TransformAfterConversion(string html, RequestInfo requestInfo) => html;

    // Rewrites `/path/a.md` (or `/path/a.md#anchor`) in any HTML destination
    // to `/api/mdexplorer/path/a.md?connectionId=...`, so each connection
    // gets its own URL.
    public string TransformInNewMDFromMD(string markdown, RequestInfo requestInfo)
    {
        // Nothing is rewritten for empty markdown, a missing connection id, or a static export.
        if (string.IsNullOrEmpty(markdown) || string.IsNullOrEmpty(requestInfo?.ConnectionId) || requestInfo.StaticExport)
            return markdown;

        // Replacements run from the last link to the first, so each edit leaves the start offsets
        // of the links still waiting untouched.
        var links = MarkdownLinks.ReadAll(markdown)
            .Where(l => l.Kind == MarkdownLinkKind.Html
                     && !MarkdownLinks.IsExternal(l.Target)
                     && l.Target.Length > 0
                     // Links that already carry a connection parameter are not rewritten again.
                     && !l.Raw.Contains("connectionId=", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(l => l.Start)
            .ToList();
        if (!links.Any()) return markdown;

        var sb = new System.Text.StringBuilder(markdown);
        foreach (var l in links)
        {
            var raw = l.Raw;
            // Splits at the first '#', so "/docs/a.md#intro" gives path "/docs/a.md" and anchor
            // "#intro".
            var hashAt = raw.IndexOf('#');
            var rawPath = hashAt >= 0 ? raw.Substring(0, hashAt) : raw;
            var rawAnchor = hashAt >= 0 ? raw.Substring(hashAt) : string.Empty;
            // Only root-relative paths get the prefix; relative ones still get the query
            // parameter.
            if (rawPath.StartsWith('/')) rawPath = "/api/mdexplorer" + rawPath;
            // Uses '&' when a query already exists and puts the anchor back last, e.g.
            // "/a.md?x=1#h" with id "c1" becomes "/api/mdexplorer/a.md?x=1&connectionId=c1#h".
            var newRaw = rawPath + (rawPath.Contains('?') ? "&" : "?") + "connectionId=" + requestInfo.ConnectionId + rawAnchor;
            sb.Remove(l.Start, l.Length).Insert(l.Start, newRaw);
        }
        return sb.ToString();
    }
}
