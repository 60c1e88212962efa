using MdExplorer.Features.Services;
using MdExplorer.Features.Templates;
using MdExplorer.Service.Models;
using MdExplorer.Utilities;

namespace MdExplorer.Services.Templates;

/// <summary>
/// Template skills placed by promise in every harness folder (§4.3.2, §4.3.3). A
/// format-2 template declares its skills in its manifest and the base skill set follows
/// consensus; a format-1 template has no skill list, so every <c>{id}-</c> folder present
/// in any harness counts as declared (§4.7.1).
/// </summary>
public static class TemplateSkillFolders
{
    /// <summary>Every skill the installed templates declare, as folder name → template.</summary>
    public static IReadOnlyList<TemplateSkill> Declared(string projectPath)
    {
        var result = new List<TemplateSkill>();
        if (string.IsNullOrWhiteSpace(projectPath)) return result;
        var configPath = DevelopmentConfigFile.PathIn(projectPath);
        if (!File.Exists(configPath)) return result;
        var config = DevelopmentConfigFile.Config(configPath);
        // The AgentCity flag selects which base skill set a format-2 manifest returns.
        var agentCity = config.AgentCity?.Enabled ?? false;

        foreach (var template in config.Templates ?? new List<ProjectTemplateConfig>())
        {
            // Templates without an id, or marked detached, declare nothing.
            if (string.IsNullOrWhiteSpace(template?.Id) || !string.IsNullOrWhiteSpace(template.Detached)) continue;
            var manifestPath = Full(projectPath, TemplateManifest.PathOf(template.Id));
            TemplateManifest? manifest = File.Exists(manifestPath)
                ? TemplateManifestReader.Read(File.ReadAllText(manifestPath), template.Id, out _)
                : null;
            if (manifest?.IsFormat2 == true)
            {
                foreach (var source in manifest.SkillsFor(agentCity))
                {
                    // The folder name is the last segment, e.g. "a/b/tpl-x/" gives "tpl-x".
                    var name = source.TrimEnd('/').Split('/').Last();
                    // Drops names like ".." and sources that resolve outside the project, e.g.
                    // "../x".
                    if (!IsFolderName(name) || !IsInside(projectPath, source.TrimEnd('/'))) continue;
                    // The first template to declare a name wins; later declarations of the same
                    // folder name are ignored.
                    if (result.All(s => s.Name != name)) result.Add(new TemplateSkill(template.Id, name, source.TrimEnd('/')));
                }
                continue;
            }
            foreach (var skill in Format1(projectPath, template.Id))
                if (result.All(s => s.Name != skill.Name)) result.Add(skill);
        }

        return result;
    }

