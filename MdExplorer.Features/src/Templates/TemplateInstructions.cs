using System.Text.RegularExpressions;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Templates;

/// <summary>
/// <para>IT – I blocchi markdown della metodologia nel CLAUDE.md del progetto. Il blocco
/// <c>&lt;!-- mde-template:… --&gt;</c> è una zona: chi installa la sostituisce con quello del
/// template installato, chi è adottato non la tocca — le righe sotto restano dell'utente
/// (Decisione 6 del Trono).</para>
/// <para>EN – The markdown blocks of the methodology in the project CLAUDE.md. The
/// <c>&lt;!-- mde-template:… --&gt;</c> block is a zone: install replaces it with the one of
/// the installed template, adoption does not touch it — the lines below stay the user's
/// (Decision 6 of the Throne).</para>
/// </summary>
public static class TemplateInstructions
{
    /// <summary>
    /// <para>IT – La riga che apre il blocco.</para>
    /// <para>EN – The line that opens the block.</para>
    /// </summary>
    public static string Start(string id) => $"<!-- mde-template:{id} -->";

    /// <summary>
    /// <para>IT – La riga che chiude il blocco.</para>
    /// <para>EN – The line that closes the block.</para>
    /// </summary>
    public static string End(string id) => $"</mde-template:{id} -->".Replace("</mde-template", "<!-- /mde-template");

    /// <summary>
    /// <para>IT – Mette nel testo il blocco della metodologia: se c'è già un blocco con quella
    /// <paramref name="id"/> lo sostituisce (il resto del file non si tocca), se no lo aggiunge
    /// in fondo. Un blocco rotto — una marca senza l'altra — non si aggiusta in silenzio.</para>
    /// <para>EN – Puts the block of the methodology in the text: if there is already a block
    /// with that <paramref name="id"/> it replaces it (the rest of the file is not touched),
    /// otherwise it adds it at the end. A broken block — one mark without the other — is not
    /// repaired in silence.</para>
    /// </summary>
    public static string Apply(string text, string id, string instructions)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("id is required", nameof(id));
        text ??= string.Empty;
        // A single CRLF anywhere makes the whole block CRLF, so the inserted lines match the
        // file's existing ending.
        var eol = text.Contains("\r\n") ? "\r\n" : "\n";
        // Newlines at both ends of the instructions are dropped so the marks sit right next to the
        // body: "\nrule\n" becomes "rule".
        var body = (instructions ?? string.Empty).Replace("\r\n", "\n").Trim('\n').Replace("\n", eol);
        var block = Start(id) + eol + body + eol + End(id);

        // The marks are literal text, and escaping stops their characters from being read as a
        // pattern. Only this id's marks are counted, so blocks of other ids are left alone.
        var starts = Regex.Matches(text, Regex.Escape(Start(id))).Count;
        var ends = Regex.Matches(text, Regex.Escape(End(id))).Count;

        if (starts == 0 && ends == 0)
        {
            // An empty file gets just the block and a final line ending.
            if (text.Length == 0) return block + eol;
            // Leaves exactly one blank line before the block: "x\n" gets one more "\n", "x" gets
            // two, "x\n\n" gets none.
            var gap = text.EndsWith(eol + eol) ? "" : text.EndsWith(eol) ? eol : eol + eol;
            return text + gap + block + eol;
        }

        var i = text.IndexOf(Start(id), StringComparison.Ordinal);
        var j = text.IndexOf(End(id), StringComparison.Ordinal);
        // Needs exactly one start, exactly one end, and the end after the start. Otherwise it
        // throws, and the caller's text is not changed.
        if (starts != 1 || ends != 1 || j < i)
            throw new InvalidOperationException(UiText.Say(
                $"Il blocco della metodologia '{id}' non è intero: serve una riga {Start(id)} e, dopo, una riga {End(id)}. Correggilo a mano e riprova.",
                $"The block of methodology '{id}' is not whole: it needs a line {Start(id)} and, after it, a line {End(id)}. Fix it by hand and try again."));
        // Replaces everything from the first character of the start mark to the last of the end
        // mark. All text outside, including the line ending after the end mark, stays as it was.
        return text[..i] + block + text[(j + End(id).Length)..];
    }
}
