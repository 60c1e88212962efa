using MdExplorer.Features.Diagrams;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Ties the pieces together: takes an image that stands alone on its line
/// somewhere in a document, asks the model what it is, and writes the
/// transcription in place. A description goes UNDER the image, wrapped in a
/// <c>&lt;details&gt;</c>.
///
/// There is no network here. The caller chooses how to reach the model; in
/// tests it is a canned answer. That is what keeps this testable without a
/// model running.
/// </summary>
public sealed class DocumentImageTidier
{
    /// <summary>
    /// These are the Outcome half of every TidyAsync result. Redrawn and RedrawnToCheck both mean
    /// PlantUML was written into the note, and the second also means a note of names to check was
    /// put above it.
    /// </summary>
    public const string Redrawn = "plantuml";
    public const string RedrawnToCheck = "plantuml-to-check";
    public const string Described = "described";
    public const string Transcribed = "transcribed";
    public const string Captioned = "captioned";
    public const string Skipped = "skipped";
    public const string Failed = "failed";

    /// <summary>Chars of text either side of the image handed to the model.</summary>
    private const int ContextChars = 600;

    /// <summary>
    /// The comparison ignores case, so ".PNG" counts. Any other extension is Skipped before the
    /// document is read or the model is asked.
    /// </summary>
    private static readonly HashSet<string> ReadableImages = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".webp" };

    private readonly string _documentFullPath;
    private readonly string _projectPath;
    private readonly string _instructions;
    private readonly string _redrawInstructions;
    private readonly Func<string, Task<string>> _ask;
    private readonly PlantumlBlockVerifier _verifier;

    /// <summary>Something to say while the model and the renderer work. A line in
    /// the interface, nothing more.</summary>
    public Action<string>? OnStage { get; set; }

    /// <summary>
    /// This does nothing while OnStage is null. The Italian text comes first and the English
    /// second, as everywhere in UiText.Say.
    /// </summary>
    private void Stage(string italian, string english) => OnStage?.Invoke(UiText.Say(italian, english));

    public DocumentImageTidier(string documentFullPath, string projectPath, string instructions,
        string redrawInstructions, Func<string, Task<string>> ask, PlantumlBlockVerifier verifier)
    {
        _documentFullPath = documentFullPath;
        _projectPath = projectPath;
        _instructions = instructions;
        _redrawInstructions = redrawInstructions;
        _ask = ask;
        _verifier = verifier;
    }

    /// <summary>The images of <paramref name="markdown"/>, left to right, left alone. BY PATH, so a URL that only changes its query string does not count as already done.</summary>
    public static List<string> PendingImages(string markdown)
        => DocumentImageTidy.Find(markdown).Where(image => !image.Treated).Select(image => image.Path).Distinct().ToList();

    /// <summary>
    /// Tidies the image that <paramref name="imagePath"/> names, as it is written
    /// in the document. Returns what the file says, and WHAT WAS DONE, in plain.
    /// </summary>
    /// <remarks>
    /// Fails only when something is genuinely wrong (no image in the document, no
    /// file at <paramref name="imagePath"/>). A picture that is not usable
    /// as it is says that in the reply, and leaves the document alone.
    /// </remarks>
    public async Task<(string Outcome, string Detail)> TidyAsync(string imagePath, CancellationToken ct = default)
    {
        // A path outside the project resolves to null and gets the same "does not exist" reply as
        // a missing file, so the model is never shown it.
        var imageFullPath = ResolveImage(_documentFullPath, _projectPath, imagePath);
        if (imageFullPath == null || !File.Exists(imageFullPath))
            return (Failed, UiText.Say($"il file {imagePath} non c'è.", $"the file {imagePath} does not exist."));

        var extension = Path.GetExtension(imageFullPath);
        if (!ReadableImages.Contains(extension))
            return (Skipped, UiText.Say($"è in un formato che non so guardare ({extension}): la lascio com'è.",
                $"it is in a format I cannot look at ({extension}): I leave it as it is."));

        // This read only feeds the prompt. Every write re-reads the file in WriteAsync, because
        // the awaits on the model leave time for edits.
        var markdown = await File.ReadAllTextAsync(_documentFullPath, ct);
        // The image also counts as gone when it has been treated meanwhile, for instance when a
        // <details> now follows it.
        var image = Pending(markdown, imagePath)
            ?? throw new InvalidOperationException(UiText.Say("nel frattempo è sparita dal documento.",
                "meanwhile it disappeared from the document."));

        var prompt = _instructions
            + "\n\n---- IMAGE ----\nFile: " + imageFullPath
            + "\nAlternative text in the source document: "
            + (image.Alt.Trim().Length > 0 ? image.Alt : "(none)")
            + "\n\n---- TEXT AROUND THE IMAGE ----\n" + Around(markdown, image);

        Stage("Guardo l'immagine…", "Looking at the image…");
        // After two replies out of format this throws InvalidOperationException. Here the
        // exception reaches the caller, whereas the redraw path catches it.
        var (verdict, answer) = await AskAsync(prompt, _ask, ImageVerdict.Parse);

        // A decoration or a sketch to nobody: a description there would be noise.
        if (verdict.Kind == ImageVerdict.Decorative)
            return (Skipped, UiText.Say("è decorativa (un logo o simile): la lascio com'è.",
                "it is decorative (a logo or similar): I leave it as it is."));

        // A picture that sits in the middle of a sentence cannot take a description
        // under it: that would tear the sentence open. It takes the text it carries
        // instead, where a reader who cannot see it can still understand the line.
        if (!image.Standalone)
        {
            // This test comes after the decorative one and before any kind test. Every inline
            // picture that is not decorative gets alternative text, whatever kind it is, even a
            // diagram or a picture of text.
            await WriteAsync(_documentFullPath, imagePath,
                (text, current) => DocumentImageTidy.WithAlternativeText(text, current, verdict), ct);
            return (Captioned, UiText.Say(
                $"sta in mezzo al testo, le ho dato il testo alternativo «{verdict.Title}».",
                $"it sits inside the text, I gave it the alternative text \"{verdict.Title}\"."));
        }

        // The rest of the image, where the picture SHOWS text rather than being it:
        // a scan, an image of a page. There is nothing to redraw and no point in
        // describing it - the words are what is wanted, so the model's
        // transcription goes under the image, folded.
        if (verdict.Kind == ImageVerdict.Text)
        {
            await WriteAsync(_documentFullPath, imagePath,
                (text, current) => DocumentImageTidy.WithTranscription(text, current, verdict), ct);
            return (Transcribed, UiText.Say(
                $"«{verdict.Title}» è un'immagine di testo: l'ho trascritta sotto l'immagine, ripiegata.",
                $"\"{verdict.Title}\" is an image of text: I transcribed it under the image, folded."));
        }

        if (verdict.Kind == ImageVerdict.Diagram)
        {
            // The model's own rendering first, when it gave one. A description can
            // follow it, always.
            PlantumlVerification? check = null;
            if (verdict.PlantUml != null)
            {
                Stage("È uno schema: verifico che il PlantUML si disegni…",
                    "It is a diagram: checking that the PlantUML draws…");
                // check stays null when the answer had no PlantUML. The ToolUnavailable test below
                // is then false, and the code goes on to the redraw from the description.
                check = await VerifyAsync(_verifier, verdict.PlantUml, ct);

                // A correction is asked only when the renderer was reached and reported problems.
                // An unreachable renderer gets no second ask.
                if (check.ToolUnavailable == null && check.HasProblems)
                {
                    // It was checked but did not draw: one chance to correct
                    // it, showing exactly what the check said.
                    Stage("Non si disegna: chiedo una correzione…", "It does not draw: asking for a correction…");
                    // AskAsync can retry once more on format, so this path makes at most four
                    // calls to the model: two for the first look and two for the correction.
                    var corrected = await AskAsync(prompt
                        + "\n\n---- YOUR PREVIOUS ANSWER ----\n" + answer
                        + "\n\n---- CHECK ----\n" + check.ForModel()
                        + "\n\nAnswer again, in the same format, with the diagram corrected.", _ask,
                        ImageVerdict.Parse);

                    // A correction that changes the kind or drops the PlantUML is ignored. verdict
                    // and check keep the first attempt, and the code falls through as if
                    // uncorrected.
                    if (corrected.Verdict.Kind == ImageVerdict.Diagram && corrected.Verdict.PlantUml != null)
                    {
                        // The whole verdict is replaced, so the title and the description also
                        // come from the corrected answer.
                        verdict = corrected.Verdict;
                        check = await VerifyAsync(_verifier, verdict.PlantUml, ct);
                    }
                }

                // Only PlantUML that the renderer actually checked and passed is written as a
                // diagram.
                if (check.ToolUnavailable == null && !check.HasProblems)
                {
                    await WriteAsync(_documentFullPath, imagePath,
                        (text, current) => DocumentImageTidy.WithDiagram(text, current, verdict), ct);

                    return (Redrawn, UiText.Say(
                        $"«{verdict.Title}» è uno schema: l'ho ridisegnato in PlantUML. L'originale resta sotto, ripiegata.",
                        $"\"{verdict.Title}\" is a diagram: I redrew it in PlantUML. The original stays below, folded."));
                }
            }

            // The renderer could not be reached to check the diagram: the
            // description goes under the image, and the reply says why.
            if (check?.ToolUnavailable != null)
            {
                await WriteAsync(_documentFullPath, imagePath,
                    (text, current) => DocumentImageTidy.WithDescription(text, current, verdict), ct);
                return (Described, UiText.Say(
                    $"è uno schema, ma non ho potuto verificare il PlantUML ({check.ToolUnavailable})",
                    $"it is a diagram, but I could not check the PlantUML ({check.ToolUnavailable})")
                    + DescriptionBelow());
            }

            // ---- good PlantUML not available: redraw from the description ------
            return await RedrawFromDescriptionAsync(imagePath, markdown, image, verdict, ct);
        }

        // Only Screenshot and Photo reach this point. Decorative, Text and Diagram all return
        // above.
        await WriteAsync(_documentFullPath, imagePath,
            (text, current) => DocumentImageTidy.WithDescription(text, current, verdict), ct);

        return (Described, (verdict.Kind == ImageVerdict.Screenshot
            ? UiText.Say($"«{(verdict.Title)}» è una schermata", $"\"{(verdict.Title)}\" is a screenshot")
            : UiText.Say($"«{(verdict.Title)}» è una foto o un disegno", $"\"{(verdict.Title)}\" is a photo or a drawing"))
            + DescriptionBelow());
    }

    /// <summary>
    /// The line that closes every path where what is left is a description,
    /// put under the picture, tucked away. What "under the picture" alone would
    /// not say is folded away by the renderer, so the reply says it instead -
    /// here, once, in two voices.
    /// </summary>
    private static string DescriptionBelow() => UiText.Say(
        ": ho messo la descrizione sotto l'immagine, ripiegata.",
        ": I put the description under the image, folded.");

    /// <summary>
    /// A diagram the image itself would not give up but the model can still
    /// describe: the description the model already wrote (in
    /// <paramref name="seen"/>) is corrected against what the document says,
    /// and THAT is what is drawn - the same PlantUML-or-nothing rules, the same
    /// check that throws out names the description never gave, handed back for a
    /// second go when there is one. Whatever comes out, the image and the
    /// description stay under it, tidied away together.
    /// </summary>
    private async Task<(string Outcome, string Detail)> RedrawFromDescriptionAsync(
        string imagePath, string markdown, DocumentImage image, ImageVerdict seen, CancellationToken ct)
    {
        // The code arrives here when the first answer had no PlantUML, or when its PlantUML still
        // failed the check after one correction.
        Stage("Dall'immagine lo schema non esce: lo ridisegno dalla descrizione, leggendo il capitolo del documento…",
            "The diagram does not come out of the image: redrawing it from the description, reading the section of the document…");

        // It sees the description of the image, the whole document's outline, and
        // the chapter of it where the image is. Nothing else: in particular no
        // other image - they are tidied one by one, in the order the reader meets
        // them.
        var (outline, section) = DocumentContext.Of(markdown, image);

        // No image path goes into this prompt. The model redraws from the first description, the
        // outline and the section alone.
        var prompt = _redrawInstructions
            + "\n\n---- DESCRIPTION OF THE IMAGE ----\nTitle: " + seen.Title + "\n" + seen.Description
            + "\n\n---- DOCUMENT OUTLINE ----\n" + outline
            + "\n\n---- SECTION OF THE DOCUMENT ----\n" + section;

        RedrawVerdict redraw;
        string answer;
        try
        {
            (redraw, answer) = await AskAsync(prompt, _ask, RedrawVerdict.Parse);
        }
        catch (InvalidOperationException ex)
        {
            // The description written is the one from the first look, seen, because the redraw
            // produced nothing usable.
            await WriteAsync(_documentFullPath, imagePath,
                (text, current) => DocumentImageTidy.WithDescription(text, current, seen), ct);
            return (Described, UiText.Say(
                $"«{seen.Title}» è uno schema che non sono riuscito a ridisegnare, nemmeno dalla descrizione ({ex.Message})",
                $"\"{seen.Title}\" is a diagram I could not redraw, not even from the description ({ex.Message})")
                + DescriptionBelow());
        }

        // The redraw, as a verdict on the image it stands for.
        ImageVerdict FromRedraw(RedrawVerdict from) => new()
        {
            Kind = ImageVerdict.Diagram, Title = seen.Title,
            Description = from.Description, PlantUml = from.PlantUml
        };

        // With no PlantUML, the redraw's own description is written. It is the one corrected
        // against the document, under the title from the first look.
        if (redraw.PlantUml == null)
        {
            var described = FromRedraw(redraw);
            await WriteAsync(_documentFullPath, imagePath,
                (text, current) => DocumentImageTidy.WithDescription(text, current, described), ct);
            return (Described, UiText.Say(
                $"«{seen.Title}» è uno schema che in PlantUML non si riproduce, nemmeno dalla descrizione: ho messo sotto l'immagine la descrizione, corretta con il testo del documento, ripiegata.",
                $"\"{seen.Title}\" is a diagram that PlantUML cannot reproduce, not even from the description: I put the description, corrected with the text of the document, under the image, folded."));
        }

        Stage("Verifico che lo schema si disegni…", "Checking that the diagram draws…");
        var check = await VerifyAsync(_verifier, redraw.PlantUml, ct);
        if (check.ToolUnavailable == null && check.HasProblems)
        {
            Stage("Non si disegna: chiedo una correzione…", "It does not draw: asking for a correction…");
            var corrected = await AskAsync(prompt
                + "\n\n---- YOUR PREVIOUS ANSWER ----\n" + answer
                + "\n\n---- CHECK ----\n" + check.ForModel()
                + "\n\nAnswer again, in the same format, with the diagram corrected.", _ask,
                RedrawVerdict.Parse);
            // A correction without PlantUML is dropped, and the first redraw and its check stand.
            if (corrected.Verdict.PlantUml != null)
            {
                redraw = corrected.Verdict;
                check = await VerifyAsync(_verifier, redraw.PlantUml, ct);
            }
        }

        // This is built after any correction, so it carries the final description and PlantUML.
        var result = FromRedraw(redraw);

        // Both an unchecked diagram and one that fails land here. The source is written as a text
        // block, so it is shown and never drawn.
        if (check.ToolUnavailable != null || check.HasProblems)
        {
            // PlantUML cannot have the last word when something is off: the reader
            // gets the description and the PlantUML to hand, each one where it can
            // be a sensible part on its own - not one that half says one diagram
            // and half says the other.
            await WriteAsync(_documentFullPath, imagePath,
                (text, current) => DocumentImageTidy.WithDescriptionAndBrokenDiagram(text, current, result), ct);
            var why = check.ToolUnavailable != null
                ? UiText.Say($"non ho potuto verificare che si disegni ({check.ToolUnavailable})",
                    $"I could not check that it draws ({check.ToolUnavailable})")
                : UiText.Say("non si disegna", "it does not draw");
            return (Described, UiText.Say(
                $"«{seen.Title}» è uno schema: l'ho riscritto in PlantUML dalla descrizione, ma {why}. Sotto l'immagine, ripiegati, trovi la descrizione e il sorgente da correggere a mano.",
                $"\"{seen.Title}\" is a diagram: I rewrote it in PlantUML from the description, but {why}. Under the image, folded, you find the description and the source to fix by hand."));
        }

        // Drawn: the names the diagram uses are checked against what the image and
        // the document said, and what cannot be backed up is said, above the
        // diagram, not banished into the folded part.
        Stage("Confronto i nomi dello schema con la descrizione e il documento…",
            "Comparing the names in the diagram with the description and the document…");
        // The fidelity findings and the model's own Doubts go in one list. An empty list gives
        // Redrawn with no note, and anything in it gives RedrawnToCheck.
        var toCheck = DiagramFidelity.Check(redraw.PlantUml, redraw.Elements, redraw.Relations, redraw.Description, markdown);
        toCheck.AddRange(redraw.Doubts);

        await WriteAsync(_documentFullPath, imagePath,
            (text, current) => DocumentImageTidy.WithDiagramFromDescription(text, current, result, toCheck), ct);

        return toCheck.Count == 0
            ? (Redrawn, UiText.Say(
                $"«{seen.Title}» è uno schema: dall'immagine non ci sono riuscito, l'ho ridisegnato dalla descrizione, aiutandomi con il testo del documento. Immagine e descrizione restano sotto, ripiegate.",
                $"\"{seen.Title}\" is a diagram: I could not do it from the image, I redrew it from the description, with the help of the text of the document. Image and description stay below, folded."))
            : (RedrawnToCheck, UiText.Say(
                $"«{seen.Title}» è uno schema: l'ho ridisegnato dalla descrizione, ma va controllato: {string.Join("; ", toCheck)}. Immagine e descrizione restano sotto, ripiegate.",
                $"\"{seen.Title}\" is a diagram: I redrew it from the description, but it needs checking: {string.Join("; ", toCheck)}. Image and description stay below, folded."));
    }

    /// <summary>Asks, reads the reply, and asks again once if the model ignored the format.</summary>
    private static async Task<(T Verdict, string Answer)> AskAsync<T>(string prompt, Func<string, Task<string>> ask, Func<string, T> parse)
    {
        // Only a FormatException from parse earns a retry. An exception from ask itself goes
        // straight to the caller.
        var answer = await ask(prompt);
        try { return (parse(answer), answer); }
        catch (FormatException missing)
        {
            // The retry carries the rejected answer and the parser's reason, so the model can see
            // what to change.
            answer = await ask(prompt + "\n\n---- YOUR PREVIOUS ANSWER ----\n" + answer
                + "\n\n---- CHECK ----\nThe answer is not in the required format: " + missing.Message
                + ". Answer again, in the required format only.");
            try { return (parse(answer), answer); }
            catch (FormatException again)
            {
                // Two failures become an InvalidOperationException, the one type the redraw path
                // catches.
                throw new InvalidOperationException(UiText.Say(
                    $"il motore ha risposto due volte fuori dal formato chiesto ({again.Message}).",
                    $"the engine answered twice out of the required format ({again.Message})."));
            }
        }
    }

    /// <summary>
    /// The verifier takes labelled Markdown, so the bare PlantUML is fenced as a plantuml block, as
    /// it would sit in a note.
    /// </summary>
    private static Task<PlantumlVerification> VerifyAsync(PlantumlBlockVerifier verifier, string plantUml, CancellationToken ct)
        => verifier.VerifyAsync(new[] { ("la tua risposta", "```plantuml\n" + plantUml + "\n```\n") }, ct);

    /// <summary>Re-reads the file and changes the verdict, writing atomically. The long awaits in between leave room for the user to edit the document, so nothing is changed against older text.</summary>
    private static async Task WriteAsync(string documentFullPath, string imagePath,
        Func<string, DocumentImage, string> change, CancellationToken ct)
    {
        // Offsets are found again in the current text. Offsets from the earlier read could point
        // into text that has since changed.
        var current = await File.ReadAllTextAsync(documentFullPath, ct);
        var image = Pending(current, imagePath)
            ?? throw new InvalidOperationException(UiText.Say("nel frattempo è sparita dal documento.",
                "meanwhile it disappeared from the document."));

        var edited = change(current, image);

        // The temporary file sits next to the document and starts with a dot, with a random part
        // so that parallel writes do not collide.
        var temp = Path.Combine(Path.GetDirectoryName(documentFullPath)!,
            $".{Path.GetFileName(documentFullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllTextAsync(temp, edited, ct);
            // The document is replaced only after the whole new text is on disk, so a write that
            // fails part way leaves the old file as it was.
            File.Move(temp, documentFullPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This only clears up
            // after a failure, and it swallows its own errors so the first exception is the one
            // that surfaces.
            if (File.Exists(temp)) try { File.Delete(temp); } catch { }
        }
    }

    /// <summary>The one image in <paramref name="markdown"/> that this rewrite is going to act on, or nothing when it has been dealt with already.</summary>
    private static DocumentImage? Pending(string markdown, string imagePath)
        => DocumentImageTidy.Find(markdown).FirstOrDefault(image => !image.Treated && image.Path == imagePath);

    /// <summary>The text either side of the image, and a marker where it is.</summary>
    private static string Around(string markdown, DocumentImage image)
    {
        // For example, with Start 100, Length 20 and a 2000-char note, the prompt gets chars 0 to
        // 99, then the marker, then chars 120 to 719.
        var before = Math.Max(0, image.Start - ContextChars);
        var after = Math.Min(markdown.Length, image.Start + image.Length + ContextChars);
        return markdown[before..image.Start] + "[THE IMAGE IS HERE]" + markdown[(image.Start + image.Length)..after];
    }

    /// <summary>
    /// Resolves an image path as a Markdown renderer would: relative to the
    /// document, or to the project root when it starts with <c>/</c>. Returns
    /// <see langword="null"/> when it leads outside the project - an image is part
    /// of the note, so the model never looks beyond it.
    /// </summary>
    private static string? ResolveImage(string documentFullPath, string projectPath, string imagePath)
    {
        // Percent escapes are decoded first, so "a%20b.png" finds the file "a b.png".
        var decoded = Uri.UnescapeDataString(imagePath);
        // A leading slash means the project root. Every leading slash is trimmed, so "//x.png"
        // resolves the same as "/x.png".
        var path = decoded.StartsWith("/", StringComparison.Ordinal)
            ? Path.GetFullPath(Path.Combine(projectPath, decoded.TrimStart('/')))
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(documentFullPath)!, decoded));

        return PathContainment.RelativeOrNull(projectPath, path) == null ? null : path;
    }
}
