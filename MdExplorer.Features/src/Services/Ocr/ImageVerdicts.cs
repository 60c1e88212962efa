using System.Text.RegularExpressions;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// One image found in a document, where it is, as character offsets into the
/// document's text.
/// </summary>
public sealed class DocumentImage
{
    /// <summary>
    /// For a standalone image, Start and Length cover the whole line from its first char to its
    /// last non-blank one, emphasis and indentation included. For an inline image they cover only
    /// the match.
    /// </summary>
    public int Start { get; set; }
    public int Length { get; set; }

    /// <summary>The text between the square brackets, as written.</summary>
    public string Alt { get; set; }

    /// <summary>The path between the round brackets, before any title.</summary>
    public string Path { get; set; }

    /// <summary>The image stands alone on its line, bar emphasis around it.</summary>
    public bool Standalone { get; set; }

    /// <summary>The image has been dealt with already: a description under it, or alternative text of its own.</summary>
    public bool Treated { get; set; }
}

/// <summary>
/// What the model says about an image. Five kinds, because five is what changes
/// what is done with it: <c>diagram</c> is from <e>Diagrams in Markdown</e>;
/// <c>text</c> is a picture OF text, transcribed with nothing to redraw;
/// <c>screenshot</c>, <c>photo</c> and <c>decorative</c> are the rest of its
/// taxonomy, and all but the last are described.
/// </summary>
public sealed class ImageVerdict
{
    public const string Diagram = "diagram";
    public const string Screenshot = "screenshot";
    public const string Photo = "photo";
    public const string Decorative = "decorative";

    /// <summary>
    /// A picture that SHOWS text rather than being one: a scan, an image of a
    /// page, a screenshot of a document. There is nothing to redraw and no point
    /// describing what the words already are - the transcription is the whole of
    /// what the picture had to offer.
    /// </summary>
    public const string Text = "text";

    /// <summary>
    /// After Parse this is always one of the five constants, in lower case.
    /// </summary>
    public string Kind { get; set; }

    /// <summary>A short, specific line. Not set for a decoration.</summary>
    public string Title { get; set; }

    /// <summary>Bare PlantUML, already cleaned up: for a diagram only, when one could be made out.</summary>
    public string? PlantUml { get; set; }

    /// <summary>The DESCRIPTION part of the answer, trimmed; for a picture of text, the transcription itself. Not set for a decoration.</summary>
    public string Description { get; set; }

    /// <summary>One line in, the line out; a picture whose answer does not say <c>KIND:</c> is not in that list at all, and fails here, loudly.</summary>
    public static ImageVerdict Parse(string answer)
    {
        // A null answer becomes empty and then fails on KIND. CRLF is folded to LF so the "$" and
        // "\n" in the patterns match.
        answer = (answer ?? string.Empty).Replace("\r\n", "\n");

        // The first line that holds only "KIND: word" counts. Trailing punctuation such as
        // "diagram." makes it not match.
        var kind = KindLine.Match(answer);
        if (!kind.Success)
            throw new FormatException("manca la riga KIND:");

        var verdict = new ImageVerdict { Kind = kind.Groups[1].Value.ToLowerInvariant() };
        if (verdict.Kind != Diagram && verdict.Kind != Screenshot && verdict.Kind != Photo && verdict.Kind != Decorative && verdict.Kind != Text)
            throw new FormatException($"KIND «{verdict.Kind}» non è fra diagram, text, screenshot, photo, decorative");
        // A decoration returns with Title and Description unset.
        if (verdict.Kind == Decorative)
            return verdict;

        var title = TitleLine.Match(answer);
        if (!title.Success)
            throw new FormatException("manca la riga TITLE:");
        // OneLine takes out square brackets, so the title can later stand as alternative text
        // without closing the brackets early.
        verdict.Title = OneLine(title.Groups[1].Value);

        var paragraph = DescriptionPart.Match(answer);
        // The match runs from "DESCRIPTION:" to the very end of the answer, so anything written
        // after it, a PlantUML block included, becomes part of the description.
        verdict.Description = paragraph.Success ? paragraph.Groups[1].Value.Trim() : string.Empty;
        if (verdict.Description.Length == 0)
            throw new FormatException("manca la parte DESCRIPTION:");
        // A "</details" here would close the folded block that the description is written into.
        if (verdict.Description.IndexOf("</details", StringComparison.OrdinalIgnoreCase) >= 0)
            throw new FormatException("la DESCRIPTION contiene un </details>");

        // A fence anywhere in what is supposed to be a description (a diagram's, or
        // a transcription's)? There are as many fences as there are lines that OPEN
        // one - clean up a closing fence like an opening one, and supposed to be
        // plain text turns into code.
        var fences = Regex.Matches(verdict.Description, @"^\s*```", RegexOptions.Multiline).Count;
        // In a transcription, code blocks are allowed as long as every fence is closed: two fences
        // pass and three fail. In any other kind, a single fence is rejected.
        if (verdict.Kind == Text ? fences % 2 != 0 : fences > 0)
            throw new FormatException(verdict.Kind == Text
                ? "nella trascrizione un blocco di codice resta aperto"
                : "la DESCRIPTION contiene un blocco di codice: deve essere solo testo");

        // A transcription is a text, and that is all of it: there is no PlantUML to
        // look for among its words, and what comes after the DESCRIPTION line is
        // dropped on the floor (WithTranscription would never write it down anyway).
        if (verdict.Kind == Text)
            return verdict;

        // PlantUML is looked for only before DESCRIPTION, since everything after it is
        // description.
        var middle = paragraph.Success ? answer[..paragraph.Index] : answer;
        // A missing block is not an error, and PlantUml stays null. Only the first block is taken.
        var block = PlantumlFence.Match(middle);
        if (block.Success)
        {
            var plantUml = block.Groups[1].Value.Trim();
            // The text must begin with "@start" and contain "@end" somewhere after the trim.
            if (!plantUml.StartsWith("@start", StringComparison.Ordinal) || !plantUml.Contains("@end"))
                throw new FormatException("il blocco plantuml deve andare da @startuml a @enduml");
            // Three backticks inside would end the plantuml fence early once the diagram is
            // written into the note.
            if (plantUml.Contains("```"))
                throw new FormatException("il diagramma contiene tre backtick di fila");
            verdict.PlantUml = plantUml;
        }

        return verdict;
    }