    /// <summary>Format 1 discovery: an existing folder <c>{id}-{name}</c> holding a <c>SKILL.md</c>.</summary>
    public static IEnumerable<TemplateSkill> Format1(string projectPath, string id)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layout in HarnessLayout.All)
        {
            var full = Full(projectPath, layout.SkillsFolder);
            if (!Directory.Exists(full)) continue;
            foreach (var directory in Directory.EnumerateDirectories(full))
            {
                var name = Path.GetFileName(directory);
                // The hyphen keeps id "ab" from matching a folder "abc-x".
                if (!name.StartsWith(id + "-", StringComparison.Ordinal)) continue;
                if (!File.Exists(Path.Combine(directory, "SKILL.md"))) continue;
                // The same folder in several harnesses yields one skill. A null Source leaves
                // Place to find a copy.
                if (!seen.Add(name)) continue;
                yield return new TemplateSkill(id, name, null);
            }
        }
    }

    /// <summary>
    /// Whether a project-relative path sits inside a template skill folder — editable in the
    /// view but never saved there. A folder holding a <c>SKILL.md</c> without a template behind
    /// it is the project's own skill and stays editable.
    /// </summary>
    public static bool IsTemplateSkillPath(string projectPath, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) return false;
        var rel = relativePath.Replace('\\', '/').TrimStart('/');
        var layout = HarnessLayout.All.FirstOrDefault(l => rel.StartsWith(l.SkillsFolder + "/", StringComparison.OrdinalIgnoreCase));
        if (layout is null) return false;
        var name = rel[(layout.SkillsFolder.Length + 1)..].Split('/')[0];
        // Folders starting with "mde-" are never counted as template skills.
        if (name.Length == 0 || name.StartsWith("mde-", StringComparison.Ordinal)) return false;
        // Any failure reading the config or manifests counts as not a template path.
        try
        {
            return Declared(projectPath).Any(s => s.Name == name);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Places every declared skill in <paramref name="layout"/>'s skill folder, mirroring it
    /// there from the harness folder that holds it when needed. Copies of the skill in every
    /// harness outside <paramref name="layout"/> and <paramref name="keepLayouts"/> are removed,
    /// unless excluded locally; harness folders left empty go too.
    /// </summary>
    public static TemplateSkillPlacement Place(string projectPath, IEnumerable<TemplateSkill> skills,
        HarnessLayout layout, IEnumerable<HarnessLayout>? keepLayouts = null)
    {
        var result = new TemplateSkillPlacement();
        // The chosen layout's own folder is always kept, so its copy is never deleted below.
        var keep = new HashSet<string>(keepLayouts?.Select(l => l.SkillsFolder) ?? Array.Empty<string>(), StringComparer.Ordinal)
        {
            layout.SkillsFolder,
        };
        var locallyExcluded = LocallyExcluded(projectPath);

        foreach (var skill in skills)
        {
            if (!IsFolderName(skill.Name) || (skill.Source is not null && !IsInside(projectPath, skill.Source))) continue;
            var available = layout.SkillsFolder + "/" + skill.Name;
            var source = skill.Source;
            if (source is null)
            {
                // Prefer the copy already in the target folder. Otherwise take the first harness,
                // in HarnessLayout.All order, that holds a SKILL.md.
                source = File.Exists(Full(projectPath, available + "/SKILL.md"))
                    ? available
                    : HarnessLayout.All.Select(l => l.SkillsFolder + "/" + skill.Name).FirstOrDefault(f => File.Exists(Full(projectPath, f + "/SKILL.md")));
                if (source is null) continue;
            }
            // A declared Source without SKILL.md is an error, whereas a format-1 skill with no
            // copy anywhere is just skipped above.
            if (!File.Exists(Full(projectPath, source + "/SKILL.md")))
                throw new InvalidOperationException(UiText.Say(
                    $"La skill {source} del template «{skill.TemplateId}» non ha il suo SKILL.md.",
                    $"The skill {source} of the template «{skill.TemplateId}» has no SKILL.md."));

            // Mirror only when the skill lives somewhere other than the target folder.
            if (!string.Equals(source, available, StringComparison.Ordinal)) Mirror(projectPath, source, available, result.Written);

            foreach (var other in HarnessLayout.All.Where(l => !keep.Contains(l.SkillsFolder)))
            {
                var folder = other.SkillsFolder + "/" + skill.Name;
                if (!Directory.Exists(Full(projectPath, folder))) continue;
                // Matches the form ExcludeLine writes: skills folder, name, then a trailing slash.
                if (locallyExcluded.Contains(folder + "/")) continue; // promise excludes it locally (§4.6.1)
                Directory.Delete(Full(projectPath, folder), true);
                result.Removed.Add(folder);
                // Skills folder before root folder: the root can only become empty once its skills
                // folder has gone. Only empty folders are deleted.
                foreach (var parent in new[] { other.SkillsFolder, other.RootFolder })
                {
                    var parentPath = Full(projectPath, parent);
                    if (Directory.Exists(parentPath) && !Directory.EnumerateFileSystemEntries(parentPath).Any())
                        Directory.Delete(parentPath);
                }
            }

            result.Names.Add(skill.Name);
        }

        return result;
    }

    /// <summary>The <c>.git/info/exclude</c> line for a harness's skill folder.</summary>
    public static string ExcludeLine(HarnessLayout layout, string name) => layout.SkillsFolder + "/" + name + "/";

    /// <summary>Mirrors one skill folder onto another, recording every file written or removed.</summary>
    private static void Mirror(string projectPath, string source, string target, List<string> written)
    {
        var from = Full(projectPath, source);
        var to = Full(projectPath, target);
        var sourceFiles = new HashSet<string>(StringComparer.Ordinal);

        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file).Replace('\\', '/');
            sourceFiles.Add(rel);
            var target1 = Path.Combine(to, rel.Replace('/', Path.DirectorySeparatorChar));
            // Skip files whose bytes already match, so Written lists only files that actually
            // changed.
            if (File.Exists(target1) && File.ReadAllBytes(target1).SequenceEqual(File.ReadAllBytes(file))) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target1)!);
            File.Copy(file, target1, true);
            written.Add(target + "/" + rel);
        }

        // A source with no files never creates the target, so there may be nothing to prune.
        if (!Directory.Exists(to)) return;
        // Snapshot the listing with ToList before deleting. Files in the target with no
        // counterpart in the source are removed, and those removals are recorded in Written too.
        foreach (var file in Directory.EnumerateFiles(to, "*", SearchOption.AllDirectories).ToList())
        {
            var rel = Path.GetRelativePath(to, file).Replace('\\', '/');
            if (sourceFiles.Contains(rel)) continue;
            File.Delete(file);
            written.Add(target + "/" + rel);
        }
    }

    /// <summary>
    /// Local exclusions of the project, each non-empty, non-comment line of
    /// <c>.git/info/exclude</c> trimmed (§4.6.1).
    /// </summary>
    private static HashSet<string> LocallyExcluded(string projectPath)
    {
        var file = Path.Combine(projectPath, ".git", "info", "exclude");
        if (!File.Exists(file)) return new HashSet<string>(StringComparer.Ordinal);
        return File.ReadAllLines(file)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .ToHashSet(StringComparer.Ordinal);
    }

    private static string Full(string projectPath, string relative) => Path.Combine(projectPath, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Rejecting separators and dot names keeps a skill name from leaving its skills folder.
    /// </summary>
    private static bool IsFolderName(string? name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\' }) < 0;

    private static bool IsInside(string projectPath, string relative)
    {
        var root = Path.GetFullPath(projectPath);
        var full = Path.GetFullPath(Full(projectPath, relative));
        // The trailing separator stops "/proj2" from counting as inside "/proj". It also means the
        // root itself is not inside.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Paths compare case-insensitively on Windows only.
        return full.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
