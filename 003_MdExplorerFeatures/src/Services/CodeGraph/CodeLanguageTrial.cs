namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// The trial of a declarative language before it is installed: the package its definition would make,
/// and what it would read in the project's program folders, with a small sample of the symbols found.
/// </summary>
public static class CodeLanguageTrial
{
    /// <summary>How many files the preview shows with their symbols.</summary>
    public const int SampleSize = 3;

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
    /// What the package reads in <paramref name="files"/> (its files per program folder): the counts, a
    /// sample of files with their symbols, and whether it is accepted. It is refused when no extractor can
    /// be made of it, when no file has its extensions, or when its version does not go past
    /// <paramref name="replaces"/>, the version already installed.
    /// </summary>
    public static CodeLanguagePreview Evaluate(string projectPath, LanguagePackage package,
        IReadOnlyList<CodeLanguageFiles> files, int? replaces, CancellationToken ct = default)
    {
        var preview = new CodeLanguagePreview
        {
            LanguageId = package.Id, DisplayName = package.Language.DisplayName, Version = package.Language.Version,
        };
        var registry = new CodeExtractorRegistry(Array.Empty<ICodeExtractor>())
            .ForProject(CodeLanguageCatalog.ForProject(projectPath).With(package));
        var extractor = registry.Get(package.Id);
        foreach (var group in files)
        {
            ct.ThrowIfCancellationRequested();
            preview.Files += group.Files.Count;
            preview.Folders.Add(new CodeLanguageFolder { Folder = group.Folder, Files = group.Files.Count });
            var sample = group.Files.Take(SampleSize - preview.Sample.Count).ToList();
            if (extractor == null || sample.Count == 0) continue;
            var result = extractor.Extract(new CodeExtractionRequest
            {
                ProjectPath = projectPath, AllFiles = group.Files, FilesToEmit = sample,
                ExtensionEncodings = group.Encodings, Sources = group.Sources,
            }, ct);
            foreach (var (file, script) in result.Scripts)
                preview.Sample.Add(new CodeLanguageSample
                {
                    Path = file.LogicalPath,
                    Symbols = script.Symbols.Where(s => !s.IsExternal).Select(s => s.Kind + " " + s.QualifiedName).ToList(),
                });
        }

        if (extractor == null)
            preview.RejectReasons.Add(UiText.Say("Nessun estrattore: " + registry.Availability(package.Id), "No extractor: " + registry.Availability(package.Id)));
        if (preview.Files == 0)
            preview.RejectReasons.Add(UiText.Say("Nessun file delle cartelle-programma ha le sue estensioni.", "No file of the program folders has its extensions."));
        if (replaces is { } installed && package.Language.Version <= installed)
            preview.RejectReasons.Add(UiText.Say(
                $"La versione {package.Language.Version} non supera quella installata ({installed}).",
                $"Version {package.Language.Version} does not go past the installed one ({installed})."));
        preview.Accepted = preview.RejectReasons.Count == 0;
        return preview;
    }
}
