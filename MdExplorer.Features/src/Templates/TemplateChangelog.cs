using System.Text.RegularExpressions;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Templates;

/// <summary>
/// <para>IT – Il changelog del template: un file markdown vicino a mde-template.yml, con il
/// racconto delle versioni. È destinato all'agente e all'uomo — è testo, non è un campo del
/// manifesto: il numero di versione resta l'unica fonte di verità del template.</para>
/// <para>Forma (voluta dal Consiglio — il primo consiglio del laboratorio):</para>
/// <list type="bullet">
/// <item><description>voci in ordine decrescente, ciascuna <c>## x.y.z — aaaa-mm-gg</c>, più
/// recente in cima;</description></item>
/// <item><description>la prima voce uguale a <c>version</c> nel manifesto — se no è un errore:
/// o manca il passaggio, o si è aggiornato il manifesto senza scriverlo.</description></item>
/// <item><description>ogni versione maggiore ha almeno una riga
/// <c>⚠ incompatibile: …. Cosa fare: …</c> — chi rompe qualcosa lo dice: cosa cambia, e cosa fare
/// invece di rompere.</description></item>
/// </list>
/// <para>EN – The template changelog: a markdown file next to mde-template.yml, with the story
/// of the versions. It is for the agent and for the person — it is text, not a manifest field:
/// the version number stays the only source of truth of the template.</para>
/// </summary>
public static class TemplateChangelog
{
    /// <summary>
    /// Every message below quotes this name, so the text always tells the author which file to
    /// edit.
    /// </summary>
    public const string FileName = "CHANGELOG.md";

