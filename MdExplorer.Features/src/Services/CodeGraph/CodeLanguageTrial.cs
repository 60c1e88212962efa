namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The trial of a declarative language before it is installed: the package its definition would make,
/// and what it would read in the project's program folders, with a small sample of the symbols found.
/// </summary>
public static class CodeLanguageTrial
{
    /// <summary>How many files the preview shows with their symbols.</summary>
    public const int SampleSize = 5;

    /// <summary>The share of the written includes (not computed ones) that must reach a page.</summary>
    public const double MinIncludesResolved = 0.6;

    /// <summary>The share of the files that may warn.</summary>
    public const double MaxFilesWarned = 0.1;

    /// <summary>The package the definition text would install in the project (<c>.mde-languages/&lt;id&gt;</c>);
    /// a definition that does not parse is a <see cref="LanguageDefinitionException"/>.</summary>
    public static LanguagePackage PackageOf(string projectPath, string definition)
    {
        var folder = DeclarativeLanguage.FolderOf(projectPath);
        var id = IdOf(definition);
        // Without a readable id the definition is parsed where it stands, to give its own reason.
        if (id == null) DeclarativeLanguage.Parse(definition ?? string.Empty, Path.Combine(folder, LanguagePackage.DefinitionFile));
        return LanguagePackage.FromFiles(id, Path.Combine(folder, id ?? string.Empty),
            new Dictionary<string, string> { [LanguagePackage.DefinitionFile] = definition });
    }

    /// <summary>The <c>id:</c> of the definition text (the name of the folder it goes into), or null.</summary>
    private static string? IdOf(string definition)
    {
        try { return new YamlDotNet.Serialization.DeserializerBuilder().Build().Deserialize<Dictionary<string, object?>>(definition ?? string.Empty)?.GetValueOrDefault("id") as string; }
        catch (YamlDotNet.Core.YamlException) { return null; }
    }

