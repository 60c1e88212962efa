using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.Ocr;

/// Checks a regenerated diagram against what it is built from. Three things used to
/// slip through silently: an element from the image that did not make it into the
/// diagram, a connection from the image that the diagram does not draw, and a name
/// in the diagram that neither the description nor the document mentions (the model
/// sometimes invents a system out of its training memory).
/// Comparison is case- and punctuation-insensitive, but stays on term boundaries:
/// "oa" does not count as "oauth".
public static class DiagramFidelity {
    private const string Identifier = @"[\p{L}\p{N}_][\p{L}\p{N}_.]*";
    private const string Heads = @"[<>*#|/\\}{]";
    private const string Shaft = @"[-.=~]+(?:\[[^\]\n]*\])?(?:up|down|left|right|u|d|l|r)?[-.=~]*";

    // Quoted labels and bracketed names (components, use cases).
    private static readonly Regex Quoted = new(@"""([^""\n]+)""");
    private static readonly Regex Bracketed = new(@"\[([^\[\]\n]+)\]");
    // An alias can appear directly after the identifier or after the quoted label:
    // `class "Full Display" as Full` and `pool "P1 pool" #palegreen as p1`.
    private static readonly Regex Declaration = new(
        @"^(?:abstract\s+class|participant|actor|boundary|control|entity|database|collections|queue|class|interface|enum|object|component|rectangle|node|cloud|folder|frame|package|usecase|state|artifact|storage|agent|card|file|person|system|container)" +
        @"\s+(?<rest>.+)$", RegexOptions.IgnoreCase);
    private static readonly Regex AliasAfter = new(@"\sas\s+(?<alias>[\p{L}\p{N}_][\p{L}\p{N}_.]*)");
    private static readonly Regex AliasBefore = new(@"(?<alias>[\p{L}\p{N}_][\p{L}\p{N}_.]*)\s+as\s+""");

    // Arrows: heads on either side of a shaft (dashes, dots, `=` or `~`, optionally
    // with a direction or a bracketed style), or a bare shaft of two or more characters.
    private static readonly Regex Arrow = new(
        @"\s*(?:[<>*#|/\\\}\{]+[-.=~]+(?:\[[^\]\n]*\])?(?:up|down|left|right|u|d|l|r)?[-.=~]*[<>*#|/\\\}\{]*" +
        @"|[-.=~]+(?:\[[^\]\n]*\])?(?:up|down|left|right|u|d|l|r)?[-.=~]*[<>*#|/\\\}\{]+" +
        @"|[-=~]{2,}" + "|\\.{2,})\\s*");
    private static readonly Regex Parenthesized = new(@"\(([^()\n]+)\)");

    // Lines that declare no element: styling, titles, notes, directives and comments.
    private static readonly Regex FreeText = new(
        @"^(?:skinparam|title|caption|header|footer|legend|note|end\s*note|hide|show|scale|left\s+to|top\s+to|autonumber|activate|deactivate|return|!|')",
        RegexOptions.IgnoreCase);
    // A mindmap/WBS line: the depth is the number of markers, the text is what is read.
    private static readonly Regex MindmapNode = new(@"^[*+\-]+(?:\[#[^\]]*\])?_?\s+(?<text>.+)$");