    /// <summary>
    /// An entry title is "##", a version, an em dash and a day, separated by whitespace. A plain
    /// hyphen in place of the em dash does not match, so that line is reported as an invalid title.
    /// </summary>
    private static readonly Regex Heading = new(@"^##\s+(?<v>\S+)\s+—\s+(?<d>\S+)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Only level-two headings open an entry. "###" fails because its third character is not
    /// whitespace, so sub-headings stay inside the entry as ordinary lines.
    /// </summary>
    private static readonly Regex AnyHeading = new(@"^##\s", RegexOptions.Compiled);
    /// <summary>
    /// Leading zeros and any pre-release or build suffix are refused: both "1.02.0" and
    /// "1.0.0-beta" fail.
    /// </summary>
    private static readonly Regex SemVer = new(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$", RegexOptions.Compiled);
    /// <summary>
    /// Only the shape is checked (four, two and two digits). Month and day values are not checked.
    /// </summary>
    private static readonly Regex Day = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Matched against trimmed lines, so an optional "-" or "*" bullet and spaces may come before
    /// the sign. Case is ignored, and the Italian and English words are both accepted.
    /// </summary>
    private static readonly Regex Warning = new(@"^[-*]?\s*⚠️\s*(incompatibile|incompatible)\s*:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Searched only within the same line, so the remedy must sit on the warning line itself, not
    /// on the line below.
    /// </summary>
    private static readonly Regex WhatToDo = new(@"(Cosa fare|What to do)\s*:", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// <para>IT – Legge il changelog e restituisce le voci, dalla più recente.</para>
    /// <para>EN – Reads the changelog and returns the entries, most recent first.</para>
    /// </summary>
    public static IReadOnlyList<TemplateChangelogEntry> Read(string markdown, string manifestVersion, out List<string> problems)
    {
        // Problems are gathered rather than thrown, so one read reports every problem of the file
        // at once.
        problems = new List<string>();
        var entries = new List<TemplateChangelogEntry>();
        if (string.IsNullOrWhiteSpace(markdown))
        {
            problems.Add(UiText.Say(
                $"Il {FileName} è vuoto: serve almeno la voce della versione {manifestVersion}.",
                $"The {FileName} is empty: it needs at least the entry of version {manifestVersion}."));
            // Empty or whitespace-only text stops here with one problem and no entries, and none
            // of the version checks below run.
            return entries;
        }

        // State of the entry being read. version stays null before the first valid heading and
        // after an invalid one, and while it is null, body lines are dropped.
        string? version = null, date = null;
        var lines = new List<string>();
        // Flushes the current entry. The lines are copied because the same list is cleared and
        // reused for the next entry.
        void Close()
        {
            if (version == null) return;
            entries.Add(new TemplateChangelogEntry
            {
                Version = version,
                Date = date,
                Lines = lines.ToList(),
                Incompatible = lines.Where(l => Warning.IsMatch(l)).ToList()
            });
            lines.Clear();
        }

        // CRLF is normalised so that a file saved with Windows line endings splits into the same
        // lines.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            // Each heading first closes the entry above it, even when the new heading then turns
            // out invalid.
            if (AnyHeading.IsMatch(line))
            {
                Close();
                var m = Heading.Match(line);
                if (!m.Success || !SemVer.IsMatch(m.Groups["v"].Value) || !Day.IsMatch(m.Groups["d"].Value))
                {
                    problems.Add(UiText.Say(
                        $"Titolo di voce non valido: «{line}». Serve «## x.y.z — aaaa-mm-gg».",
                        $"Invalid entry title: «{line}». It must be «## x.y.z — yyyy-mm-dd»."));
                    // The lines under an invalid heading are skipped up to the next valid heading,
                    // so they belong to no entry.
                    version = null;
                    continue;
                }
                version = m.Groups["v"].Value;
                date = m.Groups["d"].Value;
            }
            else if (version != null && line.Trim().Length > 0)
            {
                // Blank lines are left out and lines are stored trimmed; the Warning pattern
                // counts on the trim, since it allows no leading spaces before a bullet.
                lines.Add(line.Trim());
            }
        }
        // Closes the last entry, which no following heading would close.
        Close();

        if (entries.Count == 0)
        {
            problems.Add(UiText.Say(
                $"Il {FileName} non ha voci «## x.y.z — aaaa-mm-gg».",
                $"The {FileName} has no «## x.y.z — yyyy-mm-dd» entries."));
            return entries;
        }
        // Compared as text, not with Compare: a manifest "1.0" does not equal an entry "1.0.0".
        if (entries[0].Version != manifestVersion)
        {
            problems.Add(UiText.Say(
                $"La prima voce del {FileName} è {entries[0].Version}, ma il manifesto dice {manifestVersion}: devono essere uguali.",
                $"The first entry of the {FileName} is {entries[0].Version}, but the manifest says {manifestVersion}: they must be equal."));
        }

        // Each entry is checked against the next one down, the one just older. The oldest entry
        // has no previous one and skips the pair checks.
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            var previous = i + 1 < entries.Count ? entries[i + 1] : null;
            // Equal versions are reported too, so a duplicate entry does not pass.
            if (previous != null && Compare(e.Version, previous.Version) <= 0)
            {
                problems.Add(UiText.Say(
                    $"Le voci del {FileName} vanno dalla più recente: {e.Version} viene prima di {previous.Version}.",
                    $"The {FileName} entries go from the most recent: {e.Version} comes before {previous.Version}."));
            }
            // Major means the first number went up: 2.0.0 above 1.4.2 is major, 1.5.0 above 1.4.2
            // is not. The oldest entry is never major.
            var major = previous != null && Major(e.Version) > Major(previous.Version);
            if (major && e.Incompatible.Count == 0)
            {
                problems.Add(UiText.Say(
                    $"La {e.Version} è una versione maggiore: la sua voce deve dire che cosa rompe, con una riga «⚠️ incompatibile: … Cosa fare: …».",
                    $"{e.Version} is a major version: its entry must say what it breaks, with a line «⚠️ incompatible: … What to do: …»."));
            }
            // The oldest entry may carry a warning line without being reported, since there is
            // nothing older to compare it with.
            if (!major && e.Incompatible.Count > 0 && previous != null)
            {
                problems.Add(UiText.Say(
                    $"La {e.Version} ha una riga «⚠️ incompatibile» ma non è una versione maggiore: chi rompe qualcosa alza il primo numero.",
                    $"{e.Version} has an «⚠️ incompatible» line but is not a major version: whoever breaks something raises the first number."));
            }
            // Runs for every entry, the oldest included: each warning line needs its own remedy.
            foreach (var bad in e.Incompatible.Where(l => !WhatToDo.IsMatch(l)))
            {
                problems.Add(UiText.Say(
                    $"La riga «{bad}» della {e.Version} non dice che cosa fare: serve «Cosa fare: …».",
                    $"The line «{bad}» of {e.Version} does not say what to do: it needs «What to do: …»."));
            }
        }
        return entries;
    }

    /// <summary>
    /// <para>IT – Le voci da <paramref name="from"/> (escluso) a <paramref name="to"/> (incluso).</para>
    /// <para>EN – The entries from <paramref name="from"/> (excluded) to <paramref name="to"/> (included).</para>
    /// </summary>
    public static IReadOnlyList<TemplateChangelogEntry> Between(
        IEnumerable<TemplateChangelogEntry> entries, string from, string to)
        => entries.Where(e => Compare(e.Version, from) > 0 && Compare(e.Version, to) <= 0).ToList();

    /// <summary>
    /// <para>IT – Confronto di versioni semplici <c>x.y.z</c>.</para>
    /// <para>EN – Comparison of plain <c>x.y.z</c> versions.</para>
    /// </summary>
    public static int Compare(string a, string b)
    {
        static int[] Parts(string v)
        {
            // Both arguments must have the strict x.y.z shape. Anything else, null included,
            // throws instead of comparing.
            if (v == null || !SemVer.IsMatch(v))
                throw new InvalidOperationException(UiText.Say(
                    $"Versione non valida: '{v}' (serve x.y.z).",
                    $"Invalid version: '{v}' (x.y.z needed)."));
            return v.Split('.').Select(int.Parse).ToArray();
        }

        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < 3; i++)
        {
            // Parts are compared as numbers, so 1.10.0 sorts after 1.9.0, where text order would
            // put it before.
            if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        }
        return 0;
    }

    /// <summary>
    /// Only called on entry versions, which the heading check has already matched against SemVer.
    /// </summary>
    private static int Major(string v) => int.Parse(v.Split('.')[0]);
}
