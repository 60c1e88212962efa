using System.Text;
using System.Text.RegularExpressions;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Utilities
{
    /// <summary>
    /// Keeps a project's skills folder in step with its
    /// <c>.mde-languages/*</c> packages.
    ///
    /// A skill is recognised by frontmatter carrying
    /// <c>mde: {origin: mde-language}</c>, so a skill nobody here wrote is
    /// neither listed nor touched; the same block says <c>updatePolicy:
    /// replace</c>, meaning the package decides its content, any local edit of
    /// the skill file is overwritten. A folder that declares the origin but
    /// that the packages have since stopped declaring is removed.
    /// </summary>
    public static class LanguageSkillInstaller
    {
        /// <summary>Every skill this installer writes starts with this.</summary>
        public const string NamePrefix = "mde-lang-";

        /// <summary>What a skill declares when it is one of ours.</summary>
        public const string Origin = "mde-language";

        // Reading the frontmatter: the top-level name and the mde block's
        // origin and language.
        private static readonly Regex Frontmatter = new(@"\A---\r?\n(?<yaml>.*?)\r?\n---\r?\n", RegexOptions.Singleline | RegexOptions.Compiled);
        /// <summary>
        /// Only a line starting at column 0 matches, so an indented name inside a nested block is
        /// left alone.
        /// </summary>
        private static readonly Regex NameLine = new(@"^name:[^\r\n]*", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// The origin must sit in the indented lines that follow a top-level "mde:", not elsewhere
        /// in the frontmatter.
        /// </summary>
        private static readonly Regex OriginLine = new(@"^mde:\s*\r?\n(?:[ \t]+[^\r\n]*\r?\n)*?[ \t]+origin:\s*(?<origin>\S+)", RegexOptions.Multiline | RegexOptions.Compiled);
        /// <summary>
        /// Matches the first indented language line anywhere in the frontmatter, not only under
        /// "mde:".
        /// </summary>
        private static readonly Regex LanguageLine = new(@"^[ \t]+language:\s*(?<id>\S+)", RegexOptions.Multiline | RegexOptions.Compiled);

        private static readonly MdeWhy Why = new("skill dei pacchetti di linguaggio allineate al pacchetto", "language package skills aligned with the package");

        /// <summary>The folder name a package's skill is installed under.</summary>
        public static string InstalledName(string skillName) => NamePrefix + skillName;

        /// <summary>
        /// Aligns the skills folder with every declared skill of every package.
        /// The returned entries describe what changed.
        /// </summary>
        public static List<string> Sync(string projectPath, HarnessLayout layout)
        {
            var report = new List<string>();
            if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath)) return report;

            // Only languages that come from a package bring skills.
            CodeLanguageCatalog catalog = CodeLanguageCatalog.ForProject(projectPath);
            List<LanguagePackage> packages = catalog.All.Where(l => l.Package is not null).Select(l => l.Package!).ToList();

            // layout.SkillsFolder is repo-relative with '/'.
            string skills = Path.Combine(projectPath, layout.SkillsFolder.Replace('/', Path.DirectorySeparatorChar));
            var expected = new HashSet<string>(StringComparer.Ordinal);

            foreach (LanguagePackage package in packages)
            {
                foreach (LanguagePackageSkill skill in package.Skills)
                {
                    string installedName = InstalledName(skill.Name);
                    // A skill name holding a separator fails this, e.g. "a/b" installs as
                    // "mde-lang-a/b", whose file name is "b".
                    if (!string.Equals(Path.GetFileName(installedName), installedName, StringComparison.Ordinal))
                    {
                        report.Add($"{layout.SkillsFolder}/{installedName}: nome di cartella non valido, ignorata");
                        continue;
                    }
                    // Added before the ownership check, so a person's folder with this name is
                    // never a removal candidate either.
                    expected.Add(installedName);
                    string folder = Path.Combine(skills, installedName);
                    string file = Path.Combine(folder, "SKILL.md");

                    // A folder with the skill's name that a person keeps for
                    // their own reasons is not overwritten.
                    if (File.Exists(file) && !IsOurs(File.ReadAllText(file), out _))
                    {
                        report.Add($"{layout.SkillsFolder}/{installedName}: non è una copia di MdExplorer (manca origin: {Origin}), lasciata com'è");
                        continue;
                    }

                    // Only the top-level SKILL.md is marked; every other file is copied as the
                    // package gives it.
                    Dictionary<string, string> files = skill.Files.ToDictionary(
                        f => f.Key,
                        f => f.Key == "SKILL.md" ? Mark(f.Value, installedName, package.Id) : f.Value,
                        StringComparer.Ordinal);

                    // Reported only when a file was written or deleted, so an unchanged project
                    // reports nothing.
                    if (WriteFolder(folder, files))
                        report.Add($"{layout.SkillsFolder}/{installedName}: installata dal pacchetto .mde-languages/{package.Id}/");
                }
            }

            if (Directory.Exists(skills))
            {
                foreach (string folder in Directory.EnumerateDirectories(skills, NamePrefix + "*").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string installedName = Path.GetFileName(folder);
                    if (expected.Contains(installedName)) continue;
                    string file = Path.Combine(folder, "SKILL.md");
                    // Folders without a SKILL.md, or whose SKILL.md lacks the origin, are left in
                    // place.
                    if (!File.Exists(file) || !IsOurs(File.ReadAllText(file), out string? language)) continue;

                    // A skill of a package that is broken right now is kept
                    // until the package reads again.
                    if (language is not null && catalog.Errors.ContainsKey(language)) continue;

                    Directory.Delete(folder, true);
                    MdeRepoWriter.NotifyWritten(folder, Why);
                    report.Add($"{layout.SkillsFolder}/{installedName}: tolta, il pacchetto {(language is null ? "" : language + " ")}non la porta più");
                }
            }

            return report;
        }

        /// <summary>
        /// The installed skill: the source frontmatter with the mde block added
        /// and the name swapped for the installed one.
        /// </summary>
        public static string Mark(string skillMd, string installedName, string languageId)
        {
            // The frontmatter must open the file, and its closing fence must be followed by a line
            // break.
            Match match = Frontmatter.Match(skillMd);
            if (!match.Success)
                throw new InvalidOperationException("SKILL.md senza intestazione: il pacchetto andava rifiutato prima");

            // At most one name line is replaced; without one, the installed name is not added.
            string yaml = NameLine.Replace(match.Groups["yaml"].Value, "name: " + installedName, 1);
            // Two-space indentation and "\n" keep this block readable by OriginLine and
            // LanguageLine.
            string block = "mde:\n  origin: " + Origin + "\n  language: " + languageId + "\n  updatePolicy: replace";
            // The header is rebuilt with "\n" line ends; the body after the closing fence is kept
            // as it was.
            return "---\n" + yaml.TrimEnd() + "\n" + block + "\n---\n" + skillMd[match.Length..];
        }

        private static bool IsOurs(string skillMd, out string? language)
        {
            language = null;
            Match frontmatter = Frontmatter.Match(skillMd);
            if (!frontmatter.Success) return false;

            Match mde = OriginLine.Match(frontmatter.Groups["yaml"].Value);
            if (!mde.Success || !string.Equals(mde.Groups["origin"].Value, Origin, StringComparison.Ordinal)) return false;

            Match id = LanguageLine.Match(frontmatter.Groups["yaml"].Value);
            // Without a language line the skill still counts as ours, and the broken-package check
            // in Sync cannot hold it back.
            language = id.Success ? id.Groups["id"].Value : null;
            return true;
        }

        /// <summary>Writes the files that differ and removes the ones that don't belong anymore.</summary>
        private static bool WriteFolder(string folder, IReadOnlyDictionary<string, string> files)
        {
            bool changed = false;
            Directory.CreateDirectory(folder);

            foreach (var (relative, content) in files)
            {
                string path = Path.Combine(folder, relative.Replace('/', Path.DirectorySeparatorChar));
                // Entries that resolve outside the folder, e.g. "../x", are skipped without a
                // report.
                if (!IsInside(folder, path)) continue;
                // Files already identical are neither rewritten nor notified.
                if (File.Exists(path) && File.ReadAllText(path, Encoding.UTF8) == content) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, content, new UTF8Encoding(false));
                MdeRepoWriter.NotifyWritten(path, Why);
                changed = true;
            }

            // Listed up front because the loop deletes from the folder it walks; emptied
            // subfolders remain.
            foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
            {
                string relative = Path.GetRelativePath(folder, path).Replace('\\', '/');
                if (files.ContainsKey(relative)) continue;
                File.Delete(path);
                MdeRepoWriter.NotifyWritten(path, Why);
                changed = true;
            }

            return changed;
        }

        // Whether a path resolves to a location under the given folder.
        private static bool IsInside(string folder, string path)
        {
            // The trailing separator stops "/a/skill" from counting "/a/skill2/x" as inside.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
        }
    }
}
