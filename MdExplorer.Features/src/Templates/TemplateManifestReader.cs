/*
 * Checks a template's mde-template.yml. The YAML is mapped onto TemplateManifest, then each rule
 * on form, id, kind, title, version, languages and required MdExplorer version adds a localized
 * issue instead of stopping, so one pass reports every problem. Read hands back the manifest
 * together with its issues, and ReadOrThrow turns any issue into a single exception. The version
 * helpers compare MdExplorer releases numerically, and OutsideZone lists the files that lie
 * outside a template's own zone.
 */
using System.Text.RegularExpressions;
using MdExplorer.Features.Services;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Features.Templates;

/// <summary>
/// Reads <c>mde-template.yml</c> (snake_case keys: <c>mde_template</c>, <c>agent_city</c>, ...) into a
/// <see cref="TemplateManifest"/> and says what in it is not right; also the MdExplorer version checks
/// and the template's zone.
/// </summary>
public static class TemplateManifestReader
{
    /// <summary>
    /// Template versions are strict x.y.z with no leading zeros: 1.2.0 passes, but 1.02.0 and 1.2
    /// do not.
    /// </summary>
    private static readonly Regex SemVer = new(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$", RegexOptions.Compiled);
    /// <summary>
    /// Looser than SemVer: any digits pass, so 2026.06.07 is accepted.
    /// </summary>
    private static readonly Regex AppVersion = new(@"^\d+\.\d+\.\d+$", RegexOptions.Compiled);

    /// <summary>
    /// Keys that TemplateManifest lacks are ignored rather than failing the read, so a manifest
    /// with extra fields still loads.
    /// </summary>
    private static readonly IDeserializer Yaml = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    /// <summary>The manifest of the template <paramref name="id"/> (its folder name), or null when it cannot be read.</summary>
    public static TemplateManifest? Read(string yaml, string id, out List<string> issues)
    {
        issues = new List<string>();
        TemplateManifest? manifest;
        try
        {
            // A null text is read as empty; a null result is reported below as an empty manifest.
            manifest = Yaml.Deserialize<TemplateManifest>(yaml ?? string.Empty);
        }
        catch (YamlException ex)
        {
            issues.Add(UiText.Say($"Il manifesto non si legge: {ex.Message}", $"The manifest cannot be read: {ex.Message}"));
            return null;
        }
        if (manifest == null)
        {
            issues.Add(UiText.Say("Il manifesto è vuoto.", "The manifest is empty."));
            return null;
        }
        // A manifest with no id takes the folder name, so the id check below fires only when the
        // file names a different id.
        manifest.Id ??= id;
        if (manifest.MdeTemplate is not (1 or 2))
            issues.Add(UiText.Say($"mde_template vale {manifest.MdeTemplate}: questo MdExplorer legge la forma 1 e 2.", $"mde_template is {manifest.MdeTemplate}: this MdExplorer reads forms 1 and 2."));
        if (manifest.Id != id)
            issues.Add(UiText.Say($"L'id '{manifest.Id}' non è il nome della sua cartella '{id}'.", $"The id '{manifest.Id}' is not the name of its folder '{id}'."));
        if (manifest.Kind is not (TemplateManifest.Method or TemplateManifest.Project or TemplateManifest.Foundation))
            issues.Add(UiText.Say($"kind vale '{manifest.Kind}': serve method, project o foundation.", $"kind is '{manifest.Kind}': it must be method, project or foundation."));
        if (string.IsNullOrWhiteSpace(manifest.Title))
            issues.Add(UiText.Say("Manca il titolo (title).", "The title is missing."));
        if (manifest.Version == null || !SemVer.IsMatch(manifest.Version))
            issues.Add(UiText.Say($"version vale '{manifest.Version}': serve x.y.z.", $"version is '{manifest.Version}': it must be x.y.z."));
        if (manifest.Languages == null || manifest.Languages.Count == 0)
            issues.Add(UiText.Say("Manca languages: almeno una lingua con il suo ramo structure.", "languages is missing: at least one language with its structure branch."));
        // With no languages the loop runs over an empty map, so the missing-languages issue is the
        // only one raised. A language whose entry is null counts as lacking its structure branch.
        foreach (var (code, language) in manifest.Languages ?? new Dictionary<string, TemplateLanguage>())
        {
            if (string.IsNullOrWhiteSpace(language?.Structure))
                issues.Add(UiText.Say($"La lingua '{code}' non ha il ramo structure.", $"The language '{code}' has no structure branch."));
        }
        if (manifest.Requires?.Mde != null && !IsAppVersion(manifest.Requires.Mde))
            issues.Add(UiText.Say($"requires.mde vale '{manifest.Requires.Mde}': serve una versione di MdExplorer x.y.z.", $"requires.mde is '{manifest.Requires.Mde}': it must be an MdExplorer version x.y.z."));
        // The manifest is returned even when it has issues; callers that need a valid one must
        // check the list or use ReadOrThrow.
        return manifest;
    }

    /// <summary>The manifest, or an <see cref="InvalidOperationException"/> naming <paramref name="where"/> and every issue.</summary>
    public static TemplateManifest ReadOrThrow(string yaml, string id, string where)
    {
        var manifest = Read(yaml, id, out var issues);
        if (issues.Count > 0 || manifest == null)
            throw new InvalidOperationException(UiText.Say(
                $"Il manifesto {where} non è in regola: {string.Join(" ", issues)}",
                $"The manifest {where} is not right: {string.Join(" ", issues)}"));
        return manifest;
    }

    /// <summary>An MdExplorer release: three numbers, such as 2026.6.7.</summary>
    public static bool IsAppVersion(string? version) => version != null && AppVersion.IsMatch(version);

    /// <summary>Compares two MdExplorer releases number by number.</summary>
    public static int CompareAppVersions(string a, string b)
    {
        // Both texts must have at least three numeric parts, as IsAppVersion checks, or parsing
        // throws. The parts compare as numbers: 2026.10.1 is greater than 2026.9.9, though as text
        // it would sort lower.
        var x = a.Split('.').Select(long.Parse).ToArray();
        var y = b.Split('.').Select(long.Parse).ToArray();
        for (var i = 0; i < 3; i++)
            if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return 0;
    }

    /// <summary>
    /// The files outside the template's zone <c>.mde-template/&lt;id&gt;/</c>; in form 1 the skill folders
    /// <c>.claude/skills/&lt;id&gt;-*/</c> belong to the zone too.
    /// </summary>
    public static List<string> OutsideZone(string id, IEnumerable<string> files, bool format2)
    {
        var zone = TemplateManifest.ZoneOf(id);
        var skills = ".claude/skills/" + id + "-";
        // In form 1 a path under .claude/skills/<id>- counts as inside only when a slash follows
        // the prefix. For id foo, .claude/skills/foo-a/SKILL.md is inside, but a bare file
        // .claude/skills/foo-a is outside. In form 2 only the zone counts.
        return files
            .Where(f => !f.StartsWith(zone, StringComparison.Ordinal)
                        && (format2 || !(f.StartsWith(skills, StringComparison.Ordinal) && f.IndexOf('/', skills.Length) > 0)))
            .ToList();
    }
}