    /// `plantUml` is the regenerated PlantUML text; `elements` are the OCR nouns;
    /// `description` and `document` are the two sources the image came with.
    /// Returns the findings, each already written for the reader.
    public static List<string> Check(
        string plantUml, IReadOnlyList<string> elements, IReadOnlyList<(string From, string To)> relations,
        string description, string document) {

        var findings = new List<string>();
        var lines = plantUml.Replace("\r\n", "\n").Split('\n')
            .Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        var (declared, aliases) = Names(lines);
        // The OCR nouns count as a source too, so an element read from the image is never reported
        // as invented. Padding gives the first and last terms the surrounding spaces that the
        // whole-term test needs.
        string known = Padded(description + "\n" + document + "\n" + string.Join("\n", elements));

        // Aliases are author choices and were left out of the names; every other
        // name has to appear as a whole term in one of the sources.
        var inventedNames = declared.Where(name => !known.Contains(" " + Normalize(name) + " "))
            .Distinct().ToList();
        if (inventedNames.Count > 0) {
            findings.Add(UiText.Say(
                "nello schema ci sono nomi che né la descrizione né il documento portano: " + Join(inventedNames),
                "the diagram has names that neither the description nor the document carry: " + Join(inventedNames)
            ));
        }

        // This is the whole text, keywords, titles and notes included, so an element written
        // anywhere counts as drawn.
        string drawn = Padded(plantUml);
        bool RenderedMissing(string element) => !drawn.Contains(" " + Normalize(element) + " ");

        // Distinct compares the raw strings, so "API" and "api" are listed separately.
        var missing = elements.Where(RenderedMissing).Distinct().ToList();
        if (missing.Count > 0) {
            findings.Add(UiText.Say(
                "nello schema mancano: " + Join(missing),
                "the diagram lacks: " + Join(missing)
            ));
        }

        // A line names an element either directly or through an alias whose full name normalizes
        // to that element. For example, `p1 -> db` names "P1 pool" once `p1` is its alias.
        bool NamesThis(string line, string element) {
            string wanted = Normalize(element);
            string padded = Padded(line);
            return padded.Contains(" " + wanted + " ") || aliases.Any(alias =>
                Normalize(alias.Value) == wanted && padded.Contains(" " + Normalize(alias.Key) + " "));
        }

        // linking lines are the real diagram; hub-and-spoke images like the
        // bounded context map have no links at all.
        var linking = lines.Where(line => !FreeText.IsMatch(line) && Arrow.IsMatch(line)).ToList();
        // Elements already reported as missing are left out here, so they never make a line count
        // as a link.
        var present = elements.Where(element => !missing.Contains(element)).ToList();

        // Connections are only checked when at least one line links two of the
        // drawn elements; without such a line there is nothing to compare against.
        bool LinksBothEnds(string line) => present.Count(element => NamesThis(line, element)) >= 2;

        if (linking.Any(LinksBothEnds)) {
            // A connection with a missing end is skipped, since the missing element is already
            // reported.
            var absent = relations
                .Where(relation => !missing.Contains(relation.From) && !missing.Contains(relation.To))
                .Where(relation => !linking.Any(line => NamesThis(line, relation.From) && NamesThis(line, relation.To)))
                .Select(relation => relation.From + " → " + relation.To)
                .Distinct().ToList();
            if (absent.Count > 0) {
                findings.Add(UiText.Say(
                    "nello schema mancano i collegamenti: " + Join(absent),
                    "the diagram lacks the connections: " + Join(absent)
                ));
            }
        }

        return findings;
    }

