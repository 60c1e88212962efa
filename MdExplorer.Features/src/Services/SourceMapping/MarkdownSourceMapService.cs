using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.Yaml;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.SourceMapping;

/// <summary>
/// Renders Markdown with Markdig while recording which document lines each rendered block
/// comes from.
///
/// The map is deliberately coarse - one <c>data-mde-line-start</c> / <c>data-mde-line-end</c> pair
/// on each decorated block.
///
/// The text may be rewritten before rendering, so the map cannot be built by walking the parse
/// tree alone. Instead the transformed text is diffed against the original with a Myers line diff
/// and a table from transformed lines to original lines is built. Beyond
/// <see cref="MaxDiffDistance"/> edits the diff gives up and the differing lines stay unmapped.
/// </summary>
public class MarkdownSourceMapService
{
    /// <summary>
    /// Hard cap on the documents the map is willing to handle. Beyond it rendering runs without the
    /// map and AI selection is switched off.
    /// </summary>
    public const int MaxLines = 20000;

    /// <summary>
    /// Line edits allowed between the original and the transformed text before the diff gives up
    /// and the affected lines stay unmapped.
    /// </summary>
    internal const int MaxDiffDistance = 2000;

    private readonly ILogger<MarkdownSourceMapService> _logger;

    public MarkdownSourceMapService(ILogger<MarkdownSourceMapService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Renders the transformed text with the given pipeline. Apart from the line attributes added
    /// to blocks, the markup is what Markdig emits for that text.
    /// </summary>
    public string RenderHtmlWithSourceMap(string originalText, string transformedText, MarkdownPipeline pipeline)
    {
        var originalLines = SplitLines(originalText);
        var transformedLines = SplitLines(transformedText);
        // Either side over the cap drops the map, so a short original rewritten into a huge text
        // is refused as well.
        if (originalLines.Length > MaxLines || transformedLines.Length > MaxLines)
        {
            _logger.LogWarning(
                "[SourceMap] Document too large ({OriginalLines}/{TransformedLines} lines, cap {MaxLines}): "
                + "rendering without source map, AI selection disabled for this document",
                originalLines.Length,
                transformedLines.Length,
                MaxLines);
            // Same pipeline, same transformed text; only the line attributes are missing.
            return Markdown.ToHtml(transformedText, pipeline);
        }

        // The table is indexed by transformed line, matching the lines Markdig numbers when it
        // parses the transformed text.
        var map = BuildLineMap(originalLines, transformedLines);
        var document = Markdown.Parse(transformedText, pipeline);
        DecorateBlocks(document, transformedText, map);
        return document.ToHtml(pipeline);
    }

    /// <summary>
    /// Block decoration, driven straight from a parse tree and a line table.
    /// </summary>
    internal void DecorateBlocks(MarkdownDocument document, string text, int[] lineMap)
    {
        var transformedLineCount = SplitLines(text).Length;
        var lineStartOffsets = BuildLineStartOffsets(text);
        // Guards against a table shorter than the text, so every later map[line] stays in range.
        var upperBound = System.Math.Min(transformedLineCount, lineMap.Length);

        foreach (var block in document.Descendants().OfType<Block>())
        {
            DecorateBlock(block, lineMap, lineStartOffsets, upperBound);
        }
    }

    private void DecorateBlock(Block block, int[] map, int[] lineStartOffsets, int transformedLineCount)
    {
        if (!ShouldDecorate(block))
        {
            return;
        }

        // The transformed line the block starts on; see StartLine for setext headings.
        var startLine = StartLine(block, lineStartOffsets);
        if (startLine < 0 || startLine >= transformedLineCount)
        {
            return;
        }

        // The transformed line the block ends on, taken from the end of its span and kept within
        // the start line and the last line of the table.
        var endLine = block.Span.IsEmpty
            ? startLine
            : OffsetToLine(lineStartOffsets, block.Span.End);
        if (endLine < startLine)
        {
            endLine = startLine;
        }
        if (endLine >= transformedLineCount)
        {
            endLine = transformedLineCount - 1;
        }

        // Some transformed lines have no original counterpart. The block is anchored on the first
        // and the last of its lines that are mapped; without any, it stays undecorated.
        var first = -1;
        for (var line = startLine; line <= endLine; line++)
        {
            if (map[line] >= 0)
            {
                first = map[line];
                break;
            }
        }
        var last = -1;
        for (var line = endLine; line >= startLine; line--)
        {
            if (map[line] >= 0)
            {
                last = map[line];
                break;
            }
        }
        // A block is skipped when its mapped lines run backwards in the original.
        if (first < 0 || last < first)
        {
            return;
        }

        var attributes = block.GetAttributes();
        // Table and Markdig lines are 0-based; the attributes are 1-based.
        attributes.AddProperty("data-mde-line-start", (first + 1).ToString());
        attributes.AddProperty("data-mde-line-end", (last + 1).ToString());
    }

    /// <summary>
    /// Markdig's line number is used for every block, except a setext heading with a non-empty
    /// span: its start line is derived from the start offset of its span, so that it points at the
    /// heading text rather than at its underline.
    /// </summary>
    internal static int StartLine(Block block, int[] lineStartOffsets)
    {
        if (block is HeadingBlock heading && heading.IsSetext && !block.Span.IsEmpty)
        {
            return OffsetToLine(lineStartOffsets, block.Span.Start);
        }
        return block.Line;
    }

    private static bool ShouldDecorate(Block block)
    {
        // Front matter derives from CodeBlock in Markdig, so it must be excluded before the type
        // list below.
        if (block is Markdig.Extensions.Yaml.YamlFrontMatterBlock)
        {
            return false;
        }
        return block is HeadingBlock
            || block is ParagraphBlock
            || block is ListBlock
            || block is ListItemBlock
            || block is QuoteBlock
            || block is CodeBlock
            || block is Markdig.Extensions.Tables.Table
            || block is ThematicBreakBlock;
    }

    /// <summary>
    /// Splits on '\n' and drops the '\r' so a CRLF document lines up with its LF twin. A trailing
    /// empty element appears after the last newline, which keeps a line number at the very end of
    /// the file addressable.
    /// </summary>
    internal static string[] SplitLines(string text)
    {
        // An empty text yields one empty line; "a\n" yields "a" and "".
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (line.Length > 0 && line[^1] == '\r')
            {
                lines[index] = line[..^1];
            }
        }
        return lines;
    }

