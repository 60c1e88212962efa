using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// Gli appunti per scrivere la descrizione di ogni collegamento (→ ADR-61).
/// Il motore che fa le domande ai modelli chiama questi, che decidono cosa va
/// scritto e se serve. Tutto qui e' funzione pura e prova a fondo (→ I10), cosi'
/// il comando sotto non si mette a decidere nulla da solo.
///
///  - FactHash / PromptVersion: la descrizione e' cambiata se cambiano i FATTI sul
///    collegamento o la domanda che le si fa. CONSULTATO PRIMA: puo' finire che una
///    riga sotto non si chieda proprio.
///  - La lingua viene scelta dal CHIAMANTE e non entra in nessuna delle due
///    impronte: la stessa riga serve in entrambe le lingue → ADR-59.
public static class CodeLinkDocs
{
    // Righe di intorno del punto su cui si deposita la descrizione.
    public const int ContextLines = 4;

    // Un punto = un punto di collegamento di una regola, ossia (file, riga).
    // Ordinamento per chiave, cosi' la domanda al modello e le righe che scrive
    // sono sempre le stesse: memoria e record dipendono dall'ordine.
    public static List<(string File, int Line, List<ScriptEdge> Links)> Points(CodeScript ruleScript)
        => ruleScript.Edges.Where(e => e.Path != null && e.Line.HasValue)
            .GroupBy(e => (e.Path!, e.Line!.Value))
            .OrderBy(g => g.Key.Item1, StringComparer.Ordinal).ThenBy(g => g.Key.Item2)
            .Select(g => (g.Key.Item1, g.Key.Item2, g.ToList())).ToList();

    // Impronta dei fatti del punto, quelli che si mandano al modello: il testo
    // della riga in cui sta e i suoi collegamenti. Il testo della riga e'
    // normalizzato negli spazi, per non rifare la descrizione per un'indentazione.
    public static string FactHash(string lineText, IEnumerable<ScriptEdge> edges)
        => CodeBodyHash.Hash(Regex.Replace(lineText ?? string.Empty, @"\s+", " ").Trim() + "\n"
            + string.Join("\n", edges.Select(e => $"{e.SourceId}>{e.Relation}>{e.TargetId}").Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)));

    // Impronta della domanda fatta al modello: cambia se cambia la domanda,
    // cioe' cio' che fissa che risposta ci si aspetta.
    public static string PromptVersion(string describe) => CodeBodyHash.Hash("link-doc-1\n" + describe.Trim());

    // Il codice attorno a ogni punto, numerato, con il punto marcato.
    public static string Excerpt(IReadOnlyList<string> lines, int line)
    {
        int from = Math.Max(1, line - ContextLines), to = Math.Min(lines.Count, line + ContextLines);
        var sb = new System.Text.StringBuilder();
        // Line numbers are 1-based, hence lines[l - 1]; " > " and the three spaces have the same
        // width, so the marked line stays aligned with the others.
        for (int l = from; l <= to; l++) sb.Append(l).Append(l == line ? " > " : "   ").Append(lines[l - 1]).Append('\n');
        return sb.ToString();
    }

    // Perche' un punto va ripreso. null: il suo documento dice gia' la cosa giusta.
    public static string? Why(ScriptLinkDoc? existing, string factHash, string promptVersion)
        => existing == null ? "missing"
         : existing.FactHash != factHash || existing.PromptVersion != promptVersion ? "changed" : null;

    // La domanda che si fa al modello. Un punto dopo l'altro, cosi' la risposta e'
    // agganciabile: righe JSON con la chiave del punto.
    public static string BuildPrompt(CodeEnrichmentRule rule, IReadOnlyList<CodeLinkPoint> points, string language)
    {
        // Only "it" and "en" are accepted, and any other value throws before any of the question
        // is built.
        string lang = language switch { "it" => "italiano", "en" => "inglese (English)",
            _ => throw new ArgumentException(UiText.Say($"Lingua delle descrizioni '{language}' non prevista: it oppure en.", $"Description language '{language}' not supported: it or en."), nameof(language)) };
        var sb = new System.Text.StringBuilder();
        sb.Append("Descrivi dei collegamenti nel grafo del codice. Una regola del progetto li ha trovati nel sorgente:\n");
        sb.Append("REGOLA ").Append(rule.Id).Append(": ").Append(rule.Description.Trim()).Append("\n\n");
        sb.Append("DOMANDA, da rispondere per OGNI punto: ").Append(rule.Describe.Trim()).Append("\n\n");
        sb.Append("Rispondi solo con quello che si vede nelle righe date; se qualcosa non si vede, dillo invece di supporlo.\n");
        sb.Append("Lingua: ").Append(lang).Append(". Una o due frasi per punto.\n\n");
        foreach (var p in points)
        {
            sb.Append("=== PUNTO ").Append(p.Key).Append(" ===\n");
            foreach (var l in p.Links) sb.Append("collegamento: ").Append(l).Append('\n');
            sb.Append(p.Excerpt).Append('\n');
        }
        sb.Append("Formato della risposta: SOLO righe JSON, una per punto, senza altro testo:\n");
        sb.Append("{\"point\": \"<file>:<riga> come sopra\", \"summary\": \"la risposta\"}\n");
        return sb.ToString();
    }

    // La risposta del modello, letta punto per punto. Un punto che non era nella
    // domanda e' rifiutato, come una risposta vuota o una riga JSON non valida.
    public static List<(string Key, string Summary)> ParseAnswer(string? answer, IReadOnlyList<CodeLinkPoint> points, out List<string> rejected)
    {
        // Keys must match exactly, with ordinal comparison, the PUNTO keys written by BuildPrompt.
        var asked = points.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        var kept = new List<(string, string)>();
        rejected = new List<string>();
        // A null answer yields no kept points and no rejections.
        foreach (var ln in (answer ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            string t = ln.Trim();
            // Lines that do not open with a brace, such as prose or code fences around the JSON,
            // are skipped without being counted as rejected.
            if (!t.StartsWith("{", StringComparison.Ordinal)) continue;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(t);
                string? key = doc.RootElement.TryGetProperty("point", out var pe) && pe.ValueKind == System.Text.Json.JsonValueKind.String ? pe.GetString() : null;
                string? summary = doc.RootElement.TryGetProperty("summary", out var se) && se.ValueKind == System.Text.Json.JsonValueKind.String ? se.GetString()?.Trim() : null;
                // A missing or non-string "point" gives a null key, which is rejected here with an
                // empty name in the message.
                if (key == null || !asked.Contains(key)) { rejected.Add(UiText.Say($"punto «{key}» non chiesto", $"point «{key}» not asked")); continue; }
                if (string.IsNullOrEmpty(summary)) { rejected.Add(UiText.Say($"{key}: risposta vuota", $"{key}: empty answer")); continue; }
                // A point answered on two lines is kept twice, since nothing here removes repeated
                // keys.
                kept.Add((key, summary));
            }
            catch (System.Text.Json.JsonException ex) { rejected.Add(UiText.Say("riga JSON non valida: ", "invalid JSON line: ") + ex.Message); }
        }
        return kept;
    }
}