    /// <summary>
    /// Returns the element names and an alias map. Aliased names are filtered out of the list but
    /// kept as keys for resolving links.
    /// </summary>
    private static (List<string> Names, Dictionary<string, string> Aliases) Names(List<string> lines) {
        var names = new List<string>();
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal); // "p1" → full name
        // Only the first non-blank line decides the diagram type, so `@startmindmap` must come
        // first.
        bool mindmap = lines.Count > 0 && Regex.IsMatch(lines[0], @"^@start(mindmap|wbs)", RegexOptions.IgnoreCase);
        foreach (string line in lines) {
            if (line.StartsWith("@", StringComparison.Ordinal) || FreeText.IsMatch(line)) { continue; }

            if (mindmap) {
                // every node of a mind map or WBS is a name, the root included
                Match node = MindmapNode.Match(line);
                if (node.Success) { names.Add(node.Groups["text"].Value); }
                continue;
            }

            // activity steps: `:label;`
            if (line.StartsWith(":", StringComparison.Ordinal)) {
                // Activity steps can end with any of these terminators, so `:Read file;` gives
                // "Read file".
                names.Add(line[1..].TrimEnd(';', '|', '<', '>', '/', ']', '}').Trim());
                continue;
            }

            // Only a spaced colon starts message text. Text after it is never read as a name.
            int colonIndex = line.IndexOf(" : ", StringComparison.Ordinal);
            string beforeColon = colonIndex >= 0 ? line[..colonIndex] : line;
            // every quoted part is a label and so a name
            var labels = Quoted.Matches(beforeColon).Cast<Match>().Select(match => match.Groups[1].Value).ToList();
            names.AddRange(labels);
            // bracketed names, with the arrows removed first so a style inside an
            // arrow (`-[#red]->`) does not count
            string beforeBracket = Quoted.Replace(beforeColon, " ");
            // Arrows are removed from the text that the bracketed names are taken from.
            names.AddRange(Bracketed.Matches(Arrow.Replace(beforeBracket, " ")).Cast<Match>().Select(match => match.Groups[1].Value));

            Match declaration = Declaration.Match(beforeColon);
            // the name is the label, else a bracketed or parenthesised name
            // (`database("web")`), else the identifier after the keyword
            string rest = declaration.Success ? declaration.Groups["rest"].Value : beforeColon;
            // An identifier is taken only after a declaration keyword, so a bare line yields no
            // name here.
            Match identifier = declaration.Success
                ? Regex.Match(rest, @"^(?:[\p{L}\p{N}_][\p{L}\p{N}_.]*)")
                : Match.Empty;
            string? name = labels.Count > 0 ? labels[0]
                : Bracketed.IsMatch(rest) ? Bracketed.Match(rest).Groups[1].Value
                : Parenthesized.IsMatch(rest) ? Parenthesized.Match(rest).Groups[1].Value
                : identifier.Success ? identifier.Value
                : null;
            Match aliasBefore = AliasBefore.Match(rest);
            // Labels are emptied first, so an "as" inside `"Load as batch"` does not look like an
            // alias.
            Match aliasAfter = AliasAfter.Match(Quoted.Replace(rest, "\"\""));
            // In `db as "Database"` the label is already among the names, so this only records db
            // → "Database".
            if (aliasBefore.Success && labels.Count > 0) { aliases[aliasBefore.Groups["alias"].Value] = labels[0]; continue; }
            if (aliasAfter.Success && name != null) { aliases[aliasAfter.Groups["alias"].Value] = name; }
            // Declaration and alias lines stop here and are never split as links.
            if (declaration.Success || aliasAfter.Success) {
                // a label after the name ("db as \"Database\"") is the label, not a second element
                if (labels.Count == 0 && identifier.Success) { names.Add(identifier.Value); }
                continue;
            }
            // a bare link `From -> To`: the ends are identifiers on their own
            string beforeSign = Bracketed.Replace(beforeBracket, " ");
            var ends = Arrow.Split(beforeSign).Select(end => end.Trim()).Where(end => end.Length > 0).ToList();
            // A line needs an arrow and at least two ends to count as a link.
            if (ends.Count >= 2 && Arrow.IsMatch(beforeSign)) {
                // Only ends that are plain identifiers are kept. An end with spaces or symbols is
                // skipped.
                names.AddRange(ends.Where(end => Regex.IsMatch(end, @"^[\p{L}\p{N}_][\p{L}\p{N}_.]*$")));
            }
        }

        return (names.Select(name => name.Replace("\\n", " ").Trim())
            // a real name from a document can be two letters (UI); only digits and
            // punctuation are not names, a repeated alias is the same node again
            .Where(name => name.Any(char.IsLetter) && Normalize(name).Length > 1 && !aliases.ContainsKey(name))
            .ToList(), aliases);
    }

    /// <summary>
    /// The outer spaces let a whole-term Contains match at the very start and end of the text.
    /// </summary>
    private static string Padded(string text) => " " + Normalize(text) + " ";

    // A name inside a label often carries the literal "\n" of an escaped
    // break, which is not a word of its own.
    internal static string Normalize(string text) {
        var result = new StringBuilder();
        bool pendingSpace = false;
        string spelled = (text ?? string.Empty).Replace("\\n", " ");
        foreach (char character in spelled) {
            if (char.IsLetterOrDigit(character)) {
                // No leading space is written, and trailing punctuation adds nothing.
                if (pendingSpace && result.Length > 0) { result.Append(' '); }
                result.Append(char.ToLowerInvariant(character));
                pendingSpace = false;
            } else {
                pendingSpace = true;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Each item goes on one line between guillemets, with whitespace runs collapsed.
    /// </summary>
    private static string Join(IEnumerable<string> items) =>
        string.Join(", ", items.Select(item => "«" + Regex.Replace(item, @"\s+", " ") + "»"));
}