    /// <summary>
    /// For example, "A [b]\n  c" becomes "A b c".
    /// </summary>
    internal static string OneLine(string text) => Regex.Replace((text ?? string.Empty).Replace("[", string.Empty).Replace("]", string.Empty), @"\s+", " ").Trim();

    private static readonly Regex KindLine = new(@"^\s*KIND:\s*(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex TitleLine = new(@"^\s*TITLE:\s*(.+?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex DescriptionPart = new(@"^\s*DESCRIPTION:\s*(.*)\z", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
    /// <summary>
    /// Longer fences are accepted. The lazy match ends at the first closing fence that comes after
    /// a newline.
    /// </summary>
    private static readonly Regex PlantumlFence = new(@"```+\s*plantuml\s*\n(.*?)\n\s*```+", RegexOptions.IgnoreCase | RegexOptions.Singleline);
}

/// <summary>
/// Where the images are in a document, and what writing their descriptions back
/// looks like. Pure text work, so it is testable without a model or a screen.
/// </summary>
public static class DocumentImageTidy
{
    // Alt text may run over lines, but not across a blank line; a quoted title
    // after the path is allowed and left out of the path.
    private static readonly Regex Image = new(@"!\[(?<alt>(?:[^\]\r\n]|\r?\n(?!\s*\r?\n)){0,1000})\]\((?<path>[^)\s]+)(?:\s+""[^""\r\n]*"")?\)", RegexOptions.Compiled);

    /// <summary>
    /// The images of <paramref name="markdown"/>, in the order they come, each
    /// marked as treated when a <c>&lt;details&gt;</c> already goes with it. An
    /// image already followed by one is the model's own work from a previous
    /// description - leaving it alone is what makes a second run of the same
    /// request safe.
    /// </summary>
    public static IReadOnlyList<DocumentImage> Find(string markdown)
    {
        // Code regions are worked out once per call, and an image that starts inside one is
        // skipped.
        var code = MarkdownCodeRegions.Of(markdown);
        var images = new List<DocumentImage>();
        foreach (Match match in Image.Matches(markdown))
        {
            // The pattern allows no spaces and no ")" in a path, so such a path is only found when
            // it is percent-encoded.
            var path = match.Groups["path"].Value;

            // Images in code blocks and in links are text, not pictures.
            if (code.IsCode(match.Index) || path.Contains("://") || path.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                continue;

            // An image ALONE on its line is the block the description goes under;
            // one in the middle of a sentence becomes its alternative text. Knowing
            // which is what lets a Standalone description decide if it has been
            // done already.
            var lineStart = markdown.LastIndexOf('\n', Math.Max(0, match.Index - 1)) + 1; if (match.Index == 0) lineStart = 0;
            // This is the end of the image's line, or the end of the text when the image sits on
            // the last line.
            var rawLineEnd = markdown.IndexOf('\n', match.Index + match.Length);
            if (rawLineEnd < 0) rawLineEnd = markdown.Length;

            var before = markdown[lineStart..match.Index];
            var after = markdown[(match.Index + match.Length)..rawLineEnd];
            // Up to three emphasis chars may stand on each side, and up to three leading spaces;
            // Markdown reads four spaces as a code block. For example, "  **![a](b.png)**" is
            // standalone.
            var standalone = OnlyEmphasis(before) && OnlyEmphasis(after) && before.Length - before.TrimStart(' ').Length <= 3;

            // Treated also catches the image that sits under a "<summary>" line, that is, the
            // original that WithDiagram and WithDiagramFromDescription fold away. This keeps a
            // second run from tidying it again.
            images.Add(new DocumentImage
            {
                Start = standalone ? lineStart : match.Index,
                Length = standalone ? markdown[lineStart..rawLineEnd].TrimEnd().Length : match.Length,
                Alt = match.Groups["alt"].Value,
                Path = path,
                Standalone = standalone,

                // A description already sits under a standalone image (the
                // <details> that follows). An image with ALTERNATIVE TEXT in the
                // middle of a sentence keeps its words in its own `[alt]` - those
                // words are the description, already where they should be.
                Treated = standalone
                    ? NextLine(markdown, rawLineEnd).StartsWith("<details", StringComparison.OrdinalIgnoreCase)
                      || PreviousLine(markdown, lineStart).StartsWith("<summary", StringComparison.OrdinalIgnoreCase)
                    : match.Groups["alt"].Value.Trim().Length > 0
            });
        }

        return images;
    }

    /// <summary>Emphasis is the only decoration a picture can carry on its line; anything else is text.</summary>
    private static bool OnlyEmphasis(string text)
    {
        // An empty side passes as well, so a bare image on its line is standalone.
        var trimmed = text.Trim();
        return trimmed.Length <= 3
            && trimmed.All(c => c == '*' || c == '_');
    }

    /// <summary>How many pictures carry their description as alternative text instead - fine, already handled.</summary>
    public static int InlineWithAlternativeText(string markdown)
        => Find(markdown).Count(image => !image.Standalone && image.Treated);

    /// <summary>
    /// The PlantUML goes in a fenced block where the image stood, and the original
    /// image is tucked away under it, so a reader who wants it can open it but its
    /// size no longer dominates the note.
    /// </summary>
    public static string WithDiagram(string markdown, DocumentImage image, ImageVerdict verdict)
    {
        RequireStandalone(image);

        // The image is put right after the summary line. That is what Find later reads as already
        // treated.
        var block = "```plantuml\n" + verdict.PlantUml + "\n```\n\n"
            + "<details>\n<summary>" + UiText.Say("Immagine originale", "Original image") + "</summary>\n\n"
            + ImageText(image, verdict) + "\n\n</details>";

        return Replace(markdown, image, block);
    }

    /// <summary>
    /// A diagram the image would not give up on but the model could still read
    /// and put back together: the PlantUML it produced, and the description it
    /// gave alongside consulting the document. What is left to check is said in
    /// plain sight, above the diagram, before the diagram is read as certainty.
    /// The image and the description stay under it, tucked away.
    /// </summary>
    public static string WithDiagramFromDescription(string markdown, DocumentImage image, ImageVerdict verdict, IReadOnlyList<string>? toCheck)
    {
        RequireStandalone(image);

        // Each item goes through OneLine, so a multi-line doubt cannot break out of the one-line
        // quote.
        var note = toCheck == null || toCheck.Count == 0
            ? string.Empty
            : "> **" + UiText.Say(
                "Schema ricostruito dalla descrizione dell'immagine, da controllare",
                "Diagram rebuilt from the description of the image, to be checked") + ":** "
              + string.Join("; ", toCheck.Select(ImageVerdict.OneLine)) + ".\n\n";

        var block = note + "```plantuml\n" + verdict.PlantUml + "\n```\n\n"
            + "<details>\n<summary>" + UiText.Say("Immagine originale e descrizione", "Original image and description") + "</summary>\n\n"
            + ImageText(image, verdict) + "\n\n" + verdict.Description + "\n\n</details>";

        return Replace(markdown, image, block);
    }

    /// <summary>
    /// Nothing of the image's can be trusted as a diagram - the renderer could not
    /// draw it, and what the model managed does not draw either, for whatever
    /// reason: its new words go where what is left of it is SAID, in the safer,
    /// normal order, with the PlantUML sitting next to them. One <c>&lt;details&gt;</c>
    /// for the whole of the leftover, with both parts inside as separate, clearly
    /// labelled blocks - nothing is crammed into what should be one code block
    /// just to avoid showing it.
    /// </summary>
    public static string WithDescriptionAndBrokenDiagram(string markdown, DocumentImage image, ImageVerdict verdict)
    {
        RequireStandalone(image);

        // The PlantUML is fenced as text, so the renderer shows it as source instead of trying to
        // draw it.
        var block = ImageText(image, verdict) + "\n\n"
            + "<details>\n<summary>" + UiText.Say("Descrizione dell'immagine", "Image description") + "</summary>\n\n"
            + verdict.Description + "\n\n"
            + "**" + UiText.Say("Schema PlantUML che non si disegna, da correggere a mano", "PlantUML diagram that does not draw, to be fixed by hand") + "**\n\n"
            + "```text\n" + verdict.PlantUml + "\n```\n\n</details>";

        return Replace(markdown, image, block);
    }

    public static string WithDescription(string markdown, DocumentImage image, ImageVerdict verdict)
    {
        RequireStandalone(image);

        // The <details> follows the image with only a blank line between them. On the next run,
        // NextLine finds it and marks the image treated.
        var block = ImageText(image, verdict) + "\n\n"
            + "<details>\n<summary>" + UiText.Say("Descrizione dell'immagine", "Image description") + "</summary>\n\n"
            + verdict.Description + "\n\n</details>";

        return Replace(markdown, image, block);
    }

    /// <summary>An image that is really text is descriptively useless: the reader wanted the WORDS, so they go under the picture, folded.</summary>
    public static string WithTranscription(string markdown, DocumentImage image, ImageVerdict verdict)
    {
        RequireStandalone(image);

        // The text goes next to the picture, folded, and the picture stays
        // clickable.
        var block = ImageText(image, verdict) + "\n\n"
            + "<details>\n<summary>" + UiText.Say("Testo dell'immagine", "Text of the image") + "</summary>\n\n"
            + verdict.Description + "\n\n</details>";

        return Replace(markdown, image, block);
    }

    /// <summary>A picture that is part of a sentence cannot take a block of its own: its place goes to the text it carries.</summary>
    public static string WithAlternativeText(string markdown, DocumentImage image, ImageVerdict verdict)
        => markdown[..image.Start] + ImageText(image, verdict) + markdown[(image.Start + image.Length)..];

    private static string Replace(string markdown, DocumentImage image, string block)
    {
        var imageEnd = image.Start + image.Length;
        // This is the newline after the image's line. It is -1 when the image ends the text, and
        // then nothing is added.
        var end = markdown.IndexOf('\n', imageEnd);
        // Only the line right after counts here. When it holds text, one extra newline leaves a
        // blank line after "</details>", so the text below is not drawn into the HTML block.
        var followedBySomething = end >= 0 && NextLine(markdown, end, onlyAdjacent: true).Length > 0;

        return markdown[..image.Start] + block + (followedBySomething ? "\n" : string.Empty) +
               markdown[imageEnd..];
    }

    /// <summary>The image as Markdown: its own alternative text, or the model's title when it had none.</summary>
    private static string ImageText(DocumentImage image, ImageVerdict verdict)
    {
        // The image already carries the text that describes it. Treat the document
        // as authoritative: reuse that text instead of replacing it with a derived
        // title, so the same information never appears twice in slightly different
        // words.
        var alt = image.Alt.Trim().Length > 0 ? Regex.Replace(image.Alt.Trim(), @"\s+", " ") : ImageVerdict.OneLine(verdict.Title);

        // The path is written as it was, but a quoted title after it is not carried over.
        return "![" + alt + "](" + image.Path + ")";
    }

    private static void RequireStandalone(DocumentImage image)
    {
        // InlineWithAlternativeText is the split; a block next to an inline image
        // is a bug in the caller, not a user mistake.
        if (!image.Standalone)
            throw new InvalidOperationException("DocumentImageTidy: a block can only be placed next to an image that stands alone on its line.");
    }

    /// <summary>The next line with any text on it, trimmed, or nothing at the end of the document.</summary>
    private static string NextLine(string markdown, int lineEnd, bool onlyAdjacent = false)
    {
        // lineEnd is the index of a newline, or the text length. With onlyAdjacent the line right
        // after is returned even when it is blank.
        for (var from = lineEnd; from < markdown.Length;)
        {
            var start = from + 1;
            if (start >= markdown.Length) return string.Empty;

            var end = markdown.IndexOf('\n', start);
            if (end < 0) end = markdown.Length;

            var line = markdown[start..end].Trim();
            if (line.Length > 0 || onlyAdjacent) return line;
            from = end;
        }

        return string.Empty;
    }

    /// <summary>The previous line with any text on it, trimmed, or nothing at the start of the document.</summary>
    private static string PreviousLine(string markdown, int lineStart)
    {
        // lineStart - 1 is the newline that ends the previous line. Blank lines are skipped going
        // backwards.
        var end = lineStart - 1;
        while (end > 0)
        {
            var start = markdown.LastIndexOf('\n', end - 1) + 1;
            var line = markdown[start..end].Trim();
            if (line.Length > 0) return line;
            end = start - 1;
        }

        return string.Empty;
    }
}