    /// <summary>
    /// What the package reads in <paramref name="files"/> (its files per program folder): the counts of
    /// symbols by kind and edges by relation, for a page dialect the pages' own counts, the warnings, a
    /// sample of files with their symbols, and whether it is accepted. It is refused when no extractor can
    /// be made of it, when no file has its extensions or it finds nothing in them, when under
    /// <see cref="MinIncludesResolved"/> of the includes reach a page, when over
    /// <see cref="MaxFilesWarned"/> of the files warn, or when its version does not go past
    /// <paramref name="replaces"/>, the version already installed.
    /// </summary>
    public static CodeLanguagePreview Evaluate(string projectPath, LanguagePackage package,
        IReadOnlyList<CodeLanguageFiles> files, int? replaces, CancellationToken ct = default)
    {
        var preview = new CodeLanguagePreview
        {
            LanguageId = package.Id, DisplayName = package.Language.DisplayName, Version = package.Language.Version,
            Pages = package.Language.Template is null ? null : new CodeLanguagePages(),
        };
        var registry = new CodeExtractorRegistry(Array.Empty<ICodeExtractor>())
            .ForProject(CodeLanguageCatalog.ForProject(projectPath).With(package));
        var extractor = registry.Get(package.Id);
        var warned = 0;
        foreach (var group in files)
        {
            ct.ThrowIfCancellationRequested();
            preview.Files += group.Files.Count;
            preview.Folders.Add(new CodeLanguageFolder { Folder = group.Folder, Files = group.Files.Count });
            if (extractor == null || group.Files.Count == 0) continue;
            var request = new CodeExtractionRequest
            {
                ProjectPath = projectPath, AllFiles = group.Files, FilesToEmit = group.Files,
                ExtensionEncodings = group.Encodings, Sources = group.Sources,
            };
            // A page dialect is read page by page, with its counts; any other language through its extractor.
            List<(CodeSourceFile File, CodeScript? Script)> scripts;
            if (extractor is TemplatePageExtractor template)
            {
                var pages = template.Read(request, ct);
                foreach (var page in pages) Add(preview.Pages!, page);
                warned += pages.Count(p => p.Warnings.Count > 0);
                preview.Warnings.AddRange(pages.SelectMany(p => p.Warnings));
                scripts = pages.Select(p => (p.File, p.Script)).ToList();
            }
            else
            {
                var result = extractor.Extract(request, ct);
                warned += Math.Min(result.Warnings.Count, group.Files.Count);
                preview.Warnings.AddRange(result.Warnings);
                scripts = result.Scripts.Select(s => (s.File, (CodeScript?)s.Script)).ToList();
            }
            foreach (var (file, script) in scripts)
            {
                var symbols = script?.Symbols.Where(s => !s.IsExternal).ToList() ?? [];
                foreach (var symbol in symbols) preview.SymbolsByKind[symbol.Kind] = preview.SymbolsByKind.GetValueOrDefault(symbol.Kind) + 1;
                foreach (var edge in script?.Edges ?? []) preview.EdgesByRelation[edge.Relation] = preview.EdgesByRelation.GetValueOrDefault(edge.Relation) + 1;
                if (preview.Sample.Count < SampleSize)
                    preview.Sample.Add(new CodeLanguageSample { Path = file.LogicalPath, Symbols = symbols.Select(s => s.Kind + " " + s.QualifiedName).ToList() });
            }
        }

        if (extractor == null)
            preview.RejectReasons.Add(UiText.Say("Nessun estrattore: " + registry.Availability(package.Id), "No extractor: " + registry.Availability(package.Id)));
        if (preview.Files == 0)
            preview.RejectReasons.Add(UiText.Say("Nessun file delle cartelle-programma ha le sue estensioni.", "No file of the program folders has its extensions."));
        else if (extractor != null && preview.SymbolsByKind.Keys.All(k => k == "module"))
            preview.RejectReasons.Add(UiText.Say("Nei suoi file non trova niente oltre ai file stessi.", "It finds nothing in its files beyond the files themselves."));
        if (preview.Pages is { } read && read.Includes - read.DynamicIncludes is > 0 and var written
            && read.IncludesResolved < MinIncludesResolved * written)
            preview.RejectReasons.Add(UiText.Say(
                $"Solo {read.IncludesResolved} inclusioni su {written} portano a una pagina (serve il {MinIncludesResolved * 100:0}%).",
                $"Only {read.IncludesResolved} of {written} includes reach a page ({MinIncludesResolved * 100:0}% needed)."));
        if (warned > MaxFilesWarned * preview.Files)
            preview.RejectReasons.Add(UiText.Say(
                $"{warned} file su {preview.Files} danno avvisi (al più il {MaxFilesWarned * 100:0}%).",
                $"{warned} of {preview.Files} files warn (at most {MaxFilesWarned * 100:0}%)."));
        if (replaces is { } installed && package.Language.Version <= installed)
            preview.RejectReasons.Add(UiText.Say(
                $"La versione {package.Language.Version} non supera quella installata ({installed}).",
                $"Version {package.Language.Version} does not go past the installed one ({installed})."));
        preview.Accepted = preview.RejectReasons.Count == 0;
        return preview;
    }

    /// <summary>The counts of one page added to the dialect's.</summary>
    private static void Add(CodeLanguagePages pages, TemplatePage page)
    {
        pages.Controls += page.Controls;
        pages.GuardedControls += page.GuardedControls;
        pages.Functions += page.Functions;
        pages.CallSites += page.CallSites;
        pages.Includes += page.Includes;
        pages.IncludesResolved += page.IncludesResolved;
        pages.DynamicIncludes += page.DynamicIncludes;
        pages.UnresolvedIncludes.AddRange(page.UnresolvedIncludes.Select(i => page.File.LogicalPath + ": " + i));
        foreach (var (word, count) in page.Words) pages.Words[word] = pages.Words.GetValueOrDefault(word) + count;
        foreach (var (word, count) in page.UnknownWords)
        {
            pages.UnknownWords[word] = pages.UnknownWords.GetValueOrDefault(word) + count;
            if (page.UnknownWordExamples.TryGetValue(word, out var place)) pages.UnknownWordExamples.TryAdd(word, place);
        }
    }
}
