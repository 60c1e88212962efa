using System.Globalization;
using System.Security.Cryptography;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
///     Il punto comune di <see cref="CSharpExtractor" /> e <see cref="VbNetExtractor" />: <see cref="Extract" />.
///     Apparteneva all'una e all'altra: due copie, una per linguaggio, che dicevano la stessa cosa.
/// </summary>
public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    public const string SqlLanguage = "sql";

    public const string OwnEventCallee = "handles";

    public const string LibraryCallbackCallee = "library-calls";

    private const int TypeStoredProcedure = -1;
    private const int TypeMaybe = -2;

    private static IReadOnlyList<MetadataReference>? _runtimeReferences;
    private readonly ILogger _logger;

    // ---------------------------------------------------------------------
    //  linguaggio: cosa varia tra i due sottotipi
    // ---------------------------------------------------------------------

    public abstract string LanguageId { get; }
    public abstract string ExtractorVersion { get; }

    protected abstract IEnumerable<AttributeShape> AttributesOf(SyntaxNode declaration);

    /// <summary>
    /// L'estensione dei file di progetto del linguaggio: senza le ultime quattro lettere è quella dei suoi
    /// sorgenti.
    /// </summary>
    protected abstract string ProjectExtension { get; }

    /// <summary>
    /// Parsa il testo con le opzioni che il linguaggio richiede per quel progetto.
    /// </summary>
    protected abstract SyntaxTree Parse(string text, string path, DotNetProject? project);

    /// <summary>Compila: ogni sorgente del progetto, un riferimento per ogni suo riferimento.</summary>
    protected abstract Compilation Compile(string name, IReadOnlyList<SyntaxTree> trees,
        IReadOnlyList<MetadataReference> references, DotNetProject project);

    /// <summary>Il sottotipo dell'altro linguaggio.</summary>
    protected abstract RoslynExtractorBase Counterpart();

    protected abstract IEnumerable<SyntaxNode> TypeDeclarations(SyntaxNode root);

    /// <summary>
    ///     Un'invocazione: chiamata + modello semantico → callee canonica + <paramref name="shape" />.
    /// </summary>
    protected abstract bool IsInvocation(SyntaxNode node, SemanticModel model, out InvocationShape shape);

    protected abstract bool IsCreation(SyntaxNode node, out string typeName,
        out IReadOnlyList<SyntaxNode> arguments);

    protected abstract bool IsAssignment(SyntaxNode node, out AssignmentShape shape);

    protected abstract bool IsWholeString(SyntaxNode node, out IReadOnlyList<StringPart> parts);

    protected abstract bool IsRaise(SyntaxNode node, out SyntaxNode eventNode);

    protected abstract bool IsSubscription(SyntaxNode node, out SyntaxNode eventNode, out SyntaxNode handlerNode,
        out bool certain);

    /// <summary>
    /// Case-insensitive come il linguaggio (VB: <see langword="true" />).
    /// </summary>
    protected virtual bool IgnoresCase { get; } = false;

    public string ExtractorName => "roslyn";
    public string Availability => "ready";

    /// <summary>
    /// Any language other than Visual Basic is reported as C#.
    /// </summary>
    private static string LanguageIdOf(ISymbol symbol) =>
        symbol.Language == "Visual Basic" ? "visualbasic" : "csharp";

    // ---------------------------------------------------------------------
    //  altro linguaggio: progetti referenziati che lo parlano
    // ---------------------------------------------------------------------

    /// <summary>
    /// Aggiunge, come gruppi a parte, i progetti dell'altro linguaggio che i progetti riferiscono (per Guid, per
    /// percorso o per nome di libreria), ognuno compilato a parte. Si cercano sotto la cartella comune dei
    /// sorgenti e sotto le cartelle sopra di essa, finché si resta dentro quella del progetto.
    /// </summary>
    private void AddForeignGroups(List<ProjectGroup> groups, Dictionary<string, ProjectGroup> byKey,
        CodeExtractionRequest request, CodeWarnings warnings, CancellationToken ct)
    {
        var other = Counterpart();
        var dir = CommonDirectory(request.AllFiles.Select(f => f.AbsolutePath));
        if (other is null || dir is null || !Directory.Exists(dir))
            return;
        var loadedByPath = new Dictionary<string, DotNetProject>(StringComparer.OrdinalIgnoreCase);
        var underOf = new Dictionary<string, List<DotNetProject>>(StringComparer.OrdinalIgnoreCase);
        var levels = new List<string> { Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) };
        var solutionDir = request.ProjectPath is null
            ? null
            : Path.GetFullPath(request.ProjectPath).TrimEnd(Path.DirectorySeparatorChar);
        string? up = Path.GetDirectoryName(levels[0]);
        // The separator is appended to both sides so that a sibling folder whose name merely
        // begins with the project folder's name does not count as inside it. With a project folder
        // at C:\s and sources under C:\s\a\b, the levels are C:\s\a\b, C:\s\a and C:\s.
        while (solutionDir is not null && up is not null &&
               (up + Path.DirectorySeparatorChar).StartsWith(
                   solutionDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            levels.Add(up);
            up = Path.GetDirectoryName(up);
        }

        // Un progetto si legge una volta sola, anche se lo si trova da più livelli.
        DotNetProject? Load(string file)
        {
            if (loadedByPath.TryGetValue(file, out var known))
                return known;
            try
            {
                var project = DotNetProject.Load(file);
                loadedByPath[file] = project;
                return project;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                warnings.Add("file-unreadable",
                    UiText.Say($"{file}: non leggibile ({ex.Message})", $"{file}: cannot be read ({ex.Message})"));
                return null;
            }
        }

        // I progetti dell'altro linguaggio che soddisfano la condizione, dal livello più vicino in su: vince il
        // primo livello che ne ha almeno uno.
        List<DotNetProject> Find(Func<DotNetProject, bool> match)
        {
            foreach (var level in levels)
            {
                if (!underOf.TryGetValue(level, out var projects))
                {
                    var sep = Path.DirectorySeparatorChar;
                    IEnumerable<string> files;
                    try
                    {
                        files = Directory.EnumerateFiles(level, "*" + other.ProjectExtension, new EnumerationOptions
                            {
                                RecurseSubdirectories = true, IgnoreInaccessible = true,
                                MatchCasing = MatchCasing.CaseInsensitive
                            })
                            .Where(f => !f.Contains($"{sep}bin{sep}", StringComparison.OrdinalIgnoreCase)
                                        && !f.Contains($"{sep}obj{sep}", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // An unreadable level counts as having no projects instead of stopping the
                        // search.
                        files = [];
                    }

                    // Unreadable project files come back as null and are dropped. The list is
                    // cached per level even when empty, so a level is scanned once.
                    projects = files.Select(Load).OfType<DotNetProject>().ToList();
                    underOf[level] = projects;
                }

                // The nearest level with at least one match wins, and matches further up are not
                // looked at.
                var found = projects.Where(match).ToList();
                if (found.Count > 0)
                    return found;
            }

            return [];
        }

        // Una coda invece della ricorsione: un progetto che si referenzia (anche indirettamente) non finiva più.
        var queue = new Queue<ProjectGroup>(groups.Where(g => g.Project is not null));
        while (queue.Count > 0)
        {
            // Cancellation is checked once per processed group.
            ct.ThrowIfCancellationRequested();
            var group = queue.Dequeue();
            // Guids already owned by a group are skipped, so an already loaded project is not
            // reached again.
            var byGuid = group.Project!.ProjectReferenceGuids.Select(r => r.Project)
                .Where(guid => !string.IsNullOrEmpty(guid) && !byKey.Values.Any(g =>
                    string.Equals(g.Project?.ProjectGuid, guid, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var byPath = group.Project.ProjectReferences
                .Where(p => string.Equals(Path.GetExtension(p), other.ProjectExtension, StringComparison.OrdinalIgnoreCase)
                            && !byKey.ContainsKey(p))
                .ToList();
            // I nomi delle librerie riferite: quelli dei riferimenti a progetto e quelli dei riferimenti compilati.
            var names = group.Project.ProjectReferenceGuids.Where(r => !string.IsNullOrEmpty(r.Hint))
                .Select(r => r.Hint)
                .Concat(group.Project.Libraries.Concat(group.Project.MissingLibraries)
                    .Select(l => Path.GetFileNameWithoutExtension(l)))
                .Where(n => !string.IsNullOrEmpty(n) && !groups.Any(g =>
                    string.Equals(g.Project?.EffectiveAssemblyName, n, StringComparison.OrdinalIgnoreCase)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                var found = Find(c => string.Equals(c.EffectiveAssemblyName, name, StringComparison.OrdinalIgnoreCase));
                // Only an unambiguous match is used. A name produced by two projects, or by one
                // already grouped, is left to the compiled library.
                if (found.Count == 1 && !byKey.ContainsKey(found[0].File))
                    byName[found[0].File] = name!;
            }

            // A group with nothing new to add is not processed further.
            if (byGuid.Count == 0 && byPath.Count == 0 && byName.Count == 0)
                continue;

            // Distinct works on instances: the same file always comes back as the same object from
            // Load's cache, so a project reached by Guid, by path and by name at once is added
            // only once.
            var referencedProjects = byGuid
                .SelectMany(guid => Find(c => string.Equals(c.ProjectGuid, guid, StringComparison.OrdinalIgnoreCase)))
                .Concat(byPath.SelectMany(path =>
                    Load(path) is { } loaded ? new[] { loaded } : Array.Empty<DotNetProject>()))
                .Concat(byName.Keys.Select(file => loadedByPath[file]))
                .Where(p => !byKey.ContainsKey(p.File))
                .Distinct()
                .ToList();
            foreach (var project in referencedProjects)
            {
                // This stays null for projects reached only by Guid or by path.
                byName.TryGetValue(project.File, out var single);
                var additional = new ProjectGroup { Project = project, Foreign = other, SourceOfAssembly = single };
                // The warning is only raised when the name came from a compiled library rather
                // than from a project reference's hint, because only then does resolution move
                // from the library to sources.
                if (single is not null && !group.Project.ProjectReferenceGuids
                        .Any(r => string.Equals(r.Hint, single, StringComparison.OrdinalIgnoreCase)))
                    warnings.Add("reference-resolved-otherwise",
                        UiText.Say($"{System.IO.Path.GetFileName(group.Project.File)}: la libreria {single} che riferisce ha i suoi sorgenti in {project.File}, che produce un assembly con lo stesso nome: i suoi simboli portano lì.",
                            $"{System.IO.Path.GetFileName(group.Project.File)}: the library {single} it references has its sources in {project.File}, which produces an assembly with the same name: its symbols lead there."));
                foreach (var path in ForeignSources(project, other))
                {
                    string text;
                    // Trees carry the project-relative path, so diagnostics and locations name
                    // files the same way as the request's own files.
                    var relative = CodeGraphPaths.ToProjectRelative(request.ProjectPath, path);
                    try { text = request.ReadText(new CodeSourceFile(path, relative)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        warnings.Add("file-unreadable",
                            UiText.Say($"{relative}: non leggibile ({ex.Message})", $"{relative}: cannot be read ({ex.Message})"));
                        // One unreadable source only loses that file. The project is still
                        // compiled from the rest.
                        continue;
                    }
                    additional.Trees.Add(other.Parse(text, relative, project));
                }
                groups.Add(additional);
                // The group is registered before its own references are looked at. The exclusions
                // above then skip it, so the queue ends even when projects reference each other.
                byKey[project.File] = additional;
                queue.Enqueue(additional);
            }
        }
    }

    /// <summary>
    /// I sorgenti dell'altro linguaggio di un progetto: quelli che compila, se se ne conosce l'elenco, altrimenti
    /// tutti quelli sotto la sua cartella, saltando <c>bin</c> e <c>obj</c>.
    /// </summary>
    private static IEnumerable<string> ForeignSources(DotNetProject project, RoslynExtractorBase other)
    {
        // This drops the last four characters of the project extension to get the source
        // extension, e.g. ".csproj" becomes ".cs". The project extension must therefore end in
        // four extra letters.
        var extension = other.ProjectExtension[..^4];
        // When the project lists its compiled files, only those with the source extension that
        // exist are used. They are sorted so that the tree order does not depend on the list's
        // order.
        if (project.CompiledFiles is not null)
            return project.CompiledFiles.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                                                    && System.IO.File.Exists(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        var dir = Path.GetDirectoryName(Path.GetFullPath(project.File))!;
        var sep = Path.DirectorySeparatorChar;
        try {
            return Directory.EnumerateFiles(dir, "*" + extension, new EnumerationOptions
                {
                    RecurseSubdirectories = true, IgnoreInaccessible = true,
                    MatchCasing = MatchCasing.CaseInsensitive
                })
                .Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                            && !f.Contains($"{sep}bin{sep}", StringComparison.OrdinalIgnoreCase)
                            && !f.Contains($"{sep}obj{sep}", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Il riferimento con cui un progetto ne vede un altro: la sua compilazione se è dello stesso linguaggio,
    /// altrimenti i suoi metadati compilati o, se non compila, la libreria compilata che ne porta il nome.
    /// </summary>
    private MetadataReference? ReferenceTo(ProjectGroup referenced, ProjectGroup from, CodeWarnings warnings,
        Func<string, (string? File, string label)> borrow)
    {
        // A group without a compilation offers no reference at all.
        if (referenced.Compilation is null)
            return null;

        // Groups of the same language see each other's compilation directly, without emitting
        // anything.
        if (referenced.Foreign == from.Foreign)
            return referenced.Compilation.ToMetadataReference();

        // Di un altro linguaggio: se ne emettono i soli metadati, una volta sola.
        if (!referenced.ImageTried)
        {
            referenced.ImageTried = true;
            using var stream = new MemoryStream();
            var result = referenced.Compilation.Emit(stream, options: new EmitOptions(metadataOnly: true));
            if (result.Success)
            {
                referenced.Image = MetadataReference.CreateFromImage(stream.ToArray());
            }
            else
            {
                var errors = result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
                // This records, for example, "3: " followed by the first error's text, in the
                // invariant culture so that the warning reads the same everywhere.
                referenced.ImageProblem =
                    $"{errors.Count}: {errors.FirstOrDefault()?.GetMessage(CultureInfo.InvariantCulture)}";
            }
        }

        if (referenced.Image is not null)
            return referenced.Image;

        // If the referencing project names no hint for this Guid, the referenced project's file
        // name without extension is used as the library name to borrow.
        var hint = from.Project!.ProjectReferenceGuids
            .FirstOrDefault(r => string.Equals(r.Project, referenced.Project!.ProjectGuid, StringComparison.OrdinalIgnoreCase)).Hint
                   ?? Path.GetFileNameWithoutExtension(referenced.Project!.File);
        var (donor, label) = borrow(hint);
        warnings.Add("referenced-project-not-usable",
            donor is not null
            ? UiText.Say($"{Path.GetFileName(from.Project!.File)}: il progetto {Path.GetFileName(referenced.Project.File)} che riferisce è di un altro linguaggio e non si compila abbastanza da poterlo riferire (errori {referenced.ImageProblem}): si usa la sua libreria compilata {Path.GetFileName(donor)}, {From(label, donor, true)}; i nomi si risolvono verso la libreria, non verso i suoi sorgenti.",
              $"{Path.GetFileName(from.Project!.File)}: the project {Path.GetFileName(referenced.Project.File)} it references is in another language and does not compile enough to be referenced (errors {referenced.ImageProblem}): its compiled library {Path.GetFileName(donor)}, {From(label, donor, false)}, is used; names resolve to the library, not to its sources.")
            : UiText.Say($"{Path.GetFileName(from.Project!.File)}: il progetto {Path.GetFileName(referenced.Project.File)} che riferisce è di un altro linguaggio e non si compila abbastanza da poterlo riferire (errori {referenced.ImageProblem}): ciò che ne usa resta un nome non risolto.",
                $"{Path.GetFileName(from.Project!.File)}: the project {Path.GetFileName(referenced.Project.File)} it references is in another language and does not compile enough to be referenced (errors {referenced.ImageProblem}): what uses it stays an unresolved name."));
        // Without a donor library the reference is missing, and uses of it stay unresolved names.
        return donor is not null ? FileReference(donor) : null;
    }

    /// <summary>
    /// Ordina per riferimento, dal fondo in su: ogni gruppo viene dopo quelli che riferisce. Un ciclo si
    /// interrompe dove si richiude, e ogni gruppo compare una volta sola.
    /// </summary>
    private static IEnumerable<ProjectGroup> InReferenceOrder(List<ProjectGroup> groups,
        Func<ProjectGroup, IEnumerable<ProjectGroup>> referenced)
    {
        var done = new HashSet<ProjectGroup>();
        var open = new HashSet<ProjectGroup>();
        var ordered = new List<ProjectGroup>();

        // This is a depth-first visit that adds each group after the ones it references. A group
        // that is still open when reached again closes a cycle, and that edge is dropped. With A→B
        // and B→A, visiting A gives the order B, A.
        void Visit(ProjectGroup g)
        {
            // Add both tests and marks the group as open.
            if (done.Contains(g) || !open.Add(g))
                return;
            foreach (var r in referenced(g))
                Visit(r);
            open.Remove(g);
            done.Add(g);
            ordered.Add(g);
        }

        foreach (var g in groups)
            Visit(g);
        return ordered;
    }
}
