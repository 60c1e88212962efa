using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

// The read models and outcomes of the code graph store: what its queries and loads hand back.

/// <summary>A symbol as the graph holds it, with its description when one is written.</summary>
public sealed class CodeSymbolView
{
    public string Id { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string QualifiedName { get; set; }
    public string ParentId { get; set; }
    public string Path { get; set; }
    public string Language { get; set; }
    public int? LineStart { get; set; }
    public int? LineEnd { get; set; }
    public string Signature { get; set; }
    public string ReturnType { get; set; }
    public string Visibility { get; set; }
    public bool IsStatic { get; set; }
    public bool IsAsync { get; set; }
    public string Guard { get; set; }
    public string Comment { get; set; }
    public string Title { get; set; }
    public string Summary { get; set; }
    public string ReturnsDescription { get; set; }
    public string Remarks { get; set; }
    public string WrittenBy { get; set; }
    /// <summary>Null when no description hash is stored.</summary>
    public bool? DescriptionStale { get; set; }
    public List<CodeParameterView> Parameters { get; set; } = new();
}

public sealed class CodeParameterView
{
    public int Position { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string Direction { get; set; }
    public string DefaultValue { get; set; }
    public bool IsNullable { get; set; }
    public string Description { get; set; }
}

/// <summary>An edge seen from one end: the symbol at the other end and how it is reached.</summary>
public sealed class CodeEdgeView
{
    public CodeSymbolView Other { get; set; }
    public string Relation { get; set; }
    public string Confidence { get; set; }
    public int Depth { get; set; }
    public int? Line { get; set; }
    public string Path { get; set; }
    public string Description { get; set; }
    public string Guard { get; set; }
}

/// <summary>A call site, with its literal arguments by position.</summary>
public sealed class CodeCallSiteView
{
    public string Iri { get; set; }
    public string CallerId { get; set; }
    public string Callee { get; set; }
    public string Path { get; set; }
    public int Line { get; set; }
    public int Ordinal { get; set; }
    public string Receiver { get; set; }
    public int ArgumentCount { get; set; }
    public string CalleeType { get; set; }
    public Dictionary<int, string> Arguments { get; set; } = new();
    public Dictionary<int, CodeTypeArgumentView> TypeArguments { get; set; } = new();
    public Dictionary<int, string> FileNames { get; set; } = new();
}

public sealed class CodeTypeArgumentView
{
    public string TypeName { get; set; }
    public string Confidence { get; set; }
}

/// <summary>A symbol carrying one annotation, with the annotation's arguments.</summary>
public sealed class CodeAnnotatedView
{
    public string AnnotationIri { get; set; }
    public string SymbolId { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string QualifiedName { get; set; }
    public string Path { get; set; }
    public int Line { get; set; }
    public string ReturnTypeName { get; set; }
    public List<(string Element, string Value, string TypeName)> Arguments { get; set; } = new();
}

/// <summary>A hit of the symbol search.</summary>
public sealed class CodeSymbolHit
{
    public string Id { get; set; }
    public string Kind { get; set; }
    public string Name { get; set; }
    public string QualifiedName { get; set; }
    public string Path { get; set; }
    public int? LineStart { get; set; }
    public string Signature { get; set; }
    public string Summary { get; set; }
}

public sealed class CodeOverview
{
    public int Files { get; set; }
    public int Symbols { get; set; }
    public int ExternalSymbols { get; set; }
    public int Edges { get; set; }
    public int DescribedFiles { get; set; }
    public int DescribedSymbols { get; set; }
    public Dictionary<string, int> SymbolsByKind { get; set; } = new();
    public Dictionary<string, int> SymbolsByLanguage { get; set; } = new();
    public Dictionary<string, int> EdgesByRelation { get; set; } = new();
    public List<(CodeSymbolView Sym, int Degree)> MostConnected { get; set; } = new();
    public List<(string Path, int Symbols, string Summary)> LargestFiles { get; set; } = new();
}

public sealed class CodeProgramCounts
{
    public int Files { get; set; }
    public int Symbols { get; set; }
    public int DescribedFiles { get; set; }
    public int DescribedSymbols { get; set; }
}

/// <summary>What the Markdown report of a project's graph is written from.</summary>
public sealed class CodeReportData
{
    public CodeOverview Overview { get; set; }
    public int Undescribed { get; set; }
    public List<string[]> UndescribedList { get; set; } = new();
    public int Ambiguous { get; set; }
    public List<string[]> AmbiguousList { get; set; } = new();
    public int Inferred { get; set; }
    public int LlmResolved { get; set; }
    public List<string[]> StaleList { get; set; } = new();
}

public sealed class CodeGraphStatus
{
    public string Endpoint { get; set; }
    public string Graph { get; set; }
    public bool ScriptsFolderExists { get; set; }
    public int ScriptsOnDisk { get; set; }
    public int ScriptsLoaded { get; set; }
    public int ScriptsPending { get; set; }
    public int Files { get; set; }
    public int Symbols { get; set; }
    public int ExternalSymbols { get; set; }
    public int Parameters { get; set; }
    public int Edges { get; set; }
    public int DescribedSymbols { get; set; }
}

/// <summary>The triples of the whole dataset per project, and how the scripts on disk match the graph.</summary>
public sealed class CodeDatabaseHealth
{
    public long TotalTriples { get; set; }
    public long OtherTriples { get; set; }
    public List<CodeDatabaseProject> Projects { get; set; } = new();
    public CodeScriptAlignment Alignment { get; set; }
}

public sealed class CodeDatabaseProject
{
    public string Hash { get; set; }
    public long Triples { get; set; }
}

public sealed class CodeScriptAlignment
{
    public int OnDisk { get; set; }
    public int InGraph { get; set; }
    public int MissingInGraph { get; set; }
    public int NotOnDisk { get; set; }
    public int DataWithoutState { get; set; }
}

/// <summary>A map of a folder: its groups (programs, folders, files) and the links between them.</summary>
public sealed class CodeGraphMap
{
    public string Folder { get; set; }
    public string Level { get; set; }
    public List<CodeGraphMapGroup> Groups { get; set; } = new();
    public List<CodeGraphMapLink> Links { get; set; } = new();
    public int Files { get; set; }
    public int Symbols { get; set; }
    public int HiddenGroups { get; set; }
    public List<CodeGraphMapGroup> More { get; set; } = new();
}

public sealed class CodeGraphMapGroup
{
    public string Id { get; set; }
    public string Kind { get; set; }
    public string Label { get; set; }
    public string Folder { get; set; }
    public int Files { get; set; }
    public int Symbols { get; set; }
}

public sealed class CodeGraphMapLink
{
    public string From { get; set; }
    public string To { get; set; }
    public int Count { get; set; }
    public Dictionary<string, int> ByRelation { get; set; } = new();
    public Dictionary<string, int> ByConfidence { get; set; } = new();
}

/// <summary>One block of the links of one part of a map.</summary>
public sealed class CodeGraphMapPartLinks
{
    public string Part { get; set; }
    public int? Block { get; set; }
    public int Blocks { get; set; }
    public List<CodeGraphMapLink> Links { get; set; } = new();
}

/// <summary>A link between a page and code (renders, code-behind, calls).</summary>
public sealed class CodePageLink
{
    public string SourceId { get; set; }
    public string TargetId { get; set; }
    public string Relation { get; set; }
    public string Name { get; set; }
    public int Line { get; set; }
    public string Path { get; set; }
}

public sealed class CodePageScriptCall
{
    public string CallerId { get; set; }
    public string FunctionId { get; set; }
    public string Callee { get; set; }
    public int Line { get; set; }
    public string Path { get; set; }
}

/// <summary>How an outside API is used from the project.</summary>
public sealed class CodeExternalUse
{
    public string QualifiedName { get; set; }
    public string Relation { get; set; }
    public int Uses { get; set; }
    public int Callers { get; set; }
    public string Example { get; set; }
}

/// <summary>The last scan of one program folder, kept in the state graph.</summary>
public sealed class CodeScanState
{
    public string ProgramFolder { get; set; }
    public string RepositoryRoot { get; set; }
    public string AnalyzedCommit { get; set; }
    public string Mode { get; set; }
    public string ScannedAt { get; set; }
    public int Candidates { get; set; }
    public int Reparsed { get; set; }
    /// <summary>";"-separated program keys.</summary>
    public string Bridges { get; set; }
    public string RemoteStamps { get; set; }
    public SourceControlInfo SourceControl { get; set; }
}

public sealed class SourceControlInfo
{
    public string Kind { get; set; }
    public string Revision { get; set; }
    public string FolderRevision { get; set; }
    public string Branch { get; set; }
    public int LocalChanges { get; set; }
    public string Note { get; set; }
}

/// <summary>The state of a describe job on one program folder, kept in the state graph.</summary>
public sealed class CodeDescriptionRun
{
    public string ProgramFolder { get; set; }
    public string Status { get; set; }
    public string Engine { get; set; }
    public string StartedAt { get; set; }
    public string UpdatedAt { get; set; }
    public string CurrentFile { get; set; }
    public int FileIndex { get; set; }
    public int FileTotal { get; set; }
    public int FilesDescribed { get; set; }
    public int QuestionsDone { get; set; }
    public bool Force { get; set; }
    public bool Review { get; set; }
    public string Error { get; set; }
    public int SessionStartIndex { get; set; }
    public string SessionStartedAt { get; set; }
}

/// <summary>A link between two programs that a build file states.</summary>
public sealed record CodeBridge(string From, string To, string Language, string Evidence);

/// <summary>A program of the project: its key and its folder on disk.</summary>
public sealed record CodeProgramLocation(string Key, string FolderAbs);

/// <summary>A point where a rule links code, to be described.</summary>
public sealed class CodeLinkPoint
{
    /// <summary>The point as the question names it and the answer gives it back: <c>file:line</c>.</summary>
    public string Key => $"{Path}:{Line}";
    public string Path { get; set; }
    public int Line { get; set; }
    public string RuleId { get; set; }
    public string Excerpt { get; set; }
    public List<string> Links { get; set; } = new();
    public string FactHash { get; set; }
    public string PromptVersion { get; set; }
    public string Why { get; set; }
}

/// <summary>What a declarative language would read in the project, and whether it is accepted.</summary>
public sealed class CodeLanguagePreview
{
    public string LanguageId { get; set; }
    public string DisplayName { get; set; }
    public int Version { get; set; }
    public int Files { get; set; }
    public List<CodeLanguageFolder> Folders { get; set; } = new();
    public List<CodeLanguageSample> Sample { get; set; } = new();
    public Dictionary<string, int> SymbolsByKind { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> EdgesByRelation { get; set; } = new(StringComparer.Ordinal);
    /// <summary>The pages' own counts; null for a language that is no page dialect.</summary>
    public CodeLanguagePages? Pages { get; set; }
    public List<string> Warnings { get; set; } = new();
    public bool Accepted { get; set; }
    public List<string> RejectReasons { get; set; } = new();
}

/// <summary>What a page dialect read in all its pages (<see cref="TemplatePage"/> summed).</summary>
public sealed class CodeLanguagePages
{
    public int Controls { get; set; }
    public int GuardedControls { get; set; }
    public int Functions { get; set; }
    public int CallSites { get; set; }
    public int Includes { get; set; }
    public int IncludesResolved { get; set; }
    public int DynamicIncludes { get; set; }
    /// <summary>"page: target" of each include that reaches no page.</summary>
    public List<string> UnresolvedIncludes { get; set; } = new();
    public Dictionary<string, int> Words { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> UnknownWords { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Unknown word -> one place it is used.</summary>
    public Dictionary<string, string> UnknownWordExamples { get; set; } = new(StringComparer.Ordinal);
}

public sealed class CodeLanguageSample
{
    public string Path { get; set; }
    public List<string> Symbols { get; set; } = new();
}

/// <summary>The result of loading or removing one script.</summary>
public sealed class CodeScriptResult
{
    public string ScriptPath { get; set; }
    public string Kind { get; set; }
    public bool Loaded { get; set; }
    public bool Skipped { get; set; }
    public bool Removed { get; set; }
    public string Error { get; set; }
    public bool HasError => Error != null;
    public int RecordCount { get; set; }
    public bool TouchesSql { get; set; }
}

/// <summary>The results of a load, with their counts.</summary>
public sealed class CodeScriptLoadOutcome
{
    public List<CodeScriptResult> Results { get; set; } = new();
    public int Loaded => Results.Count(r => r.Loaded);
    public int Skipped => Results.Count(r => r.Skipped);
    public int Removed => Results.Count(r => r.Removed);
    public int Failed => Results.Count(r => r.HasError);
    public string FirstError => Results.FirstOrDefault(r => r.HasError)?.Error;
    public int Retired { get; set; }
    public int ExternalsRemoved { get; set; }
    public bool ScriptsFolderMissing { get; set; }
    public int SqlRelinked { get; set; }
    public List<string> SqlRelinkedScripts { get; set; } = new();
}

/// <summary>
/// The <c>&lt;!-- mde-section NAME --&gt; … &lt;!-- /mde-section --&gt;</c> pieces of a describe prompt.
/// A piece is kept for a source when NAME is the source's language or a kind of one of its symbols.
/// </summary>
public sealed class CodeDocPromptSections
{
    private static readonly Regex Section = new(
        @"<!--\s*mde-section\s+(?<name>[^\s>]+)\s*-->(?<body>.*?)<!--\s*/mde-section\s*-->", RegexOptions.Singleline);

    public static readonly CodeDocPromptSections None = new([]);

    private readonly List<(string Name, string Body)> _sections;

    private CodeDocPromptSections(List<(string Name, string Body)> sections) => _sections = sections;

    public static CodeDocPromptSections FromPromptText(string text) =>
        new(Section.Matches(text ?? string.Empty).Select(m => (m.Groups["name"].Value, m.Groups["body"].Value)).ToList());

    /// <summary>The body with the pieces that apply to the sources, without their markers; the others go.</summary>
    public static string Keep(string body, IReadOnlyCollection<CodeScript> asts) =>
        Section.Replace(body, m => Applies(m.Groups["name"].Value, asts) ? m.Groups["body"].Value : string.Empty);

    /// <summary>The base version, with a hash of the pieces that apply to the source when there are any.</summary>
    public string VersionFor(string baseVersion, CodeScript ast)
    {
        var kept = _sections.Where(s => Applies(s.Name, [ast])).Select(s => s.Name + "\n" + s.Body).ToList();
        if (baseVersion is null || kept.Count == 0) return baseVersion;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", kept)));
        return $"{baseVersion}+s.{Convert.ToHexString(hash)[..8].ToLowerInvariant()}";
    }

    private static bool Applies(string name, IReadOnlyCollection<CodeScript> asts) =>
        asts.Any(a => a != null && (string.Equals(a.Header?.Language, name, StringComparison.OrdinalIgnoreCase)
                                    || a.Symbols.Any(s => string.Equals(s.Kind, name, StringComparison.OrdinalIgnoreCase))));
}
