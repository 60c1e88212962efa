using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// E-8: la risposta del modello che ridescrive un disegno a partire dalle sue parole.
/// <para>Un disegno a mano libera non ha testo estraibile: le parole che ci sono (nomi di quote,
/// didascalie) da sole non dicono cosa sia. Il modello può risistemarle come elementi legati
/// fra loro — ma ammette anche che non si capisce.</para>
/// <para>Questa è la parte deterministica: legge la DESCRIPTION per il manuale e, se il disegno
/// è capito, il PlantUML.</para>
/// </summary>
public sealed class RedrawVerdict
{
    /// <summary>La descrizione del disegno, per il manuale.</summary>
    public string Description { get; set; }
    /// <summary>Il diagramma ricostruito, o null se la risposta non ne contiene uno.</summary>
    public string PlantUml { get; set; }
    /// <summary>
    /// Filled only by Parse. Both lists are empty on a new instance.
    /// </summary>
    public List<string> Elements { get; } = [];
    public List<(string From, string To)> Relations { get; } = [];
    /// <summary>Le domande sul disegno, lette dalla risposta del modello (una per riga).</summary>
    public List<string> Doubts { get; } = [];

    /// <summary>
    /// Legge la risposta del modello e ne verifica le parti, in particolare il PlantUML.
    /// </summary>
    public static RedrawVerdict Parse(string answer)
    {
        // Normalizing line endings lets the regexes and Split('\n') see one kind of line break.
        answer = (answer ?? string.Empty).Replace("\r\n", "\n");
        var verdict = new RedrawVerdict();

        // PlantUML: deve andare da @startuml a @enduml e non può contenere un ``` al suo interno.
        var fence = PlantumlFence.Match(answer);
        // Without a plantuml fence, PlantUml stays null. A fence that fails either check rejects
        // the whole answer.
        if (fence.Success)
        {
            string block = fence.Groups[1].Value.Trim();
            if (!block.StartsWith("@start", StringComparison.Ordinal) || !block.Contains("@end"))
                throw new FormatException("il blocco plantuml deve andare da @startuml a @enduml");
            if (block.Contains("```"))
                throw new FormatException("il diagramma contiene tre backtick di fila");
            verdict.PlantUml = block;
            // il blocco non è una delle parti: lo si toglie prima di leggere le altre
            answer = answer.Remove(fence.Index, fence.Length);
        }

        // Each part runs from the end of its marker to the next marker. A repeated marker keeps
        // its last text.
        var parts = new Dictionary<string, string>();
        var markers = Marker.Matches(answer);
        for (int i = 0; i < markers.Count; i++)
        {
            int from = markers[i].Index + markers[i].Length;
            int to = i + 1 < markers.Count ? markers[i + 1].Index : answer.Length;
            parts[markers[i].Groups[1].Value] = answer.Substring(from, to - from).Trim();
        }

        // A missing DESCRIPTION and an empty one fail the same way.
        verdict.Description = parts.TryGetValue("DESCRIPTION", out var d) ? d : string.Empty;
        if (verdict.Description.Length == 0) throw new FormatException("manca la parte DESCRIPTION:");
        // un </details> nella descrizione chiuderebbe il blocco a metà nel manuale
        if (verdict.Description.IndexOf("</details", StringComparison.OrdinalIgnoreCase) >= 0)
            throw new FormatException("la DESCRIPTION contiene un </details>");
        // la descrizione va nel manuale come testo: un blocco di codice aperto nella risposta
        // inghiottirebbe tutto il resto e romperebbe il documento
        if (Regex.IsMatch(verdict.Description, @"^\s*```", RegexOptions.Multiline))
            throw new FormatException("la DESCRIPTION contiene un blocco di codice: deve essere solo testo");

        // Items drops blank and "none" lines, so "ELEMENTS: none" also counts as missing and
        // throws.
        verdict.Elements.AddRange(Items(parts, "ELEMENTS"));
        if (verdict.Elements.Count == 0) throw new FormatException("manca l'elenco ELEMENTS: (una riga «- nome» per elemento)");

        // ogni relazione deve avere la forma «A -> B», con entrambi i lati
        foreach (string line in Items(parts, "RELATIONS"))
        {
            // Splits only at the first arrow: "A -> B -> C" gives "A" and "B -> C".
            var ends = line.Split(new[] { "->" }, 2, StringSplitOptions.None);
            if (ends.Length != 2 || ends[0].Trim().Length == 0 || ends[1].Trim().Length == 0)
                throw new FormatException($"in RELATIONS la riga «{line}» non è «- A -> B»");
            verdict.Relations.Add((ends[0].Trim(), ends[1].Trim()));
        }
        // una domanda su più righe resta su una
        verdict.Doubts.AddRange(Items(parts, "DOUBTS").Select(doubt => Regex.Replace(doubt, @"\s+", " ")));
        return verdict;
    }

    /// <summary>
    /// Returns nothing when the part is absent. Bullets and backticks are stripped, so "- `Pump`"
    /// yields "Pump", and "none" is dropped in any case.
    /// </summary>
    private static IEnumerable<string> Items(Dictionary<string, string> parts, string name)
    {
        if (!parts.TryGetValue(name, out string value)) yield break;
        foreach (string raw in value.Split('\n'))
        {
            string line = raw.Trim().TrimStart('-', '*').Trim().Trim('`').Trim();
            if (line.Length > 0 && !line.Equals("none", StringComparison.OrdinalIgnoreCase)) yield return line;
        }
    }

    // Singleline: il '.' attraversa anche gli accapo del blocco plantuml.
    private static readonly Regex PlantumlFence = new Regex(
        @"```+\s*plantuml\s*\n(.*?)\n\s*```+",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Markers count only at the start of a line and only in upper case, so "Description:" is not a
    /// marker.
    /// </summary>
    private static readonly Regex Marker = new Regex(
        @"^[ \t]*(DESCRIPTION|ELEMENTS|RELATIONS|DOUBTS):[ \t]*",
        RegexOptions.Multiline);
}
