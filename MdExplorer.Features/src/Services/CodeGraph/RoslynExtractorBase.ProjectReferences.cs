// MdExplorer — code-graph feature, Roslyn analysis of a .NET solution (end F3; Roslyn 5.x).
using Microsoft.CodeAnalysis;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Extracts the code graph of a .NET solution. Load through Roslyn's MSBuild workspace
/// (which registers the MSBuild SDKs, via <see cref="RoslynMsBuild"/>), then walk every project's
/// compilation: `calls` edges are the invocations resolved by the semantic model — to the method they
/// actually target (overrides included); `inherits` edges are the base classes and implemented
/// interfaces; `references` edges are the project references, read from the .csproj/.vbproj (the F4
/// manifest reads the `PackageReference`s of the same files). F3 adds the containment: every type is a
/// `codetype` node, every method a `function` node, every project a `project` node, linked by
/// `declares` and `case-of` — and the calls are now attributed to the function that holds them, not to
/// the type. A call whose callee is not in the solution — a library method — gets an external `codeapi`
/// node, so the chain is complete. An `<ItemGroup><Compile .../></ItemGroup>` that is actually used
/// comes out as `explicit-reference` (it is an articulation, not a noise); a sibling project that claims
/// the same file is resolved by what MSBuild actually did. From F5 on it also walks each tree for
/// relationships the compiler has no invocation for: a `nameof(X)` argument is a `name-usage` edge to X,
/// the documentation comment's `&lt;see cref&gt;`/`&lt;seealso cref&gt;` are the `documents` edges; both leave the file
/// so hot+type can load it.
/// <para>An abstract <see cref="ICodeExtractor"/>: <see cref="RoslynCSharpExtractor"/> (`csharp`,
/// `*.csproj`) and <see cref="RoslynVisualBasicExtractor"/> (`vbnet`, `*.vbproj`) load
/// with this one's project loop and differ only in the Roslyn-object -> model mapping they inject.
/// Both languages' graph is on the same vocabulary (a 3rd language is a new adapter; a reader is none).</para></summary>
public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    #region referenced_groups — which other project in the solution each project uses
    /// <summary>For each project, the other projects in the analysed solution it uses: first its project
    /// references, then the projects it records by GUID. A GUID that no project claims is resolved to a
    /// compiled library with the same assembly name, or to the one other project producing that assembly;
    /// a GUID that several project files claim is settled by the solutions that name them. Every choice,
    /// and every reference left unresolved, is reported as a warning.</summary>
    private static Dictionary<ProjectGroup, List<ProjectGroup>> ReferencedGroups(List<ProjectGroup> groups, Dictionary<string, ProjectGroup> byKey, CodeWarnings warnings, Dictionary<ProjectGroup, List<string>> borrowed, Lazy<List<string>> librariesOnDisk, Lazy<List<(string File, List<(string Guid, string? File, string Written)> Entries)>>? solutions = null)
    {
        // A GUID may be claimed by more than one project file (a copied .csproj keeps its GUID): count
        // the claimants first, then read the references.
        var claimed = groups.Where(g => g.Project?.ProjectGuid is not null)
            .GroupBy(g => g.Project.ProjectGuid!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        var result = new Dictionary<ProjectGroup, List<ProjectGroup>>();
        foreach (var g in groups)
        {
            var refs = new List<ProjectGroup>();
            foreach (var r in g.Project?.ProjectReferences ?? [])
            {
                // A path reference that matches no analysed project is dropped without a warning.
                // Duplicates are kept once.
                if (byKey.TryGetValue(r, out var t) && !refs.Contains(t)) refs.Add(t);
            }
            // GUID references are read after the path references, so path-resolved projects come
            // first in the list.
            foreach (var reference in g.Project?.ProjectReferenceGuids ?? [])
            {
                var (guid, name) = reference;
                if (!claimed.TryGetValue(guid, out var claimants))
                {
                    var borrowedFrom = BorrowLibrary(name, g, groups, librariesOnDisk, out var from, out var sieze);
                    // Another project of the solution that produces an assembly with the same name.
                    var otherPlace = groups.Where(x => !ReferenceEquals(x, g) && string.Equals(x.SourceOfAssembly, name, StringComparison.OrdinalIgnoreCase)).ToList();
                    // The explanation is added only when exactly one other project produces the
                    // assembly. Two or more give no text.
                    var (explain, explainEn) = otherPlace.Count == 1
                        ? ($" I suoi simboli portano ai sorgenti di {otherPlace[0].Project.File}, che produce un assembly con lo stesso nome.",
                            $" Its symbols lead to the sources of {otherPlace[0].Project.File}, which produces an assembly with the same name.")
                        : ("", "");
                    // A borrowed library takes precedence over another project that produces the
                    // same assembly. That project is then named only in the warning text and is
                    // not added to the references.
                    if (borrowedFrom is not null)
                    {
                        // The reference comes out of the library the solution itself built: its names
                        // resolve, and its path is recorded as borrowed.
                        Add(borrowed, g, borrowedFrom);
                        warnings.Add("reference-resolved-otherwise", UiText.Say(
                            $"{Path.GetFileName(g.Project.File)}: riferisce il progetto {name} ({{{guid}}}), che non è fra i sorgenti analizzati: si usa la libreria {Path.GetFileName(borrowedFrom)} con lo stesso nome di assembly, {From(project: from, library: borrowedFrom, italian: true)}.{explain}",
                            $"{Path.GetFileName(g.Project.File)}: references the project {name} ({{{guid}}}), which is not among the analysed sources: the library {Path.GetFileName(borrowedFrom)} with the same assembly name, {From(project: from, library: borrowedFrom, italian: false)}, is used.{explainEn}"));
                    }
                    else if (otherPlace.Count == 1)
                    {
                        if (!refs.Contains(otherPlace[0])) refs.Add(otherPlace[0]);
                        warnings.Add("reference-resolved-otherwise", UiText.Say(
                            $"{Path.GetFileName(g.Project.File)}: riferisce il progetto {name} ({{{guid}}}), che nessun progetto dichiara: si usa {otherPlace[0].Project.File}, che produce un assembly con lo stesso nome.",
                            $"{Path.GetFileName(g.Project.File)}: references the project {name} ({{{guid}}}), which no project declares: {otherPlace[0].Project.File}, which produces an assembly with the same name, is used."));
                    }
                    else
                    {
                        // Nothing to borrow and no other place: the reference stays an unresolved name.
                        warnings.Add("referenced-project-missing", UiText.Say(
                            $"{Path.GetFileName(g.Project.File)}: riferisce il progetto {name} ({{{guid}}}), che non è fra i sorgenti analizzati{sieze ?? ""}: ciò che ne usa resta un nome non risolto.",
                            $"{Path.GetFileName(g.Project.File)}: references the project {name} ({{{guid}}}), which is not among the analysed sources{sieze ?? ""}: what uses it stays an unresolved name."));
                    }
                }
                else if (claimants.Count > 1)
                {
                    // Which claimant the solutions that contain the referencing project prescribe.
                    var (its, voters, people) = BySolution(g, guid, claimants, solutions);
                    if (its.Count == 1)
                    {
                        // The one project the solution prescribes — also when its written path had to be
                        // found again because the solution was moved.
                        if (its[0] != g && !refs.Contains(its[0])) refs.Add(its[0]);
                        // With no repaired paths, the extra note is empty.
                        var absent = people.Count == 0 ? "" : UiText.Say(
                            $" (il percorso scritto nella soluzione, {string.Join(", ", people)}, non esiste: la soluzione è stata spostata; si usa il progetto a cui arriva lo stesso percorso con meno risalite, o il solo con la stessa parte finale)",
                            $" (the path written in the solution, {string.Join(", ", people)}, does not exist: the solution was moved; the project reached by the same path with fewer «..», or the only one with the same end, is used)");
                        warnings.Add("reference-resolved-otherwise", UiText.Say(
                            $"{Path.GetFileName(g.Project.File)}: il progetto {name} ({{{guid}}}) che riferisce è in {claimants.Count} file di progetto; si usa {its[0].Project.File}, quello della soluzione {string.Join(", ", voters.Select(Path.GetFileName))}{absent}.",
                            $"{Path.GetFileName(g.Project.File)}: the project {name} ({{{guid}}}) it references is in {claimants.Count} project files; {its[0].Project.File} is used, the one of the solution {string.Join(", ", voters.Select(Path.GetFileName))}{absent}."));
                    }
                    else
                    {
                        // No solution containing the referencer names a claimant: any solution that
                        // names exactly one of them decides.
                        if (its.Count == 0)
                        {
                            // This second pass lets any solution vote. Its list of repaired paths
                            // is not reported.
                            var (elected, sol, _) = BySolution(g, guid, claimants, solutions, everySolution: true);
                            if (elected.Count == 1)
                            {
                                if (elected[0] != g && !refs.Contains(elected[0])) refs.Add(elected[0]);
                                warnings.Add("reference-resolved-otherwise", UiText.Say(
                                    $"{Path.GetFileName(g.Project.File)}: il progetto {name} ({{{guid}}}) che riferisce è in {claimants.Count} file di progetto, e nessuna soluzione (.sln) contiene chi lo riferisce; si usa {elected[0].Project.File}, l'unico indicato dalle soluzioni che nominano quel progetto ({string.Join(", ", sol.Select(Path.GetFileName))}).",
                                    $"{Path.GetFileName(g.Project.File)}: the project {name} ({{{guid}}}) it references is in {claimants.Count} project files, and no solution (.sln) contains what references it; {elected[0].Project.File} is used, the only one the solutions naming that project point to ({string.Join(", ", sol.Select(Path.GetFileName))})."));
                                // This moves on to the next GUID reference of the same project.
                                // Neither the library borrow nor the ambiguity warning happens.
                                continue;
                            }
                        }
                        // Still ambiguous: the compiled library is borrowed when there is one, otherwise
                        // the name stays unresolved.
                        var borrowedFrom2 = BorrowLibrary(name, g, groups, librariesOnDisk, out _, out _);
                        // Even an ambiguous GUID records the borrowed library, so its names still
                        // resolve.
                        if (borrowedFrom2 is not null) Add(borrowed, g, borrowedFrom2);
                        var restante = borrowedFrom2 is null
                            ? "ciò che ne usa resta un nome non risolto."
                            : "si usa la libreria compilata " + borrowedFrom2 + ": i nomi si risolvono, ma i cammini si fermano lì senza entrare nei sorgenti del progetto.";
                        var restanteEn = borrowedFrom2 is null
                            ? "what uses it stays an unresolved name."
                            : "the compiled library " + borrowedFrom2 + " is used: the names resolve, but the roads stop there without entering the project's sources.";
                        // When its.Count is 0, voters comes from the first call and is empty. So
                        // the text says only that no containing solution decides.
                        warnings.Add("referenced-project-ambiguous", UiText.Say(
                            $"{Path.GetFileName(g.Project.File)}: il progetto {name} ({{{guid}}}) che riferisce è in {claimants.Count} file di progetto ({string.Join(", ", claimants.Select(f => f.Project.File))}): non si sa quale{(its.Count > 1 ? " (le soluzioni " + string.Join(", ", voters.Select(Path.GetFileName)) + " ne indicano di diversi)" : ", e nessuna soluzione (.sln) che contiene il progetto lo dice")}; {restante}",
                            $"{Path.GetFileName(g.Project.File)}: the project {name} ({{{guid}}}) it references is in {claimants.Count} project files ({string.Join(", ", claimants.Select(f => f.Project.File))}): which one is unknown{(its.Count > 1 ? " (the solutions " + string.Join(", ", voters.Select(Path.GetFileName)) + " point to different ones)" : ", and no solution (.sln) containing the project says")}; {restanteEn}"));
                    }
                }
                else
                {
                    // A single claimant is used directly. A project that claims the GUID it
                    // references is not added as its own reference.
                    if (!ReferenceEquals(claimants[0], g) && !refs.Contains(claimants[0])) refs.Add(claimants[0]);
                }
            }
            // Every group gets an entry, and the entry is an empty list when it has no project or
            // no resolved references.
            result[g] = refs;
        }
        return result;
    }

    /// <summary>Which claimants of a GUID the solutions prescribe, which solutions those are, and which
    /// written paths no longer existed and had to be found again. Normally a solution votes only when it
    /// also contains the referencing project; with <paramref name="everySolution"/> every solution does.
    /// A written path that no longer exists is aimed at a project through
    /// <see cref="VisualStudioSolution.FewerUpLevels"/>, then <see cref="VisualStudioSolution.Tail"/>,
    /// then the one project sharing the longest end with it.</summary>
    private static (List<ProjectGroup> Its, List<string> Using, List<string> People) BySolution(ProjectGroup g, string guid, List<ProjectGroup> found, Lazy<List<(string File, List<(string Guid, string? File, string Written)> Entries)>>? solutions, bool everySolution = false)
    {
        var its = new List<ProjectGroup>();
        var voters = new List<string>();
        var people = new List<string>();
        // Without solutions, or when the referencing project has no GUID, this returns three empty
        // lists. That holds even with everySolution, and callers read it as "no solution decides".
        if (solutions is null || g.Project?.ProjectGuid is null) return (its, voters, people);
        // Reading Value is what first loads the solutions. This method is reached only for a GUID
        // with more than one claimant, so solutions are read only then.
        foreach (var (solution, entries) in solutions.Value)
        {
            // Unless every solution is asked, a solution votes only when it names the referencer.
            if (!everySolution && !entries.Any(e => string.Equals(e.Guid, g.Project.ProjectGuid, StringComparison.OrdinalIgnoreCase))) continue;
            // Entries without a resolved file cannot match a claimant and are skipped.
            foreach (var p in entries.Where(e => e.File is not null && string.Equals(e.Guid, guid, StringComparison.OrdinalIgnoreCase)))
            {
                // A copy the voter names that is still in the set is the answer by itself; a path that
                // no longer exists is looked for with fewer «..».
                var it = found.FirstOrDefault(f => string.Equals(Path.GetFullPath(f.Project.File), p.File, StringComparison.OrdinalIgnoreCase));
                // Repair is tried only when no claimant matches the written path and that path is
                // missing on disk. A written path that exists but is not one of the claimants
                // casts no vote.
                if (it is null && !File.Exists(p.File))
                {
                    // The first candidate path that matches a claimant wins.
                    foreach (var candidate in VisualStudioSolution.FewerUpLevels(solution, p.Written))
                    {
                        it = found.FirstOrDefault(f => string.Equals(Path.GetFullPath(f.Project.File), candidate, StringComparison.OrdinalIgnoreCase));
                        if (it is not null) break;
                    }
                    if (it is null)
                    {
                        // The only project of the set that ends where the written path ends. One is
                        // taken, none or more is none — two winners is a tie, not an answer.
                        var tail = VisualStudioSolution.Tail(p.Written);
                        // When no tail can be taken from the written path, this step finds
                        // nothing.
                        var written = tail is null ? new List<ProjectGroup>() : found
                            .Where(f => Path.GetFullPath(f.Project.File).Replace('\\', '/').EndsWith('/' + tail, StringComparison.OrdinalIgnoreCase)).ToList();
                        if (written.Count == 1) it = written[0];
                    }
                    if (it is null)
                    {
                        // The one project that shares the longest end with the written path — at least
                        // its folder and file name.
                        var written = p.Written.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                        // found is never empty here, because the only caller passes the claimants
                        // of a GUID claimed more than once. Max would throw on an empty set.
                        var best = found.Max(f => SharedTail(f.Project.File, written));
                        var closest = found.Where(f => SharedTail(f.Project.File, written) == best).ToList();
                        // At least the folder and the file name must match, and only one project
                        // may reach that length. For example, written ..\Lib\Lib.csproj against
                        // C:\src\Lib\Lib.csproj shares 2 segments and is taken. A second project
                        // that also shares 2 makes a tie, which gives no answer.
                        if (best >= 2 && closest.Count == 1) it = closest[0];
                    }
                    // Only written paths that had to be found again are recorded. They produce the
                    // "solution was moved" note.
                    if (it is not null && !people.Contains(p.Written)) people.Add(p.Written);
                }
                if (it is not null)
                {
                    // Each claimant is counted once. More than one entry means the voting
                    // solutions disagree.
                    if (!its.Contains(it)) its.Add(it);
                    if (!voters.Contains(solution)) voters.Add(solution);
                }
            }
        }
        return (its, voters, people);

        static int SharedTail(string file, string[] written)
        {
            // Segments are compared from the end, case-insensitively. For example,
            // C:\x\Lib\Lib.csproj against ["..","Lib","Lib.csproj"] gives 2.
            var parts = Path.GetFullPath(file).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var n = 0;
            while (n < parts.Length && n < written.Length && string.Equals(parts[^(n + 1)], written[^(n + 1)], StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }
    }

    /// <summary>The solutions the analysis reads, each with its entries: every <c>.sln</c> under the
    /// analysed files' common directory, plus those in each directory above it while that directory still
    /// lies under the project path. A solution that cannot be read is reported once and skipped.</summary>
    private static List<(string File, List<(string Guid, string? File, string Written)> Entries)> SolutionsAround(string? common, string? projectPath, CodeWarnings warnings)
    {
        // With no common directory, or one that does not exist, no solution is read and none
        // votes.
        if (common is null || !Directory.Exists(common)) return [];
        var files = new List<string>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        try { files.AddRange(Directory.EnumerateFiles(common, "*.sln", options)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The directories above the common one, as long as they are still under the project path: only
        // the solutions directly inside each.
        var own = projectPath is null ? null : Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar);
        // The search starts at the parent of the common directory, because the common directory
        // itself was already searched recursively.
        var step = Path.GetDirectoryName(Path.GetFullPath(common).TrimEnd(Path.DirectorySeparatorChar));
        // Appending the separator to both sides keeps C:\src2 from counting as under C:\src. The
        // climb stops once it leaves the project path.
        while (step is not null && own is not null &&
            (step + Path.DirectorySeparatorChar).StartsWith(
                own + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // Above the common directory only solutions lying directly in each directory are
            // taken, not their subtrees.
            try { files.AddRange(Directory.EnumerateFiles(step, "*.sln", new EnumerationOptions { IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive })); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            step = Path.GetDirectoryName(step);
        }
        var result = new List<(string File, List<(string Guid, string? File, string Written)> Entries)>();
        // The solutions are deduplicated and sorted case-insensitively, so voters are always
        // listed in the same order.
        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // A solution that cannot be read says so once, where it was found, and casts no vote.
            try { result.Add((file, VisualStudioSolution.Entries(file))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught. Any other exception from reading a
                // solution leaves the method.
                warnings.Add("file-unreadable", UiText.Say(
                    $"{Path.GetFileName(file)}: la soluzione non si legge ({ex.Message}), e non serve a scegliere fra progetti con lo stesso GUID.",
                    $"{Path.GetFileName(file)}: the solution cannot be read ({ex.Message}), and is not used to choose between projects with the same GUID."));
            }
        }
        return result;
    }

    /// <summary>The directory every entry sits in, climbed until nothing more is common — the folder the
    /// user chose, not one above it that also holds the build; null when none are common (different
    /// drives) or there are no entries at all.</summary>
    private static string? CommonDirectory(IEnumerable<string> files)
    {
        string? common = null;
        // Null or empty entries are ignored. If none remain, the result is null.
        foreach (var f in files.Where(f => !string.IsNullOrEmpty(f)))
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(f))!;
            common ??= dir;
            // Climb until this file's directory lies under common, with the same separator rule as
            // above. For example, with common C:\a\b and dir C:\a\bc, C:\a\bc\ does not start with
            // C:\a\b\, so common becomes C:\a.
            while (common is not null && !(dir + Path.DirectorySeparatorChar).StartsWith(common.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                common = Path.GetDirectoryName(common);
            // Climbing past the root means two files share no directory, such as files on
            // different drives, so the whole answer is null.
            if (common is null) return null;
        }
        return common;
    }

    /// <summary>The <c>.dll</c>s under a directory, recursively — what a project compiled into, found at
    /// its <c>bin\</c> or another of the usual places. Null directory or one that does not exist: nothing.</summary>
    private static List<string> LibrariesUnder(string? directory)
    {
        if (directory is null || !Directory.Exists(directory)) return [];
        // On an enumeration error the result is empty rather than partial, because ToList runs
        // inside the try.
        try { return Directory.EnumerateFiles(directory, "*.dll", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive }).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Records a library under the project that borrowed it, once (the group and path).</summary>
    private static void Add(Dictionary<ProjectGroup, List<string>> map, ProjectGroup g, string path)
    {
        if (!map.TryGetValue(g, out var list)) map[g] = list = [];
        // The same path is recorded once, ignoring case.
        if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
    }

    #endregion

    #region helpers
    /// <summary>An assembly's identity as its metadata records it, read once per file and then kept;
    /// null when the file is not a readable assembly.</summary>
    private static System.Reflection.AssemblyName? AssemblyNameOf(string path)
    {
        // The lock is held across the file read, so concurrent lookups run one at a time.
        lock (AssemblyNames)
        {
            if (AssemblyNames.TryGetValue(path, out var known)) return known;
            System.Reflection.AssemblyName? name = null;
            try { name = System.Reflection.AssemblyName.GetAssemblyName(path); }
            catch (Exception ex) when (ex is IOException or BadImageFormatException or UnauthorizedAccessException or ArgumentException) { }
            // A file that is not a readable assembly is cached as null too, so it is never read
            // again.
            return AssemblyNames[path] = name;
        }
    }

    /// <summary>Where a borrowed library comes from: the project that references it, or — when no project
    /// does (<paramref name="project"/> null) — the folder it lies in.</summary>
    private static string From(string? project, string library, bool italian)
    {
        // A null project means the library was found only by its folder.
        if (project is null)
            return italian
                ? "che nessun progetto riferisce ma sta in " + Path.GetDirectoryName(library)
                : "which no project references but lies in " + Path.GetDirectoryName(library);
        return italian
            ? "riferita da " + Path.GetFileName(project)
            : "referenced by " + Path.GetFileName(project);
    }

    #endregion
}
