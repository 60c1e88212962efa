using System.Text.RegularExpressions;
using Markdig;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Restores the cross-references and the index that Word draws with PAGEREF and TOC fields, which a
/// converter cannot read: it reads the runs that are written and not the field that decides what they
/// show. Without this the index arrives as a list of chapters with a tab where the page number was and
/// most of the cross-references arrive as headings with the number gone, and they are the words the
/// author wrote to have that number where it sits.
///
/// The field instructions are the part the converter never sees, so the two halves of the work meet
/// through placeholders: before conversion every heading that something points to, and every written
/// bookmark that something points to, gets an unambiguous token at its front. After conversion the
/// heading tokens are removed again and the links that pointed to them point to the id each heading
/// gets in markdown, while the bookmark tokens become explicit <c>&lt;a id&gt;</c> anchors.
///
/// Links that cannot be resolved stay as they are and are reported in the warnings.
/// </summary>
public sealed class WordLinkRepair
{
    /// <summary>
    /// Tokens are the prefix, four digits and a closing X, as the D4 formats below write them, e.g.
    /// MDEHEAD0001X.
    /// </summary>
    private static readonly Regex HeadingToken = new(@"MDEHEAD\d{4}X", RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind leaves alone a token that follows '#'. That one is a link target, rewritten
    /// through HeadingTokenAsLink; this one is heading text to be removed.
    /// </summary>
    private static readonly Regex HeadingTokenAsText = new(@"(?<!#)MDEHEAD\d{4}X", RegexOptions.Compiled);
    private static readonly Regex HeadingTokenAsLink = new(@"#(MDEHEAD\d{4}X)", RegexOptions.Compiled);
    private static readonly Regex AnchorToken = new(@"MDEANCHOR\d{4}X", RegexOptions.Compiled);
    /// <summary>
    /// Matches what may follow the last tab of an index entry: nothing, blanks, arabic digits or
    /// roman numerals in either case, e.g. "12", " xiv " or "".
    /// </summary>
    private static readonly Regex PageNumber = new(@"^\s*([0-9]+|[ivxlcdm]+)?\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// This is also the prefix of TocHeadingClass, so the index title has to be gone before entries
    /// are selected by it. The level is the rest of the class: "mde-toc-3"[8..] is 3.
    /// </summary>
    private const string TocClass = "mde-toc-";
    private const string TocHeadingClass = "mde-toc-heading";

    /// <summary>
    /// Owned by the caller; both passes append to it and neither clears it.
    /// </summary>
    private readonly List<string> _warnings;

    /// <summary>
    /// Filled by PrepareHtml and read by FinishMarkdown, so both must run on the same instance,
    /// preparation first.
    /// </summary>
    private readonly Dictionary<string, string> _bookmarkOfHeadingToken = new();
    private readonly Dictionary<string, string> _bookmarkOfAnchorToken = new();

    public WordLinkRepair(List<string> warnings)
    {
        _warnings = warnings;
    }

    /// <summary>
    /// Styles turned into classes before the markup is read: Word names the nine levels of the index
    /// "toc 1" ... "toc 9" and its entries merely differ in indentation, which no reader keeps.
    /// </summary>
    public static string StyleMap
    {
        get
        {
            // RebuildIndex reads back one p per entry whose class ends in the level.
            var map = new System.Text.StringBuilder();
            map.Append($"p[style-name='TOC Heading'] => p.{TocHeadingClass}:fresh\n");
            for (var level = 1; level <= 9; level++)
                map.Append($"p[style-name='toc {level}'] => p.{TocClass}{level}:fresh\n");
            return map.ToString();
        }
    }

    public string PrepareHtml(string html)
    {
        var document = new HtmlAgilityPack.HtmlDocument();
        document.LoadHtml(html);
        var root = document.DocumentNode;

        // Only links inside the document (href starting with '#') are repaired; all others are
        // left untouched.
        var links = (root.SelectNodes("//a[@href]") ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>())
            .Where(link => link.GetAttributeValue("href", string.Empty).StartsWith("#", StringComparison.Ordinal))
            .ToList();
        var referenced = links.Select(Target).ToHashSet();

        var anchors = new HashSet<string>();
        var headingTokenOf = new Dictionary<HtmlAgilityPack.HtmlNode, string>();
        var tokenOfTarget = new Dictionary<string, string>();
        // Materialized first because the loop removes each anchor from the tree. Only a elements
        // with an id and no href count as bookmarks.
        foreach (var anchor in root.SelectNodes("//a[@id and not(@href)]")?.ToList()
                     ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>())
        {
            // Decoded the same way as Target, so an id and a link to it compare equal.
            var id = HtmlAgilityPack.HtmlEntity.DeEntitize(anchor.GetAttributeValue("id", string.Empty));
            // Every bookmark is recorded, referenced or not, so a link is reported only when no
            // bookmark of that name exists.
            anchors.Add(id);
            var heading = anchor.Ancestors().FirstOrDefault(IsHeading);
            if (referenced.Contains(id) && heading is null)
            {
                // A written bookmark that stands on its own: it becomes an empty anchor that the
                // <a id> rule of the markdown reader keeps as it is.
                var token = $"MDEANCHOR{_bookmarkOfAnchorToken.Count + 1:D4}X";
                _bookmarkOfAnchorToken[token] = id;
                // The token goes in as text before the anchor, so it survives the anchor's removal
                // below.
                anchor.ParentNode.InsertBefore(document.CreateTextNode(token), anchor);
            }
            else if (referenced.Contains(id))
            {
                // The bookmark sits inside a heading: the heading gets one token at its front, shared by
                // every bookmark in it, and the links to those bookmarks point to the token so that after
                // conversion they can point to the id the heading gets in markdown.
                if (!headingTokenOf.TryGetValue(heading, out var token))
                {
                    token = $"MDEHEAD{headingTokenOf.Count + 1:D4}X";
                    headingTokenOf[heading] = token;
                    // Only the first bookmark of the heading is kept for the token, as the href to
                    // fall back on if the heading does not survive. Example: _Toc1 and _Ref2 in
                    // one heading share MDEHEAD0001X, which maps back to _Toc1.
                    _bookmarkOfHeadingToken[token] = id;
                }
                tokenOfTarget[id] = token;
            }
            // Every bookmark element goes, keeping its content; unreferenced ones leave no trace.
            anchor.ParentNode.RemoveChild(anchor, keepGrandChildren: true);
        }

        // Prepended once per heading after the loop, so the token is the heading's first text
        // however many bookmarks it held.
        foreach (var entry in headingTokenOf)
            entry.Key.PrependChild(document.CreateTextNode(entry.Value));

        var unresolved = new HashSet<string>();
        foreach (var link in links)
        {
            var target = Target(link);
            // Links to a standalone bookmark keep their href, because the <a id> written in
            // FinishMarkdown carries the same id.
            if (tokenOfTarget.TryGetValue(target, out var token))
                link.SetAttributeValue("href", "#" + token);
            else if (!anchors.Contains(target))
                unresolved.Add(target);
        }
        if (unresolved.Count > 0)
            _warnings.Add(UiText.Say(
                $"{unresolved.Count} rimandi puntano a segnalibri che nel documento non ci sono " +
                $"({Some(unresolved)}): i link restano ma non portano da nessuna parte.",
                $"{unresolved.Count} cross-references point to bookmarks that are not in the document " +
                $"({Some(unresolved)}): the links stay but lead nowhere."));

        // Runs after the links are rewritten. The index is rebuilt from the entries' InnerHtml, so
        // its hyperlinks carry the tokens only if those were set first.
        RebuildIndex(root);
        return root.OuterHtml;
    }

    public string FinishMarkdown(string markdown)
    {
        var pipeline = SourceMapping.DocumentViewPipeline.Build(null);
        // One entry per heading in document order: the token found in its source text, or null.
        var tokensBefore = Markdig.Markdown.Parse(markdown, pipeline).Descendants<HeadingBlock>()
            .Select(heading => HeadingTokenAsText.Match(
                markdown.Substring(heading.Span.Start, heading.Span.Length)))
            .Select(match => match.Success ? match.Value : null).ToList();
        // Heading ids are assigned from the text without the token, so the ids read below are the
        // ones the final markdown gets.
        var noted = HeadingTokenAsText.Replace(markdown, string.Empty);

        // Removing a token must not create or destroy a heading, or the anchor assigned to a token
        // above would end up on the wrong one of them.
        var headings = Markdig.Markdown.Parse(noted, pipeline).Descendants<HeadingBlock>().ToList();
        if (headings.Count != tokensBefore.Count)
            throw new InvalidOperationException(
                $"WordLinkRepair: {tokensBefore.Count} headings before removing the placeholders, {headings.Count} after.");

        var anchorOfToken = new Dictionary<string, string>();
        for (var i = 0; i < headings.Count; i++)
        {
            // A heading with no id leaves its token unmapped, and links to it take the fallback
            // below.
            var anchor = headings[i].TryGetAttributes()?.Id;
            if (tokensBefore[i] is not null && !string.IsNullOrEmpty(anchor))
                anchorOfToken[tokensBefore[i]!] = anchor;
        }

        var unresolved = new HashSet<string>();
        noted = HeadingTokenAsLink.Replace(noted, match =>
        {
            var token = match.Groups[1].Value;
            if (anchorOfToken.TryGetValue(token, out var anchor))
                return "#" + anchor;

            // Every heading the document could point to got an anchor, so what is left over pointed
            // somewhere that is no longer a heading in markdown: a table header, most likely.
            var bookmark = _bookmarkOfHeadingToken[token];
            unresolved.Add(bookmark);
            // PrepareHtml removed this bookmark element, so the href has nothing to land on, as
            // the warning says.
            return "#" + bookmark;
        });
        if (unresolved.Count > 0)
            _warnings.Add(UiText.Say(
                $"{unresolved.Count} rimandi puntano a titoli che in markdown non sono più titoli, " +
                $"per esempio perché stanno in una tabella (segnalibri {Some(unresolved)}): " +
                "i link restano ma non portano da nessuna parte.",
                $"{unresolved.Count} cross-references point to headings that are no longer headings in markdown, " +
                $"for example because they sit in a table (bookmarks {Some(unresolved)}): " +
                "the links stay but lead nowhere."));

        // The text token sits where the bookmark stood, so the empty anchor lands in the same
        // place.
        return AnchorToken.Replace(
            noted, match => "<a id=\"" + _bookmarkOfAnchorToken[match.Value] + "\"></a>");
    }

    /// <summary>
    /// Lists at most five names. With seven, it shows five quoted names and " and 2 more".
    /// </summary>
    private static string Some(ICollection<string> names) =>
        string.Join(", ", names.Take(5).Select(name => "«" + name + "»")) +
        (names.Count > 5 ? UiText.Say($" e altri {names.Count - 5}", $" and {names.Count - 5} more") : string.Empty);

    /// <summary>
    /// Turns the entries the field produced into nested lists. A converter reads the entries as the
    /// paragraphs they are, which leaves chapter and section headings with the right indentation and no
    /// markup that says so — flattened, the index tells the reader which detail each page is about but
    /// not which part of the book it belongs to, which is the one thing an index is for.
    /// </summary>
    private static void RebuildIndex(HtmlAgilityPack.HtmlNode root)
    {
        // This must run before entries are collected. "mde-toc-heading" also starts with
        // "mde-toc-" and would fail the int.Parse of the level. The new bold paragraph has no
        // class.
        foreach (var title in root.SelectNodes("//p[@class='mde-toc-heading']")?.ToList()
                 ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>())
            title.ParentNode.ReplaceChild(
                HtmlAgilityPack.HtmlNode.CreateNode("<p><strong>" + title.InnerHtml + "</strong></p>"), title);

        var entries = root.SelectNodes("//p[starts-with(@class,'mde-toc-')]")?.ToList()
                      ?? [];
        for (var i = 0; i < entries.Count;)
        {
            // Entries that follow one another make up one index and become one nested list; an entry
            // that is empty once its page number is gone is left out of the list.
            var run = new List<HtmlAgilityPack.HtmlNode> { entries[i++] };
            // Entries stay in one run only when nothing but whitespace text separates them; any
            // element between, or a different parent, starts a new list.
            while (i < entries.Count && NextElement(run[^1]) == entries[i])
                run.Add(entries[i++]);

            var list = new System.Text.StringBuilder();
            // Levels of the lists still open, deepest on top. Example: levels 1, 2, 2, 1 give
            // <ul><li>A<ul><li>B</li><li>C</li></ul></li><li>D</li></ul>.
            var levels = new Stack<int>();
            foreach (var entry in run)
            {
                DropPageNumber(entry);
                // Empty entries are skipped here, but they are still removed with the run below.
                if (string.IsNullOrWhiteSpace(entry.InnerText)) continue;
                var level = int.Parse(entry.GetAttributeValue("class", string.Empty)[TocClass.Length..]);
                while (levels.Count > 1 && levels.Peek() > level)
                {
                    list.Append("</li></ul>");
                    levels.Pop();
                }
                if (levels.Count == 1 && levels.Peek() > level)
                {
                    levels.Pop();
                    levels.Push(level);
                }
                if (levels.Count > 0 && levels.Peek() == level)
                    list.Append("</li><li>");
                else
                {
                    list.Append("<ul><li>");
                    levels.Push(level);
                }
                list.Append(entry.InnerHtml);
            }
            while (levels.Count > 0)
            {
                list.Append("</li></ul>");
                levels.Pop();
            }

            // When every entry of the run was empty, nothing is inserted, yet the entries are
            // still removed.
            if (list.Length > 0)
                run[0].ParentNode.InsertBefore(HtmlAgilityPack.HtmlNode.CreateNode(list.ToString()), run[0]);
            foreach (var entry in run) entry.Remove();
        }
    }

    /// <summary>
    /// Removes the page number from an entry: the text after the entry's last tab goes when it is a page
    /// number, arabic or roman, or nothing at all. Any tab left in the entry becomes a space. A number
    /// elsewhere on the entry — a cross-reference in its title, for one — is not what the rule removes.
    /// </summary>
    private static void DropPageNumber(HtmlAgilityPack.HtmlNode entry)
    {
        var nodes = entry.Descendants().OfType<HtmlAgilityPack.HtmlTextNode>().ToList();
        var tab = nodes.FindLastIndex(text => text.Text.Contains('\t'));
        if (tab >= 0)
        {
            var at = nodes[tab].Text.LastIndexOf('\t');
            // The number can sit in later runs, inside a link for one, so everything after the tab
            // is joined. Example: "Introduction\t" then "12" gives "12".
            var afterTab = nodes[tab].Text[(at + 1)..] +
                           string.Concat(nodes.Skip(tab + 1).Select(text => text.Text));
            // Entities are decoded first so that an encoded blank still counts as blank.
            if (PageNumber.IsMatch(HtmlAgilityPack.HtmlEntity.DeEntitize(afterTab)))
            {
                nodes[tab].Text = nodes[tab].Text[..at];
                // Later text nodes are emptied rather than removed, which leaves the markup around
                // them in place.
                foreach (var text in nodes.Skip(tab + 1)) text.Text = string.Empty;
            }
        }
        // This applies whether or not a number was removed: "Part 3\tsee 4" keeps "see 4" and
        // reads "Part 3 see 4".
        foreach (var text in nodes) text.Text = text.Text.Replace('\t', ' ');
    }

    private static HtmlAgilityPack.HtmlNode NextElement(HtmlAgilityPack.HtmlNode node)
    {
        var next = node.NextSibling;
        // Only whitespace text is skipped; a comment or any element breaks the run.
        while (next is not null && next.NodeType == HtmlAgilityPack.HtmlNodeType.Text
                                && string.IsNullOrWhiteSpace(next.InnerText))
            next = next.NextSibling;
        return next;
    }

    /// <summary>
    /// Called only on hrefs starting with '#', so the slice drops just that character.
    /// </summary>
    private static string Target(HtmlAgilityPack.HtmlNode link) =>
        HtmlAgilityPack.HtmlEntity.DeEntitize(link.GetAttributeValue("href", string.Empty))[1..];

    private static bool IsHeading(HtmlAgilityPack.HtmlNode node) =>
        node.Name.Length == 2 && node.Name[0] == 'h' && node.Name[1] is >= '1' and <= '6';
}