    /// <summary>
    /// One entry per line, as SplitLines counts them: "ab\ncd" gives [0, 3]. Ascending, so it can
    /// be binary searched.
    /// </summary>
    internal static int[] BuildLineStartOffsets(string text)
    {
        var starts = new List<int> { 0 };
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '\n')
            {
                starts.Add(index + 1);
            }
        }
        return starts.ToArray();
    }

    private static int OffsetToLine(int[] lineStartOffsets, int offset)
    {
        var index = System.Array.BinarySearch(lineStartOffsets, offset);
        if (index < 0)
        {
            // No exact line start: the offset is inside the line that began one element back.
            return ~index - 1;
        }
        return index;
    }

    /// <summary>
    /// result[transformedLine] = originalLine, or -1 where the line has no original counterpart.
    ///
    /// Common prefix and common suffix first, then a Myers diff over what is left.
    /// </summary>
    internal int[] BuildLineMap(string[] originalLines, string[] transformedLines)
    {
        var originalLength = originalLines.Length;
        var transformedLength = transformedLines.Length;
        var map = new int[transformedLength];
        for (var index = 0; index < transformedLength; index++)
        {
            map[index] = -1;
        }

        var prefix = 0;
        while (prefix < originalLength && prefix < transformedLength
            && originalLines[prefix] == transformedLines[prefix])
        {
            map[prefix] = prefix;
            prefix++;
        }

        var suffix = 0;
        // The suffix may not reach into the prefix, so identical texts are consumed by the prefix
        // alone.
        while (suffix < originalLength - prefix && suffix < transformedLength - prefix
            && originalLines[originalLength - 1 - suffix] == transformedLines[transformedLength - 1 - suffix])
        {
            map[transformedLength - 1 - suffix] = originalLength - 1 - suffix;
            suffix++;
        }

        var originalMiddle = originalLength - prefix - suffix;
        var transformedMiddle = transformedLength - prefix - suffix;
        // A pure insertion or deletion: the inserted lines stay -1, and the image and run pairing
        // below is skipped.
        if (originalMiddle == 0 || transformedMiddle == 0)
        {
            return map;
        }

        var pairs = MyersMatch(originalLines, prefix, originalMiddle, transformedLines, prefix, transformedMiddle);
        if (pairs is null)
        {
            _logger.LogWarning(
                "[SourceMap] Diff distance exceeded {MaxDiffDistance}: {UnmappedLines} middle lines left "
                + "unmapped, AI selection disabled on the affected blocks",
                MaxDiffDistance,
                transformedMiddle);
            return map;
        }

        foreach (var pair in pairs)
        {
            // pair.Key is the original line, pair.Value the transformed one, both in whole-document
            // coordinates.
            map[pair.Value] = pair.Key;
        }

        // Images go first so that the run pairing works around their fixed pairings.
        PairStandaloneImages(map, originalLines, transformedLines);
        PairModifiedRuns(map, originalLength);
        return map;
    }

    // An image on a line of its own, optionally followed by an attribute block.
    private static readonly Regex StandaloneImageLine = new Regex(
        @"^!\[([^\]]*)\]\(([^)]+)\)(\{[^}]*\})?[ \t]*$",
        RegexOptions.Compiled);

    private static readonly Regex ImageAtLineStart = new Regex(
        @"^!\[([^\]]*)\]\(([^)]+)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Pairs the standalone images between two matched original lines with the image lines found
    /// between the corresponding transformed lines.
    ///
    /// Both sides are verified: the original run must consist of standalone image lines only, and
    /// the transformed side must hold exactly as many image lines, each with the same alt text and
    /// a target containing the original one; otherwise the images stay unmapped.
    /// </summary>
    private static void PairStandaloneImages(int[] map, string[] originalLines, string[] transformedLines)
    {
        // Inverse of the map: original line to transformed line, -1 where unmatched.
        var transformedOf = new int[originalLines.Length];
        for (var index = 0; index < transformedOf.Length; index++)
        {
            transformedOf[index] = -1;
        }
        for (var line = 0; line < map.Length; line++)
        {
            if (map[line] >= 0)
            {
                transformedOf[map[line]] = line;
            }
        }

        var previousMatched = -1;
        // Runs one past the end as a sentinel, so the gap after the last matched line is also
        // tried.
        for (var line = 0; line <= originalLines.Length; line++)
        {
            var matched = line < originalLines.Length ? transformedOf[line] : -1;
            if (line != originalLines.Length && matched < 0)
            {
                continue;
            }
            // A matched blank line does not end a gap, so images separated by blank lines stay in
            // one gap.
            if (matched >= 0 && string.IsNullOrWhiteSpace(originalLines[line]))
            {
                continue;
            }
            PairImagesBetween(map, originalLines, transformedLines, transformedOf, previousMatched, line);
            previousMatched = line;
        }
    }

    private static void PairImagesBetween(int[] map, string[] originalLines, string[] transformedLines,
        int[] transformedOf, int first, int last)
    {
        // The non-blank original lines between the two matched lines, each a standalone image.
        var images = new List<KeyValuePair<int, Match>>();
        for (var line = first + 1; line < last; line++)
        {
            if (string.IsNullOrWhiteSpace(originalLines[line]))
            {
                continue;
            }
            var match = StandaloneImageLine.Match(originalLines[line]);
            // Blank lines or a document edge are required on both sides.
            var alone = (line == 0 || string.IsNullOrWhiteSpace(originalLines[line - 1]))
                && (line == originalLines.Length - 1 || string.IsNullOrWhiteSpace(originalLines[line + 1]));
            if (!match.Success || !alone)
            {
                // A single other line in the gap abandons the whole gap.
                return;
            }
            images.Add(new KeyValuePair<int, Match>(line, match));
        }
        if (images.Count == 0)
        {
            return;
        }

        // first = -1 means the gap starts at the document start; last = line count means it runs
        // to the end.
        var firstTransformed = first < 0 ? 0 : transformedOf[first] + 1;
        var lastTransformed = last >= originalLines.Length ? transformedLines.Length : transformedOf[last];
        var candidates = new List<int>();
        for (var line = firstTransformed; line < lastTransformed; line++)
        {
            // A candidate only has to start with an image; trailing text is allowed.
            if (ImageAtLineStart.IsMatch(transformedLines[line]))
            {
                candidates.Add(line);
            }
        }
        if (candidates.Count != images.Count)
        {
            return;
        }

        for (var index = 0; index < images.Count; index++)
        {
            if (!SameImage(images[index].Value, ImageAtLineStart.Match(transformedLines[candidates[index]])))
            {
                return;
            }
        }
        // Everything between the anchors is cleared, so only the image lines stay mapped there.
        for (var line = firstTransformed; line < lastTransformed; line++)
        {
            map[line] = -1;
        }
        for (var index = 0; index < images.Count; index++)
        {
            map[candidates[index]] = images[index].Key;
        }
    }

    private static bool SameImage(Match original, Match transformed)
    {
        // The fragment is dropped before the containment test: "pic.png#w" checks for "pic.png",
        // which "media/pic.png" contains.
        var target = original.Groups[2].Value;
        var anchor = target.IndexOf('#');
        if (anchor >= 0)
        {
            target = target[..anchor];
        }
        return original.Groups[1].Value == transformed.Groups[1].Value
            && transformed.Groups[2].Value.Contains(target);
    }

    /// <summary>
    /// Maps runs of lines the diff left unmapped: when a run is exactly as long as the gap between
    /// the original lines mapped before and after it, its lines are paired one by one with that
    /// gap. A run of any other length keeps its lines unmapped.
    /// </summary>
    private static void PairModifiedRuns(int[] map, int originalLineCount)
    {
        var before = 0;
        var position = 0;
        var length = map.Length;
        while (position < length)
        {
            if (map[position] >= 0)
            {
                before = map[position] + 1;
                position++;
                continue;
            }

            var runStart = position;
            while (position < length && map[position] < 0)
            {
                position++;
            }
            // A trailing run is measured up to the original line count.
            var after = position < length ? map[position] : originalLineCount;

            var runLength = position - runStart;
            // With before 5 and after 8, a run of three maps to 5, 6 and 7; a run of two or four
            // stays -1.
            var wholeLines = after - before;
            if (wholeLines == runLength)
            {
                for (var index = 0; index < runLength; index++)
                {
                    map[runStart + index] = before + index;
                }
            }
            before = after;
        }
    }

    // ---------------------------------------------------------------------
    // Myers diff (1986): shortest edit script between two sequences, worked out as the furthest
    // point reachable with each number of edits and then recovered backwards from the end.

    /// <summary>
    /// Operates on line ranges of the full arrays rather than on sub-arrays. Returns the pairs
    /// (a line, b line) of the matched lines, or null when the shortest edit script is longer than
    /// <see cref="MaxDiffDistance"/>.
    /// </summary>
    internal static List<KeyValuePair<int, int>> MyersMatch(
        string[] a, int aStart, int aLen, string[] b, int bStart, int bLen)
    {
        // aLen + bLen edits always suffice; the cap bounds memory and time. v holds diagonals
        // -max..max, plus the k + 1 read at the edge.
        var max = System.Math.Min(aLen + bLen, MaxDiffDistance);
        var offset = max;
        var v = new int[2 * max + 2];
        var trace = new List<int[]>();
        var length = -1;

        for (var d = 0; d <= max; d++)
        {
            // Only the diagonals this round can reach, i.e. -d..d sitting at offset-d..offset+d.
            var frontier = new int[2 * d + 1];
            // The snapshot is v as round d - 1 left it, exactly the values round d reads. The
            // backtrack repeats its decisions from it.
            System.Array.Copy(v, offset - d, frontier, 0, 2 * d + 1);
            trace.Add(frontier);

            for (var k = -d; k <= d; k += 2)
            {
                int x;
                // On the edge diagonals there is one way in: k = -d from k + 1, k = d from k - 1.
                // Otherwise the further-reaching neighbour wins.
                if (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]))
                {
                    x = v[offset + k + 1];
                }
                else
                {
                    x = v[offset + k - 1] + 1;
                }
                // Diagonal k is the set of points where x - y = k.
                var y = x - k;

                while (x < aLen && y < bLen && a[aStart + x] == b[bStart + y])
                {
                    x++;
                    y++;
                }
                v[offset + k] = x;

                // Both sequences are exhausted, so d is the shortest edit distance.
                if (x >= aLen && y >= bLen)
                {
                    length = d;
                    break;
                }
            }
            if (length >= 0)
            {
                break;
            }
        }

        // No script within the cap; the caller leaves the middle unmapped.
        if (length < 0)
        {
            return null;
        }

        // Back from the end of both sequences: the recorded frontiers tell which diagonal each
        // step came from, which recovers the matched lines themselves.
        var pairs = new List<KeyValuePair<int, int>>();
        var x0 = aLen;
        var y0 = bLen;
        for (var d = length; d > 0 && (x0 > 0 || y0 > 0); d--)
        {
            var frontier = trace[d];
            // The round-d frontier has 2d + 1 entries, with diagonal 0 at index d.
            var roundOffset = frontier.Length / 2;
            var k = x0 - y0;
            int prevK;
            if (k == -d || (k != d && frontier[roundOffset + k - 1] < frontier[roundOffset + k + 1]))
            {
                prevK = k + 1;
            }
            else
            {
                prevK = k - 1;
            }
            var prevX = frontier[roundOffset + prevK];
            var prevY = prevX - prevK;

            // The snake this round ended on, walked back to the point its predecessor reached.
            while (x0 > prevX && y0 > prevY)
            {
                x0--;
                y0--;
                pairs.Add(new KeyValuePair<int, int>(aStart + x0, bStart + y0));
            }
            x0 = prevX;
            y0 = prevY;
        }
        // The snake that round 0 followed from (0, 0).
        while (x0 > 0 && y0 > 0)
        {
            x0--;
            y0--;
            pairs.Add(new KeyValuePair<int, int>(aStart + x0, bStart + y0));
        }
        // Pairs come out from the end backwards; the caller writes them into the map, so order
        // does not matter.
        return pairs;
    }
}
