
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using RoslynSyntax = Microsoft.CodeAnalysis.CSharp.Syntax;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The work the Roslyn extractors share: reading the files, grouping them by the
/// project that compiles them, compiling each group with its references and
/// writing one script per file.
/// </summary>
public abstract partial class RoslynExtractorBase : ICodeExtractor
{
    public CodeExtractionResult Extract(CodeExtractionRequest request, CancellationToken ct = default)
    {
        var result = new CodeExtractionResult();
        // With nothing to emit, no file is read and the result has neither scripts nor warnings.
        if (request.FilesToEmit.Count == 0) return result;

        // A request with no sources is read from disk.
        bool local = request.Sources == null || request.Sources is LocalCodeSources;

        // On disk, the project files say which project covers each file and which
        // files it compiles; elsewhere all files go in a single group.
        var dotNetProjects = local ? new DotNetProjectMap(ProjectExtension, request.ProjectPath) : null;

        // The source text of every file read: extraction and hashing below reuse it
        // instead of reading every file a second time.
        var textByPath = new Dictionary<string, string>(StringComparer.Ordinal);

        // Parsed files are grouped by the project file that covers them: each group
        // is a project with its own references.
        var groups = new List<ProjectGroup>();
        var groupByFile = new Dictionary<string, ProjectGroup>(StringComparer.OrdinalIgnoreCase);
        var uncompiledByProject = new Dictionary<string, List<CodeSourceFile>>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        foreach (var f in request.AllFiles)
        {
            // Cancelling throws, and no partial result is returned.
            ct.ThrowIfCancellationRequested();
            // The count covers every file, including the unreadable ones.
            request.Report("read", ++i, request.AllFiles.Count);
            string text;
            try { text = request.ReadText(f); }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", UiText.Say(
                    f.LogicalPath + ": non leggibile (" + ex.Message + ")",
                    f.LogicalPath + ": cannot be read (" + ex.Message + ")"));
                // An unreadable file is never parsed or written, but reading goes on with the
                // others.
                continue;
            }
            // The text is stored before the compiled-files check, so the files kept apart below
            // still find it when their header hash is computed.
            textByPath[f.LogicalPath] = text;
            var project = dotNetProjects?.Of(f.AbsolutePath);
            // The check applies only when the project lists the files it compiles. With no list,
            // every file the project covers joins its group. Paths are compared in full form.
            if (project?.CompiledFiles is { } compiled && !compiled.Contains(Path.GetFullPath(f.AbsolutePath)))
            {
                // Kept apart: files of the folder that the project does not compile
                // stay with no symbols.
                if (!uncompiledByProject.TryGetValue(project.File, out var uncompiled))
                    uncompiledByProject[project.File] = uncompiled = new List<CodeSourceFile>();
                uncompiled.Add(f);
                continue;
            }
            // Files no project covers share the empty key, so they form one group whose Project is
            // null and which compiles against the runtime libraries only.
            string key = project?.File ?? string.Empty;
            if (!groupByFile.TryGetValue(key, out var group))
            {
                groupByFile[key] = group = new ProjectGroup { Project = project };
                groups.Add(group);
            }
            group.Trees.Add(Parse(text, f.LogicalPath, project));
        }
        if (dotNetProjects is not null)
            result.Warnings.AddRange("file-unreadable", dotNetProjects.Problems);
        // Sorted so that the warnings come out in the same order on every run.
        foreach (var (projectFile, uncompiled) in uncompiledByProject.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            result.Warnings.Add("files-not-compiled", UiText.Say(
                $"{Path.GetFileName(projectFile)}: {uncompiled.Count} file della cartella non sono fra quelli che il progetto compila, e nel grafo restano senza simboli: {string.Join(", ", uncompiled.Select(f => f.LogicalPath).OrderBy(p => p, StringComparer.Ordinal))}",
                $"{Path.GetFileName(projectFile)}: {uncompiled.Count} files of the folder are not among those the project compiles, and stay without symbols in the graph: {string.Join(", ", uncompiled.Select(f => f.LogicalPath).OrderBy(p => p, StringComparer.Ordinal))}"));

        var borrowedLibraries = new Dictionary<ProjectGroup, List<string>>();
        // Lazy, so the disk is scanned for libraries and projects only when some reference has to
        // be looked for elsewhere.
        var librariesOnDisk = local ? new Lazy<List<string>>(() => LibrariesOnDisk(request.ProjectPath)) : null;
        var projectsOnDisk = local ? new Lazy<List<(string Key, List<(string Guid, string Path, string Origin)> Links)>>(() => CandidateProjects(request.ProjectPath)) : null;
        if (local)
            AddForeignGroups(groups, groupByFile, request, result.Warnings, ct);

        // A project file may point to other projects: they are compiled too, so a
        // symbol of theirs is resolved instead of being an unresolved name.
        var referencedGroups = ReferencedGroups(groups, groupByFile, result.Warnings, borrowedLibraries,
            librariesOnDisk, projectsOnDisk);

        var allPairs = new List<(SyntaxTree tree, Compilation comp)>();
        var compilations = new List<Compilation>();
        var netFxReported = new HashSet<string>(StringComparer.Ordinal);

        // Dependencies first: a group's compilation must exist before a project that
        // references it builds its references.
        foreach (var group in InReferenceOrder(groups, g => referencedGroups[g]))
        {
            ct.ThrowIfCancellationRequested();
            var project = group.Project;

            // .NET Framework compiles against its own libraries (mscorlib, System.Web…),
            // living with the Developer Pack. Where the pack is missing, the current
            // framework's libraries are used instead, and the missing part is reported.
            var references = new List<MetadataReference>();
            string? frameworkFolder = project is { IsNetFramework: true }
                ? NetFrameworkLibraries.FindDirectory(project.FrameworkVersion)
                : null;
            if (frameworkFolder is not null)
                references.AddRange(NetFrameworkLibraries.Assemblies(frameworkFolder)
                    .Select(FileReference)
                    .Where(r => r is not null)!);
            else
            {
                references.AddRange(RuntimeReferences());
                // The warning is given once per framework version, not once per project that
                // targets it.
                if (project is { IsNetFramework: true } && netFxReported.Add(project.FrameworkVersion))
                    result.Warnings.Add("library-missing", UiText.Say(
                        $"{Path.GetFileName(project.File)}: il progetto è .NET Framework {project.FrameworkVersion} ma su questo computer non ci sono le sue librerie: ciò che eredita o chiama dal framework (System.Web, Windows Forms…) resta un nome non risolto. Le porta il «Developer Pack» di .NET Framework, o indica una cartella con MDE_NETFX_REFERENCES.",
                        $"{Path.GetFileName(project.File)}: the project targets .NET Framework {project.FrameworkVersion} but its libraries are not on this computer: what it inherits or calls from the framework (System.Web, Windows Forms…) stays an unresolved name. The .NET Framework «Developer Pack» brings them, or point MDE_NETFX_REFERENCES to a folder."));
            }
            if (project is not null)
            {
                references.AddRange(project.Libraries.Select(FileReference).Where(r => r is not null)!);
                var stillMissing = new List<string>();
                foreach (var hint in project.MissingLibraries)
                {
                    string? same = BorrowLibrary(Path.GetFileNameWithoutExtension(hint), group, groups, librariesOnDisk, out var ok, out var from);
                    // When no library with the same assembly name is found, the file stays
                    // missing, with the text in from added to its name.
                    if (same is null)
                    {
                        stillMissing.Add(Path.GetFileName(hint) + from);
                        continue;
                    }
                    Add(borrowedLibraries, group, same);
                    result.Warnings.Add("reference-resolved-otherwise", UiText.Say(
                        $"{Path.GetFileName(project.File)}: la libreria {Path.GetFileName(hint)} non c'è dove la indica (HintPath): si usa quella con lo stesso nome di assembly, {From(ok, same, true)}.",
                        $"{Path.GetFileName(project.File)}: the library {Path.GetFileName(hint)} is not where its HintPath says: the one with the same assembly name, {From(ok, same, false)}, is used."));
                }
                // This list holds the libraries borrowed here and the ones ReferencedGroups
                // borrowed before the loop.
                if (borrowedLibraries.TryGetValue(group, out var borrowed))
                    references.AddRange(borrowed.Select(FileReference).Where(r => r is not null)!);
                if (stillMissing.Count > 0)
                    result.Warnings.Add("library-missing", UiText.Say(
                        $"{Path.GetFileName(project.File)}: {stillMissing.Count} librerie riferite non ci sono su questo computer ({string.Join(", ", stillMissing)}): ciò che ne usa resta un nome non risolto.",
                        $"{Path.GetFileName(project.File)}: {stillMissing.Count} referenced libraries are not on this computer ({string.Join(", ", stillMissing)}): what uses them stays an unresolved name."));
                foreach (var dependency in referencedGroups[group])
                    if (ReferenceTo(dependency, group, result.Warnings,
                            name => (BorrowLibrary(name, group, groups, librariesOnDisk, out var origin, out _), origin)) is { } reference)
                        references.Add(reference);
            }
            // A foreign group compiles with its own extractor. Its trees never enter allPairs, so
            // it feeds the perimeter but no script is written for it.
            group.Compilation = (group.Foreign ?? this).Compile(
                "mde-codegraph" + (project == null ? "" : "-" + Path.GetFileNameWithoutExtension(project.File)),
                group.Trees, references, project);
            compilations.Add(group.Compilation);
            if (group.Foreign is null)
                allPairs.AddRange(group.Trees.Select(t => (t, group.Compilation)));
        }

        // An assembly built by more than one group is dropped from this map, because a name shared
        // by two groups cannot say which compilation it means.
        var perimeter = new PerimeterIndex(compilations,
            groups.Where(g => g.Image is not null).Select(g => g.Compilation!),
            groups.Where(g => g.SourceOfAssembly is not null && g.Compilation is not null)
                .GroupBy(g => g.SourceOfAssembly!, StringComparer.OrdinalIgnoreCase)
                .Where(x => x.Count() == 1)
                .ToDictionary(x => x.Key, x => x.Single().Compilation!, StringComparer.OrdinalIgnoreCase))
        {
            Foreign = result.ForeignDeclarations,
        };
        var compilationOf = allPairs.ToDictionary(t => t.tree, t => t.comp);
        var models = new Dictionary<SyntaxTree, SemanticModel>();
        // Each tree gets one semantic model, built on first use and then shared by the string
        // flow, the procedure parameters and the extraction.
        Func<SyntaxTree, SemanticModel> modelFor = t => models.TryGetValue(t, out var m) ? m
            : (models[t] = compilationOf[t].GetSemanticModel(t));

        // The string and constant flow of the whole project: a resource sign or a
        // data source reaches across the files and the classes of the project.
        var flow = new RoslynStringFlow(modelFor, allPairs.Select(t => t.tree).ToList());

        // The parameters of every procedure of the project, shared by all files.
        var procedures = ProcedureParameters(allPairs.Select(t => t.tree).ToList(), modelFor, flow, ct);

        // Logical paths are matched here with case, while project files above are matched without
        // it.
        var toEmit = new HashSet<string>(request.FilesToEmit.Select(f => f.LogicalPath), StringComparer.Ordinal);
        int j = 0;
        foreach (var (tree, comp) in allPairs)
        {
            ct.ThrowIfCancellationRequested();
            if (!toEmit.Contains(tree.FilePath)) continue; // others only feed cross-references
            request.Report("emit", ++j, toEmit.Count);
            // A match always exists, because toEmit is built from FilesToEmit.
            var sourceFile = request.FilesToEmit.First(f => f.LogicalPath == tree.FilePath);
            // A file whose extraction throws gives a warning and no script. The other files are
            // still written.
            try
            {
                var script = ExtractFile(tree, modelFor(tree), perimeter, textByPath[tree.FilePath], flow, procedures);
                result.Scripts.Add((sourceFile, script));
            }
            catch (Exception ex)
            {
                result.Warnings.Add("file-unreadable", $"{tree.FilePath}: estrazione fallita ({ex.GetType().Name}: {ex.Message})");
                _logger?.LogWarning(ex, "[CodeGraph/roslyn] estrazione fallita per {File}", tree.FilePath);
            }
        }

        // Files of the project's folder that nobody parsed because no project
        // compiles them: written anyway, with a header and no symbols, so the
        // folder map shows them.
        foreach (var f in uncompiledByProject.Values.SelectMany(x => x).Where(f => toEmit.Contains(f.LogicalPath)))
            result.Scripts.Add((
                request.FilesToEmit.First(x => x.LogicalPath == f.LogicalPath),
                new CodeScript
                {
                    Header = new CodeScriptHeader
                    {
                        Schema = 3, Kind = CodeScriptKind.Ast,
                        Source = f.LogicalPath, Language = LanguageId,
                        SourceHash = Sha256(textByPath[f.LogicalPath]),
                        Extractor = ExtractorName, ExtractorVersion = ExtractorVersion,
                        GeneratedAt = DateTime.UtcNow.ToString("o"),
                    },
                }));
        return result;
    }
}
