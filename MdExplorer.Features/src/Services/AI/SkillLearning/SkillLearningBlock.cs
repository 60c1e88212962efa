/*
 * Reads a model answer, finds the last proposals block between the Start and End markers, parses
 * its JSON and tests each proposal, with no model involved. Read handles the block as a whole: a
 * missing marker, malformed JSON or a missing "proposals" array becomes a single BlockProblem with
 * no proposals. Otherwise each array item goes through Check, which calls NameProblem and
 * ContentProblem and compares the item against the SkillLearningContext. A final pass in Read uses
 * With to mark every proposal that shares its skill name with another. The prose returned beside
 * the proposals has the thread block removed.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.AI.SkillLearning;

/// <summary>Una proposta del dream, già messa alla prova.</summary>
public sealed class SkillProposal
{
    /// <summary>
    /// Position in the "proposals" array, counted over every item, including items that are not
    /// objects.
    /// </summary>
    public int Index { get; init; }
    public string Action { get; init; }
    public string Skill { get; init; }
    public string Why { get; init; }
    /// <summary>
    /// Holds only the evidence items that are JSON integers fitting in a long; strings and
    /// fractions are dropped without a problem being recorded.
    /// </summary>
    public IReadOnlyList<long> Evidence { get; init; } = Array.Empty<long>();
    public string Content { get; init; }

    /// <summary>Perché non è applicabile così com'è; vuoto se lo è.</summary>
    public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Also becomes false when Read appends the duplicate-skill problem through With.
    /// </summary>
    public bool IsValid => Problems.Count == 0;

    /// <summary>
    /// Compared ordinally and case-sensitively in Check, so "Create" is reported as an unknown
    /// action.
    /// </summary>
    public const string ActionCreate = "create";
    public const string ActionUpdate = "update";
}

/// <summary>Quel che resta del turno di dream quando il blocco delle proposte sta dentro.</summary>
public sealed class SkillLearningAnswer
{
    /// <summary>Il ragionamento leggibile, senza il blocco della chat.</summary>
    public string Prose { get; init; }

    /// <summary>Perché le proposte machina non ci sono; null se il blocco c'è.</summary>
    public string BlockProblem { get; init; }

    /// <summary>
    /// Empty whenever BlockProblem is set; a well-formed block with an empty array also leaves it
    /// empty, with BlockProblem null.
    /// </summary>
    public IReadOnlyList<SkillProposal> Proposals { get; init; } = Array.Empty<SkillProposal>();
}

/// <summary>Ciò che il dream era autorizzato a vedere: le skill che esistono già nel progetto e da dove a dove sono le chat.</summary>
public sealed class SkillLearningContext
{
    /// <summary>Nome → stanno in .mde/skills/mde/ (sola lettura: sono del prodotto).</summary>
    public IReadOnlyDictionary<string, bool> ExistingSkills { get; init; } = new Dictionary<string, bool>();
    /// <summary>
    /// From and To form an inclusive range for evidence values; To of 0 turns the range check off
    /// in Check.
    /// </summary>
    public long From { get; init; }
    public long To { get; init; }
}

/// <summary>
/// Il contratto tra il dream e il programma (RFC 0011, § Il blocco delle proposte).
/// La correttezza formale si verifica qui, nel programma: bloccante, deterministica, senza LLM.
/// </summary>
public static class SkillLearningBlock
{
    public const string Start = "<<<mde-learn";
    public const string End = "mde-learn>>>";

    /// <summary>
    /// Name length is counted in chars; content length is counted as the number of '\n'-separated
    /// pieces.
    /// </summary>
    public const int MaxNameLength = 64;
    public const int MaxContentLines = 500;

    /// <summary>
    /// Lowercase letters and digits in segments joined by single hyphens, so "a-b1" passes while
    /// "a--b", "-a" and "a-" fail.
    /// </summary>
    private static readonly Regex NamePattern = new("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled);

    /// <summary>Legge la risposta del dream e la mette alla prova.</summary>
    public static SkillLearningAnswer Read(string answer, SkillLearningContext context)
    {
        // With a null context there are no existing skills and To is 0, so any update fails the
        // existence check and evidence ranges go unchecked.
        context ??= new SkillLearningContext();
        var text = answer ?? string.Empty;

        // LastIndexOf means that if the marker appears more than once, only the last block is
        // read.
        var start = text.LastIndexOf(Start, StringComparison.Ordinal);
        if (start < 0)
            return new SkillLearningAnswer
            {
                Prose = WithoutThreadBlock(text),
                BlockProblem = UiText.Say("il modello non ha mandato il blocco delle proposte", "the model did not send the proposals block"),
            };

        // End is searched only after the chosen Start, so an End marker earlier in the text does
        // not close it.
        var end = text.IndexOf(End, start + Start.Length, StringComparison.Ordinal);
        // Prose is taken only from the text before the block; anything after the End marker is
        // discarded.
        var prose = WithoutThreadBlock(text[..start]);
        if (end < 0)
            return new SkillLearningAnswer
            {
                Prose = prose,
                BlockProblem = UiText.Say("il blocco delle proposte è cominciato ma non è stato chiuso", "the proposals block was started but not closed"),
            };

        var payload = text[(start + Start.Length)..end].Trim();
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(payload);
        }
        catch (JsonException ex)
        {
            return new SkillLearningAnswer
            {
                Prose = prose,
                BlockProblem = UiText.Say("il blocco delle proposte non è JSON valido (" + ex.Message + ")", "the proposals block is not valid JSON (" + ex.Message + ")"),
            };
        }

        // The JsonElements passed to Check belong to doc, so Check copies out all the strings and
        // numbers it needs before doc is disposed.
        using (doc)
        {
            // The root must be an object whose "proposals" property is an array; anything else
            // becomes a single block-level problem.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("proposals", out var list)
                || list.ValueKind != JsonValueKind.Array)
                return new SkillLearningAnswer { Prose = prose, BlockProblem = UiText.Say("nel blocco manca l'elenco «proposals»", "the block has no «proposals» list") };

            var proposals = new List<SkillProposal>();
            var index = 0;
            foreach (var item in list.EnumerateArray())
                proposals.Add(Check(index++, item, context));

            // Due proposte sulla stessa skill non si fondono: l'utente deve poterle rifiutare
            // separatamente, e i conflitti creano vs modifica si vedono prima ancora di essere applicate.
            foreach (var duplicate in proposals.Where(p => !string.IsNullOrEmpty(p.Skill)).GroupBy(p => p.Skill).Where(g => g.Count() > 1).SelectMany(g => g).ToList())
            {
                // SkillProposal has no Equals override, so IndexOf finds this exact instance. The
                // group was copied with ToList, so replacing list entries does not disturb the
                // loop. Grouping uses the trimmed name exactly as given, so two proposals both
                // named "foo" each get the problem, even if their names are otherwise invalid.
                var at = proposals.IndexOf(duplicate);
                proposals[at] = With(duplicate, UiText.Say("c'è un'altra proposta sulla stessa skill «" + duplicate.Skill + "»", "another proposal is about the same skill «" + duplicate.Skill + "»"));
            }

            // BlockProblem stays null here even when every proposal has problems.
            return new SkillLearningAnswer { Prose = prose, Proposals = proposals };
        }
    }

    private static SkillProposal Check(int index, JsonElement item, SkillLearningContext context)
    {
        var problems = new List<string>();
        if (item.ValueKind != JsonValueKind.Object)
            return new SkillProposal { Index = index, Problems = new[] { UiText.Say("la proposta non è un oggetto JSON", "the proposal is not a JSON object") } };

        // Str gives null for a missing or non-string value. A null action fails the action check,
        // and a null skill yields the "missing name" problem.
        var action = Str(item, "action");
        var skill = Str(item, "skill")?.Trim();
        var why = Str(item, "why")?.Trim();
        var content = Str(item, "content");
        var evidence = new List<long>();
        if (item.TryGetProperty("evidence", out var evidenceProp) && evidenceProp.ValueKind == JsonValueKind.Array)
            foreach (var e in evidenceProp.EnumerateArray())
                if (e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n))
                    evidence.Add(n);

        // Every problem is collected, not just the first, so one proposal can carry several
        // messages.
        if (action != SkillProposal.ActionCreate && action != SkillProposal.ActionUpdate)
            problems.Add(UiText.Say("azione «" + action + "» sconosciuta: create o update", "unknown action «" + action + "»: create or update"));

        // The existence checks run only for a well-formed name, which is why skill is non-null
        // inside the else branch.
        var nameProblem = NameProblem(skill);
        if (nameProblem != null)
            problems.Add(nameProblem);
        else
        {
            // The dictionary value is true for skills under .mde/skills/mde/. A create on such a
            // name is already rejected as existing, so the product rule only needs to cover
            // update.
            var exists = context.ExistingSkills.TryGetValue(skill, out var isProduct);
            if (action == SkillProposal.ActionCreate && exists)
                problems.Add(UiText.Say("la skill «" + skill + "» c'è già: va proposta come update", "the skill «" + skill + "» already exists: propose it as an update"));
            if (action == SkillProposal.ActionUpdate && !exists)
                problems.Add(UiText.Say("la skill «" + skill + "» da correggere non c'è nel progetto", "the skill «" + skill + "» to update is not in the project"));
            if (action == SkillProposal.ActionUpdate && exists && isProduct)
                problems.Add(UiText.Say("«" + skill + "» è di MdExplorer: si legge, non si corregge", "«" + skill + "» belongs to MdExplorer: read only"));
        }

        if (string.IsNullOrWhiteSpace(why))
            problems.Add(UiText.Say("manca il perché («why»)", "the reason («why») is missing"));

        if (evidence.Count == 0)
            problems.Add(UiText.Say("mancano le prove dalla chat («evidence»)", "the evidence from the chat («evidence») is missing"));
        else
        {
            // The range is inclusive: with From 10 and To 20, evidence [9, 15, 21] reports 9 and
            // 21.
            var outside = evidence.Where(s => s < context.From || s > context.To).ToList();
            if (context.To > 0 && outside.Count > 0)
                problems.Add(UiText.Say($"prove fuori dall'attività ({context.From}-{context.To}): {string.Join(", ", outside)}", $"evidence outside the activity ({context.From}-{context.To}): {string.Join(", ", outside)}"));
        }

        // Only the first problem ContentProblem finds is added.
        var contentProblem = ContentProblem(content, skill);
        if (contentProblem != null)
            problems.Add(contentProblem);

        return new SkillProposal
        {
            Index = index,
            Action = action,
            Skill = skill,
            Why = why,
            Evidence = evidence,
            Content = content,
            Problems = problems,
        };
    }

    /// <summary>Null se il nome va bene; altrimenti il perché no (anche nei messaggi della conferma al motore).</summary>
    public static string? NameProblem(string? name)
    {
        // Checks run in order and the first failure is returned, so "mde-x" is rejected for its
        // prefix before the pattern is tested.
        if (string.IsNullOrWhiteSpace(name))
            return UiText.Say("manca il nome della skill", "the skill name is missing");
        if (name.StartsWith("mde-", StringComparison.Ordinal))
            return UiText.Say("«" + name + "»: i nomi mde-* sono di MdExplorer e verrebbero sovrascritti", "«" + name + "»: mde-* names belong to MdExplorer and would be overwritten");
        if (name.Length > MaxNameLength)
            return UiText.Say($"nome di {name.Length} caratteri invece di {MaxNameLength} al massimo", $"name of {name.Length} characters instead of at most {MaxNameLength}");
        if (!NamePattern.IsMatch(name))
            return UiText.Say("«" + name + "»: solo lettere minuscole, cifre e trattini", "«" + name + "»: only lowercase letters, digits and hyphens");
        return null;
    }

    /// <summary>Un SKILL.md va come il dream l'ha scritto: il frontmatter non si gestisce per righe.</summary>
    public static string? ContentProblem(string content, string? skill)
    {
        // Each check returns at its first failure.
        if (string.IsNullOrWhiteSpace(content))
            return UiText.Say("manca il testo della skill («content»)", "the skill text («content») is missing");

        // The opening --- must be the very first characters. The lazy group stops at the first
        // closing --- line, which must end in a newline or at the end of the text.
        var match = Regex.Match(content, @"\A---[ \t]*\r?\n(.*?)\r?\n---[ \t]*(\r?\n|\z)", RegexOptions.Singleline);
        if (!match.Success)
            return UiText.Say("il testo non comincia con il frontmatter (---)", "the text does not start with the frontmatter (---)");

        var frontmatter = match.Groups[1].Value;
        // In Multiline mode, $ matches before '\n', so with CRLF the captured value ends in '\r',
        // which the Trim on the next line removes.
        var nameMatch = Regex.Match(frontmatter, @"^name:\s*(.*)$", RegexOptions.Multiline);
        if (!nameMatch.Success)
            return UiText.Say("nel frontmatter manca «name»", "«name» is missing from the frontmatter");
        // A skill of null skips the comparison; Check has already reported the missing name in
        // that case.
        var declared = nameMatch.Groups[1].Value.Trim().Trim('"', '\'');
        if (skill != null && declared != skill)
            return UiText.Say($"nel frontmatter name è «{declared}», ma la skill è «{skill}»", $"the frontmatter name is «{declared}», but the skill is «{skill}»");

        var descriptionMatch = Regex.Match(frontmatter, @"^description:\s*(.*)$", RegexOptions.Multiline);
        // A value made only of quotes, such as "", counts as missing.
        if (!descriptionMatch.Success || descriptionMatch.Groups[1].Value.Trim().Trim('"', '\'').Length == 0)
            return UiText.Say("nel frontmatter manca «description»", "«description» is missing from the frontmatter");

        // MdExplorer aggiunge mde: e learned: allo scrivere: se il modello li scrive li doppia.
        if (Regex.IsMatch(frontmatter, @"^(mde|learned):", RegexOptions.Multiline))
            return UiText.Say("il frontmatter non deve avere i blocchi «mde:» o «learned:»: li scrive MdExplorer", "the frontmatter must not have «mde:» or «learned:»: MdExplorer writes them");

        // A trailing newline adds one piece, so 500 lines ending in '\n' count as 501 and are
        // rejected.
        var lines = content.Split('\n').Length;
        if (lines > MaxContentLines)
            return UiText.Say($"{lines} righe invece di {MaxContentLines} al massimo: va divisa", $"{lines} lines instead of at most {MaxContentLines}: split it");

        return null;
    }

    // Il blocco delle chat di overflow non è del dream e non si salva dov'è: si toglie dalla prosa.
    private static string WithoutThreadBlock(string text) =>
        Regex.Replace(text ?? string.Empty, Regex.Escape("<<<mde-thread") + ".*?" + Regex.Escape("mde-thread>>>"), string.Empty, RegexOptions.Singleline).Trim();

    /// <summary>
    /// Non-string values such as numbers or null count as absent.
    /// </summary>
    private static string? Str(JsonElement item, string name) =>
        item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Copies every field into a new proposal and appends the problem to a new list, leaving the
    /// original's Problems untouched.
    /// </summary>
    private static SkillProposal With(SkillProposal p, string problem) =>
        new()
        {
            Index = p.Index,
            Action = p.Action,
            Skill = p.Skill,
            Why = p.Why,
            Evidence = p.Evidence,
            Content = p.Content,
            Problems = p.Problems.Concat(new[] { problem }).ToList(),
        };
}
