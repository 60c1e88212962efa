using System.Text.RegularExpressions;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.Ocr;

/// What the reader should reason from: the section of the document the image
/// sits in, with the place of the image marked, and the document's headings.
/// The code-block mask keeps markdown inside code from being read as headings.
public static class DocumentContext {
    public const int MaxSectionChars = 12000;
    /// <summary>
    /// A `#` must be followed by a space or tab and text, so `#tag` is not a heading.
    /// </summary>
    private static readonly Regex Heading = new(@"^(#{1,6})[ \t]+\S.*$", RegexOptions.Multiline);

    public static (string Outline, string Section) Of(string markdown, DocumentImage image) {
        var code = MarkdownCodeRegions.Of(markdown);
        var headings = Heading.Matches(markdown).Cast<Match>().Where(match => !code.IsCode(match.Index)).ToList();
        // the most recent heading before the image decides what is beside it
        var previous = headings.LastOrDefault(heading => heading.Index < image.Start);
        int start = previous?.Index ?? 0;
        // With no heading before the image, the level is 0, no heading qualifies as the end, and
        // the section runs to the end of the document.
        int level = previous?.Groups[1].Length ?? 0;
        // the section runs until a heading of the same or a higher level
        int end = headings.FirstOrDefault(heading => heading.Index > image.Start && heading.Groups[1].Length <= level)?.Index
                  ?? markdown.Length;
        bool trimmed = false;
        if (end - start > MaxSectionChars) {
            // a section this long is too big to be the context of the image:
            // take only the fragment around it, without leaving the section.
            trimmed = true;
            // For example, with the image at 20000 and length 100, the kept range is at most 14000
            // to 26100.
            start = Math.Max(start, image.Start - MaxSectionChars / 2);
            end = Math.Min(end, image.Start + image.Length + MaxSectionChars / 2);
        }
        // The marker takes the place of the image text itself. Both Substring calls throw if the
        // image range lies outside the section.
        string section = markdown.Substring(start, image.Start - start) + "[THE IMAGE IS HERE]" +
                         markdown.Substring(image.Start + image.Length, end - image.Start - image.Length);
        if (trimmed) { section = "(the section is long: this is only the part around the image)\n" + section; }

        // every heading of the document, in order
        string outline = string.Join("\n", headings.Select(heading => heading.Value.TrimEnd()));
        return (outline, section.Trim());
    }
}
