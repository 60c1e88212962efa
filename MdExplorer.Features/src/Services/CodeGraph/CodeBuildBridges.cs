using System.Text.RegularExpressions;
using System.Xml.Linq;
using MdExplorer.Features.Services.CodeGraph.Clang;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Legge i sistemi di build delle cartelle program (Maven, Gradle, .NET, Visual C++) per trovare i
/// ponti TRA cartelle program: dove un progetto di una cartella dichiara di dipendere da un
/// progetto di un'altra. Un ponte così non è dedotto da un testo: sta scritto nel sistema di
/// build di uno dei due lati.
/// I tag di linguaggio: Maven e Gradle <c>java</c>, .NET C# <c>csharp</c> e VB
/// <c>visualbasic</c>, Visual C++ <c>cpp</c>.
/// </summary>
public static class CodeBuildBridges
{
    /// <summary>
    /// I ponti tra le cartelle program. Per ogni coppia di cartelle e linguaggio resta al più un
    /// ponte: il primo incontrato.
    /// </summary>
    public static List<CodeBridge> Find(IReadOnlyList<CodeProgramLocation> programs, List<string> warnings)
    {
        var bridges = new List<CodeBridge>();
        var ondisk = programs.Where(p => p.FolderAbs != null && Directory.Exists(p.FolderAbs)).ToList();
        // ToDictionary throws on a repeated Key, so program keys must be unique. Each folder is
        // walked once, and the lists are shared by all four build systems.
        var files = ondisk.ToDictionary(p => p.Key, p => BuildFiles(p.FolderAbs).ToList());

        // The order of these four calls decides which bridge survives deduplication. Maven and
        // Gradle both use the "java" tag, so for the same folder pair the Maven bridge is kept.
        Maven(ondisk, files, bridges, warnings);
        Gradle(ondisk, files, bridges, warnings);
        DotNet(ondisk, files, bridges, warnings);
        VisualCpp(ondisk, files, bridges, warnings);

        // Lo stesso ponte (stessa coppia, stesso linguaggio) può venire da più file: ne resta
        // uno per coppia, il primo nell'ordine in cui i file sono stati letti.
        return bridges
            .GroupBy(b => (b.From, b.To, b.Language))
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>La cartella-owner di un percorso: quella con la cartella più lunga che lo contiene.</summary>
    public static string? OwnerOf(IReadOnlyList<CodeProgramLocation> programs, string path)
    {
        // Trimming the separator and requiring the folder plus a separator as prefix keeps
        // "/r/lib2" out of a folder "/r/lib". With folders "/r" and "/r/lib", the path
        // "/r/lib/a.csproj" belongs to "/r/lib". The comparison is case-sensitive.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        return programs
            .Where(p => p.FolderAbs != null)
            .Select(p => (Key: p.Key, Folder: Path.GetFullPath(p.FolderAbs!).TrimEnd(Path.DirectorySeparatorChar)))
            .Where(p => full.Equals(p.Folder, StringComparison.Ordinal)
                        || full.StartsWith(p.Folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            .OrderByDescending(p => p.Folder.Length)
            .Select(p => p.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// I file che contano, in profondità e SENZA entrare dove un progetto non c'è (.git,
    /// node_modules, target, build, bin, obj, .gradle). Un reparse point si salta per evitare il
    /// giro infinito.
    /// </summary>
    private static IEnumerable<string> BuildFiles(string root)
    {
        // An explicit stack pops the last-pushed directory first. This reading order decides which
        // duplicate bridge is kept.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string dir = stack.Pop();
            IEnumerable<string> entries;
            // Only access denial skips a folder, and it is dropped without a warning.
            try { entries = Directory.EnumerateFileSystemEntries(dir); }
            catch (UnauthorizedAccessException) { continue; }

            foreach (string entry in entries)
            {
                string name = Path.GetFileName(entry);
                if (Directory.Exists(entry))
                {
                    // SkippedDirs ignores case, so "Build" or "BIN" is skipped too.
                    if (!SkippedDirs.Contains(name) && !new DirectoryInfo(entry).Attributes.HasFlag(FileAttributes.ReparsePoint))
                        stack.Push(entry);
                    continue;
                }
                // The "settings.gradle" and "build.gradle" prefixes also take the ".kts" variants.
                // Those names and pom.xml are case-sensitive, while the project extensions are
                // not.
                if (name == "pom.xml" || name.StartsWith("settings.gradle", StringComparison.Ordinal)
                    || name.StartsWith("build.gradle", StringComparison.Ordinal)
                    || name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".vbproj", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".vcxproj", StringComparison.OrdinalIgnoreCase))
                    yield return entry;
            }
        }
    }

    // ------------------------------------------------------------------ MAVEN

    private static void Maven(List<CodeProgramLocation> programs, Dictionary<string, List<string>> files,
                              List<CodeBridge> bridges, List<string> warnings)
    {
        var coordOf = new Dictionary<string, string>(StringComparer.Ordinal); // "group:artifact" -> key
        var poms = new List<(string Key, string Path, XElement Root, XNamespace Ns)>();
        foreach (var p in programs)
        {
            foreach (string f in files[p.Key].Where(f => Path.GetFileName(f) == "pom.xml"))
            {
                XDocument doc;
                try { doc = XDocument.Load(f); }
                catch (Exception ex) { warnings.Add($"{p.Key}: {f} non si legge come XML ({ex.Message}): i suoi ponti Maven non ci sono"); continue; }
                // Every lookup uses the root's own namespace, so poms with and without a namespace
                // both resolve.
                XNamespace ns = doc.Root!.Name.Namespace;
                string? c = Coordinates(doc.Root, ns);
                if (c == null) { warnings.Add($"{p.Key}: {f} senza groupId/artifactId"); continue; }
                // The same coordinates found twice in one folder rewrite the same key, with no
                // warning.
                if (coordOf.TryGetValue(c, out string? already) && already != p.Key)
                    warnings.Add($"{c} è dichiarato sia in {already} sia in {p.Key}: vale il primo");
                else
                    coordOf[c] = p.Key;
                // A pom whose coordinates lost to another folder is still kept, so its own
                // dependencies can still form bridges.
                poms.Add((p.Key, f, doc.Root, ns));
            }
        }
        // Una dipendenza fa ponte solo se gruppo E artifact coincidono con un progetto di
        // un'altra cartella.
        foreach (var (key, f, root, ns) in poms)
        {
            // Only direct dependencies of the project element count. dependencyManagement and
            // profiles are not read, and version and scope are ignored.
            foreach (XElement dep in root.Elements(ns + "dependencies").Elements(ns + "dependency"))
            {
                string? dg = dep.Element(ns + "groupId")?.Value?.Trim();
                string? da = dep.Element(ns + "artifactId")?.Value?.Trim();
                if (dg == null || da == null) continue;
                if (coordOf.TryGetValue(dg + ":" + da, out string? other) && other != key)
                    bridges.Add(new CodeBridge(key, other, "java", $"{Rel(f)}: dependency {dg}:{da}"));
            }
        }
    }

    private static string? Coordinates(XElement project, XNamespace ns)
    {
        string? artifact = project.Element(ns + "artifactId")?.Value?.Trim();
        // The groupId falls back to the parent's. artifactId "core" under parent groupId "com.x"
        // gives "com.x:core".
        string? group = project.Element(ns + "groupId")?.Value?.Trim()
                        ?? project.Element(ns + "parent")?.Element(ns + "groupId")?.Value?.Trim();
        return artifact != null && group != null ? group + ":" + artifact : null;
    }

    // ------------------------------------------------------------------ GRADLE

    private static void Gradle(List<CodeProgramLocation> programs, Dictionary<string, List<string>> files,
                               List<CodeBridge> bridges, List<string> warnings)
    {
        // I `settings.gradle` delle cartelle program, poi quelli degli antenati fin dove c'è un
        // repo (un sotto-modulo non ha i propri `include`).
        var allSettings = files.Values.SelectMany(f => f)
            .Where(f => Path.GetFileName(f).StartsWith("settings.gradle", StringComparison.Ordinal))
            .Concat(programs.SelectMany(p => AncestorSettings(p.FolderAbs!)))
            .Select(Path.GetFullPath)
            .Distinct()
            .ToList();

        foreach (string settings in allSettings)
        {
            string dir = Path.GetDirectoryName(settings)!;
            string text = File.ReadAllText(settings);
            // path Gradle (':modulo:sotto') → cartella assoluta.
            var projectDir = new Dictionary<string, string>(StringComparer.Ordinal) { [":"] = dir };
            foreach (Match inc in IncludeLine.Matches(text))
                foreach (Match q in Quoted.Matches(inc.Groups["args"].Value))
                {
                    // "app" and ":app" name the same Gradle path.
                    string proj = q.Groups["p"].Value.StartsWith(":") ? q.Groups["p"].Value : ":" + q.Groups["p"].Value;
                    // ":a:b" maps to "<settings folder>/a/b".
                    projectDir[proj] = Path.Combine(dir, proj.TrimStart(':').Replace(':', Path.DirectorySeparatorChar));
                }
            // This runs after the include loop, so an explicit projectDir overrides the folder
            // derived from the Gradle path.
            foreach (Match pd in ProjectDir.Matches(text))
            {
                string proj = pd.Groups["p"].Value.StartsWith(":") ? pd.Groups["p"].Value : ":" + pd.Groups["p"].Value;
                projectDir[proj] = Path.GetFullPath(Path.Combine(dir, pd.Groups["d"].Value));
            }
            var dirToProject = projectDir.ToDictionary(
                kv => Path.GetFullPath(kv.Value).TrimEnd(Path.DirectorySeparatorChar), kv => kv.Key, StringComparer.Ordinal);

            // Every program's build.gradle is tested against each settings file. The folder check
            // below discards the ones it does not include.
            foreach (string f in files.Values.SelectMany(f => f).Distinct()
                         .Where(f => Path.GetFileName(f).StartsWith("build.gradle", StringComparison.Ordinal)))
            {
                string folder = Path.GetFullPath(Path.GetDirectoryName(f)!).TrimEnd(Path.DirectorySeparatorChar);
                if (!dirToProject.ContainsKey(folder)) continue; // non è un progetto di questo `settings.gradle`
                string? owner = OwnerOf(programs, folder);
                if (owner == null) continue;
                string body = File.ReadAllText(f);
                // ProjectDep captures only paths starting with ':'. A plain project('app') does
                // not become a dependency here.
                var deps = ProjectDep.Matches(body).Select(m => m.Groups["p"].Value).ToList();
                // Accessori tipizzati: `projects.fooBar.baz` → `:fooBar:baz` oppure, in
                // kebab-case, `:foo-bar:baz`, se uno dei due è incluso.
                foreach (Match tsd in TypesafeDep.Matches(body))
                {
                    // A typesafe accessor that matches neither form is dropped silently, unlike a
                    // project() path, which gets a warning below.
                    string[] parts = tsd.Groups["p"].Value.Split('.');
                    string n = ":" + string.Join(":", parts);
                    if (projectDir.ContainsKey(n)) { deps.Add(n); continue; }
                    string[] kb = parts.Select(Kebab).ToArray();
                    string kbn = ":" + string.Join(":", kb);
                    if (projectDir.ContainsKey(kbn)) deps.Add(kbn);
                }
                // Distinct avoids a repeated warning or bridge when one path comes from both
                // syntaxes.
                foreach (string dep in deps.Distinct())
                {
                    if (!projectDir.TryGetValue(dep, out string? depFolder))
                        { warnings.Add($"{Rel(f)}: project('{dep}') non è incluso in {Rel(settings)}"); continue; }
                    string? depOwner = OwnerOf(programs, depFolder);
                    // A null depOwner means the module lies outside every program folder. That
                    // gives no bridge and no warning.
                    if (depOwner != null && depOwner != owner)
                        bridges.Add(new CodeBridge(owner, depOwner, "java", $"{Rel(f)}: project('{dep}')"));
                }
            }
        }
    }

    private static IEnumerable<string> AncestorSettings(string folder)
    {
        // The walk starts from the parent, because the folder's own settings files are already
        // among its build files. A settings file at the repository root is still returned before
        // the walk stops. ".git" counts whether it is a folder or a file.
        var dir = Directory.GetParent(Path.GetFullPath(folder));
        while (dir != null)
        {
            foreach (string name in new[] { "settings.gradle", "settings.gradle.kts" })
            {
                string c = Path.Combine(dir.FullName, name);
                if (File.Exists(c)) yield return c;
            }
            // Al confine di un repo ci si ferma: sopra è di un altro progetto.
            if (Directory.Exists(Path.Combine(dir.FullName, ".git")) || File.Exists(Path.Combine(dir.FullName, ".git")))
                yield break;
            dir = dir.Parent;
        }
    }

    /// <summary>
    /// The lookbehind adds a hyphen only after a lowercase letter or digit. "fooBar" becomes
    /// "foo-bar", "api2Core" becomes "api2-core", and "HTTPClient" becomes "httpclient".
    /// </summary>
    private static string Kebab(string camel)
        => Regex.Replace(camel, "(?<=[a-z0-9])([A-Z])", "-$1").ToLowerInvariant();

    // ------------------------------------------------------------------ .NET

    private static void DotNet(List<CodeProgramLocation> programs, Dictionary<string, List<string>> files,
                               List<CodeBridge> bridges, List<string> warnings)
    {
        // I progetti .csproj/.vbproj: quelli MSBuild dichiarano `<ProjectReference>`, quelli di
        // Visual Studio 2002/2003 (radice `VisualStudioProject`) riferiscono gli altri progetti
        // per GUID, e `DotNetProject` li legge.
        bool IsProject(string c) => c.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
                                    || c.EndsWith(".vbproj", StringComparison.OrdinalIgnoreCase);
        var fileInfos = new List<(CodeProgramLocation P, string File, XDocument Doc, DotNetProject? Guid)>();
        foreach (var p in programs)
        {
            foreach (string f in files[p.Key].Where(IsProject))
            {
                XDocument doc;
                try { doc = XDocument.Load(f); }
                catch (Exception ex) { warnings.Add($"{p.Key}: {f} non si legge come XML ({ex.Message}): i suoi ponti .NET non ci sono"); continue; }
                DotNetProject? guid = null;
                // LocalName ignores any XML namespace on the root.
                if (doc.Root?.Name.LocalName == "VisualStudioProject")
                {
                    // Un progetto di Visual Studio 2002/2003 non ha `<ProjectReference>`: riferisce
                    // gli altri progetti per GUID.
                    try { guid = DotNetProject.Load(f); }
                    catch (Exception ex) { warnings.Add($"{p.Key}: {f} non si legge come progetto di Visual Studio 2002/2003 ({ex.Message}): i suoi ponti per GUID non ci sono"); }
                }
                fileInfos.Add((p, f, doc, guid));
            }
        }

        // Il GUID di ogni progetto di Visual Studio 2002/2003 e le cartelle program che lo
        // contengono. Un GUID che sta in più cartelle non dice quale sia il progetto giusto: lì
        // nessun ponte, solo un avvertimento.
        var byGuid = fileInfos.Where(d => d.Guid?.ProjectGuid != null)
            .GroupBy(d => d.Guid!.ProjectGuid!, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Guid: g.Key, Owners: g.Select(d => d.P.Key).Distinct(StringComparer.Ordinal).ToList()))
            .ToDictionary(g => g.Guid, g => g.Owners, StringComparer.OrdinalIgnoreCase);
        foreach (var (p, f, doc, guid) in fileInfos)
        {
            string lang = f.EndsWith(".vbproj", StringComparison.OrdinalIgnoreCase) ? "visualbasic" : "csharp";
            // Matching by local name makes the MSBuild namespace irrelevant. A reference in any
            // ItemGroup counts, including a conditional one.
            foreach (XElement pr in doc.Descendants().Where(e => e.Name.LocalName == "ProjectReference"))
            {
                string? include = pr.Attribute("Include")?.Value;
                if (string.IsNullOrWhiteSpace(include)) continue;
                // The include is relative to the project file's folder. Backslashes become the
                // platform separator so the path also resolves where that is '/'.
                string full = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f)!, include.Replace('\\', Path.DirectorySeparatorChar)));
                string? other = OwnerOf(programs, full);
                if (other != null && other != p.Key)
                    bridges.Add(new CodeBridge(p.Key, other, lang, $"{Rel(f)}: ProjectReference {include}"));
            }
            // `Reference Project="{GUID}" Name="..."` di Visual Studio 2002/2003 è una dipendenza
            // per GUID, non per percorso: il nome del progetto da solo non basta.
            foreach ((string? dep, string depName) in guid?.ProjectReferenceGuids ?? [])
            {
                // A GUID that no scanned project defines gives nothing.
                if (dep == null || !byGuid.TryGetValue(dep, out var owners)) continue;
                var others = owners.Where(o => o != p.Key).ToList();
                // The GUID exists only in this same folder, so there is no cross-folder bridge.
                if (others.Count == 0) continue;
                // The owners list includes this project's own folder. Owners [A, B] seen from A
                // give a warning, not a bridge to B.
                if (owners.Count > 1)
                    warnings.Add($"{p.Key}: {Rel(f)} riferisce il progetto {depName} ({{{dep}}}), che è in più cartelle program ({string.Join(", ", owners)}): non si sa quale, nessun ponte");
                else
                    bridges.Add(new CodeBridge(p.Key, others[0], lang, $"{Rel(f)}: Reference Project {depName} {{{dep}}}"));
            }
        }
    }

    // ------------------------------------------------------------------ VISUAL C++

    private static void VisualCpp(List<CodeProgramLocation> programs, Dictionary<string, List<string>> files,
                                  List<CodeBridge> bridges, List<string> warnings)
    {
        // Un `<ProjectReference>` di un .vcxproj punta a un progetto C/C++: il linguaggio è `cpp`.
        foreach (var p in programs)
        {
            foreach (string vcxproj in files[p.Key].Where(f => f.EndsWith(".vcxproj", StringComparison.OrdinalIgnoreCase)))
            {
                VcxProject vcx = ClangVcxProjects.Load(vcxproj);
                // I problemi di questo .vcxproj diventano avvertimenti della cartella.
                foreach (string problem in vcx.Problems.Where(x => x.StartsWith(Path.GetFullPath(vcxproj) + ":", StringComparison.Ordinal)))
                    warnings.Add($"{p.Key}: {problem}: i suoi ponti C / C++ non ci sono");
                foreach (string reference in vcx.References)
                {
                    string? other = OwnerOf(programs, reference);
                    if (other != null && other != p.Key)
                        bridges.Add(new CodeBridge(p.Key, other, "cpp", $"{Rel(vcxproj)}: ProjectReference {Path.GetFileName(reference)}"));
                }
            }
        }
    }

    // ------------------------------------------------------------------ util

    private static string Rel(string path)
        => Path.GetFileName(Path.GetDirectoryName(path)) + "/" + Path.GetFileName(path);

    private static readonly HashSet<string> SkippedDirs = new(StringComparer.OrdinalIgnoreCase)
        { ".git", "node_modules", "target", "build", "bin", "obj", ".gradle", ".idea", ".mde-code", "out" };

    /// <summary>
    /// Multiline makes ^ and $ work per line. An include whose arguments continue on the next line
    /// keeps only the names on its first line.
    /// </summary>
    private static readonly Regex IncludeLine = new(@"^\s*include\b(?<args>.*)$", RegexOptions.Multiline);
    private static readonly Regex Quoted = new("[\"'](?<p>[^\"']+)[\"']");
    /// <summary>
    /// This covers both new File(settingsDir, '...') and file('...') as projectDir values.
    /// </summary>
    private static readonly Regex ProjectDir = new(
        @"project\(\s*[""'](?<p>:?[^""']+)[""']\s*\)\s*\.projectDir\s*=\s*(?:new\s+File\(\s*settingsDir\s*,\s*|file\(\s*)[""'](?<d>[^""']+)[""']");
    /// <summary>
    /// This accepts project(':a'), project(path: ':a') and project(path = ":a").
    /// </summary>
    private static readonly Regex ProjectDep = new(@"project\(\s*(?:path\s*[:=]\s*)?[""'](?<p>:[^""']*)[""']");
    /// <summary>
    /// \b stops "subprojects.foo" from matching.
    /// </summary>
    private static readonly Regex TypesafeDep = new(@"\bprojects\.(?<p>[A-Za-z0-9_.]+)");
}
