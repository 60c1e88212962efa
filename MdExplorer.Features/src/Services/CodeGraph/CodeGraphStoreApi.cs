/*
 * Declares the shared vocabulary of the code graph: enums for script kinds, documentation
 * verdicts, rule-resolution settings and SQL access, the CodeOntology constants that spell graph
 * terms, and the store, source and workspace contracts. CodeOntology builds its full IRIs and its
 * SPARQL prefix header by concatenating onto Namespace at compile time, so changing Namespace
 * moves them together. Its Class* names are instead literal "code:" prefixed names. The rule enums
 * attach CamelCaseEnumConverter at type level, and ICodeWorkspace.Source produces the
 * CodeSourceFile values that ICodeSources reads and checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// Explicit numbers keep each member's integer value fixed even if members are reordered;
    /// default(CodeScriptKind) is Ast, so an unset kind counts as program code.
    /// </summary>
    public enum CodeScriptKind
    {
        /// <summary>
        /// Codice di programma - estratto dai CodeExtractor
        /// </summary>
        Ast = 0,

        /// <summary>
        /// Documentazione markdown
        /// </summary>
        Doc = 1,

        /// <summary>
        /// Regole (<c>*.rule.md</c>)
        /// </summary>
        Rule = 2
    }

    /// <summary>
    /// Fresh is 0, so a verdict left at its default reads as Fresh rather than Missing; the four
    /// Review members take 5 to 8, after all the non-review verdicts.
    /// </summary>
    public enum CodeDocVerdict
    {
        Fresh = 0,
        Missing = 1,
        SignatureChanged = 2,
        BodyChanged = 3,
        Incomplete = 4,
        ReviewContext = 5,
        ReviewPrompt = 6,
        ReviewNoFingerprint = 7,
        ReviewCascade = 8
    }

    /// <summary>
    /// Two spellings coexist. Name, QualifiedName, Summary and Description are full IRIs made by
    /// concatenating Namespace with a local name. The Class* constants are prefixed names such as
    /// code:Symbol, which resolve only where the code: prefix is declared, for example after
    /// SparqlPrefixes.
    /// </summary>
    public static class CodeOntology
    {
        /// <summary>
        /// The one spelling of the code: namespace: every writer and reader of the graph and of the
        /// scripts takes it from here, and the prefixes and full IRIs below are built from it.
        /// </summary>
        public const string Namespace = "https://codegraph.example/ns/code#";
        /// <summary>
        /// SparqlPrefixes and the Class* names write the code prefix as literal text rather than
        /// reading this constant, so changing Prefix alone leaves them on the old spelling.
        /// </summary>
        public const string Prefix = "code";
        /// <summary>
        /// Same text as Prefix but a separate constant, so the dataset name and the query prefix
        /// can change independently.
        /// </summary>
        public const string Dataset = "code";
        /// <summary>
        /// Three PREFIX declarations, each ending in a newline so a query body can be appended
        /// directly: code bound to Namespace, plus the Jena text and XML Schema datatype
        /// namespaces.
        /// </summary>
        public const string SparqlPrefixes = "PREFIX code: <" + Namespace + ">\nPREFIX text: <http://jena.apache.org/text#>\nPREFIX xsd: <http://www.w3.org/2001/XMLSchema#>\n";
        /// <summary>
        /// Worked example: Name is Namespace followed by "name"; QualifiedName, Summary and
        /// Description are built the same way from their own local names.
        /// </summary>
        public const string Name = Namespace + "name";
        public const string QualifiedName = Namespace + "qualifiedName";
        public const string Summary = Namespace + "summary";
        public const string Description = Namespace + "description";
        /// <summary>
        /// Prefixed names, not full IRIs: inside a query they expand against whatever the code:
        /// prefix is declared as.
        /// </summary>
        public const string ClassSymbol = "code:Symbol";
        public const string ClassParameter = "code:Parameter";
        public const string ClassEdge = "code:Edge";
        public const string ClassFile = "code:File";
        public const string ClassDescription = "code:Description";
        public const string ClassParameterDescription = "code:ParameterDescription";
        public const string ClassDescriptionSet = "code:DescriptionSet";
        public const string ClassFileDescription = "code:FileDescription";
        public const string ClassScript = "code:Script";
        public const string ClassCallResolution = "code:CallResolution";
        /// <summary>
        /// A bare string, not a code: class name like the constants around it.
        /// </summary>
        public const string LlmResolved = "llm-resolved";
        public const string ClassCallSite = "code:CallSite";
        public const string ClassStringArgument = "code:StringArgument";
        public const string ClassTypeArgument = "code:TypeArgument";
        public const string ClassAnnotation = "code:Annotation";
        public const string ClassAnnotationArgument = "code:AnnotationArgument";
        public const string ClassLinkDescription = "code:LinkDescription";
        public const string ClassRuleSet = "code:RuleSet";
        /// <summary>
        /// Another bare string among the class names, not a code: term.
        /// </summary>
        public const string RuleConfidence = "rule";
        public const string ClassScanState = "code:ScanState";
        public const string ClassDescriptionRun = "code:DescriptionRun";
    }

    /// <summary>
    /// The JsonConverter attribute on the type makes System.Text.Json use CamelCaseEnumConverter
    /// for every property of this type without a per-property attribute; the same holds for the
    /// other rule enums below.
    /// </summary>
    [JsonConverter(typeof(CamelCaseEnumConverter))]
    public enum CodeRuleEndSource
    {
        Argument = 0,
        Chain = 1,
        Annotated = 2,
        ReturnType = 3,
        AnnotationArgument = 4
    }

    [JsonConverter(typeof(CamelCaseEnumConverter))]
    public enum CodeRuleKind
    {
        Dispatch = 0,
        Registration = 1
    }

    /// <summary>
    /// Fifteen reasons numbered 0 to 14 without gaps; an unset value reads as NoSeparator, so any
    /// other reason has to be assigned explicitly.
    /// </summary>
    [JsonConverter(typeof(CamelCaseEnumConverter))]
    public enum CodeRuleMiss
    {
        NoSeparator = 0,
        NoPairedCall = 1,
        AliasNotInMap = 2,
        ClassNotFound = 3,
        TooManyClasses = 4,
        MethodNotFound = 5,
        TooManyTargets = 6,
        PageNotFound = 7,
        SymbolNotFound = 8,
        NoTypeArgument = 9,
        NoChain = 10,
        ChainAmbiguous = 11,
        NoReturnType = 12,
        AbstractionNotInGraph = 13,
        ImplementationNotInGraph = 14
    }

    /// <summary>
    /// Default value is String, the first owner source.
    /// </summary>
    [JsonConverter(typeof(CamelCaseEnumConverter))]
    public enum CodeRuleOwnerSource
    {
        String = 0,
        PairedCall = 1,
        Class = 2,
        Page = 3,
        Symbol = 4
    }

    /// <summary>
    /// Only two choices; the default value is Last.
    /// </summary>
    [JsonConverter(typeof(CamelCaseEnumConverter))]
    public enum CodeRuleSplitAt
    {
        Last = 0,
        First = 1
    }

    /// <summary>
    /// Unlike the rule enums, this one has no JsonConverter attribute, so System.Text.Json writes
    /// it as its number unless the serializer options say otherwise; the default value is Read.
    /// </summary>
    public enum SqlAccess
    {
        Read = 0,
        Write = 1,
        Call = 2
    }

    /// <summary>
    /// Every member except CompactAsync takes the project path first, and most end with a
    /// CancellationToken. Several lookups come as overload pairs, one over the whole project and
    /// one narrowed by a folder, prefix or kind: RuleFactsAsync, ParserProfilesAsync,
    /// FileEdgesAsync, SearchSymbolsAsync and ResolveAsync.
    /// </summary>
    public interface ICodeGraphStore
    {
        /// <summary>
        /// Optional parameters here run ct, compact, progress; compact defaults to true.
        /// </summary>
        Task<CodeScriptLoadOutcome> LoadProjectAsync(string projectPath, CancellationToken ct = default, bool compact = true, Action<string, int, int> progress = null);
        /// <summary>
        /// Here the optional order is ct, progress, compact, so the last two are swapped relative
        /// to LoadProjectAsync; pass them by name when moving a call between the two.
        /// </summary>
        Task<CodeScriptLoadOutcome> ReloadFolderAsync(string projectPath, string folderRelative, CancellationToken ct = default, Action<string, int, int> progress = null, bool compact = true);
        Task CompactAsync(CancellationToken ct = default, Action<string, int, int> progress = null);
        /// <summary>
        /// Scripts are addressed by absolute path here, unlike the relative folder that
        /// ReloadFolderAsync takes.
        /// </summary>
        Task<CodeScriptResult> LoadScriptAsync(string projectPath, string scriptAbsolutePath, CancellationToken ct = default);
        Task<CodeScriptResult> RemoveScriptAsync(string projectPath, string scriptAbsolutePath, CancellationToken ct = default);
        /// <summary>
        /// Takes any sequence of doc script paths and reports through the same outcome type as a
        /// project load.
        /// </summary>
        Task<CodeScriptLoadOutcome> ReplaceDescriptionsAsync(string projectPath, IEnumerable<string> docScripts, CancellationToken ct = default);
        Task<CodeGraphStatus> GetStatusAsync(string projectPath, CancellationToken ct = default);
        Task<CodeDatabaseHealth> DatabaseHealthAsync(string projectPath, CancellationToken ct = default);
        Task<List<CodeCallSiteView>> CallSitesAsync(string projectPath, string callee, CancellationToken ct = default, bool withFileNames = false);
        Task<List<CodeCallSiteView>> TypeCallSitesAsync(string projectPath, string callee, CancellationToken ct = default);
        Task<Dictionary<string, List<CodeCallSiteView>>> ChainsAsync(string projectPath, string callee, string downCallee, CancellationToken ct = default);
        Task<List<CodeAnnotatedView>> AnnotatedAsync(string projectPath, string annotation, CancellationToken ct = default);
        Task<Dictionary<string, CodeSymbolView>> SymbolsAsync(string projectPath, IEnumerable<string> ids, CancellationToken ct = default);
        /// <summary>
        /// This overload covers the whole project; the next adds a folder argument.
        /// </summary>
        Task<CodeRuleFacts> RuleFactsAsync(string projectPath, int top, CancellationToken ct = default);
        Task<CodeRuleFacts> RuleFactsAsync(string projectPath, int top, string folder, CancellationToken ct = default);
        Task<List<CodeParserProfile>> ParserProfilesAsync(string projectPath, CancellationToken ct = default);
        Task<List<CodeParserProfile>> ParserProfilesAsync(string projectPath, string folder, CancellationToken ct = default);
        Task<List<CodeExternalUse>> ExternalUsesAsync(string projectPath, string pathPrefix, CancellationToken ct = default);
        /// <summary>
        /// Returns a named tuple of the total and described counts under the path prefix.
        /// </summary>
        Task<(int All, int Described)> DescribedCountsAsync(string projectPath, string pathPrefix, CancellationToken ct = default);
        Task<List<(CodeSymbolView Symbol, int Score)>> EntryPointsAsync(string projectPath, string pathPrefix, int limit, CancellationToken ct = default);
        Task<List<(string Path, int Symbols, string Summary)>> FilesUnderAsync(string projectPath, string pathPrefix, int limit, CancellationToken ct = default);
        Task<List<CodeSymbolView>> TopLevelTypesAsync(string projectPath, string pathPrefix, int limit, CancellationToken ct = default);
        Task<List<(CodeSymbolView Symbol, int Calls, int Callers)>> HotspotsAsync(string projectPath, string pathPrefix, int limit, CancellationToken ct = default);
        Task<List<CodeSymbolView>> UnusedAsync(string projectPath, string pathPrefix, int limit, CancellationToken ct = default);
        Task<List<(CodeSymbolView Symbol, string Confidence, int Edges)>> UncertainAsync(string projectPath, string pathPrefix, int limit, CancellationToken ct = default);
        Task<CodeSparqlResult> SparqlAsync(string projectPath, string query, int limit, CancellationToken ct = default);
        Task<List<(string From, string To, string Relation, int Edges)>> FileEdgesAsync(string projectPath, CancellationToken ct = default);
        Task<List<(string From, string To, string Relation, int Edges)>> FileEdgesAsync(string projectPath, string fromPrefix, CancellationToken ct = default);
        Task<IReadOnlyList<CodeNavEdge>> NavigationEdgesAsync(string projectPath, CancellationToken ct = default);
        /// <summary>
        /// Unlike NavigationEdgesAsync, takes a set of ids and an outgoing flag that selects the
        /// direction.
        /// </summary>
        Task<IReadOnlyList<CodeNavEdge>> NavigationEdgesOfAsync(string projectPath, IReadOnlyCollection<string> ids, bool outgoing, CancellationToken ct = default);
        Task<List<(string Id, string Kind, string Qn, string Path)>> SymbolsOfKindsAsync(string projectPath, IReadOnlyCollection<string> kinds, IReadOnlyCollection<string> pathPrefixes, CancellationToken ct = default);
        Task<List<(string Path, string ProjectPath)>> FileProjectsAsync(string projectPath, CancellationToken ct = default);
        Task<List<string>> PagesWithoutClassAsync(string projectPath, string pathPrefix, CancellationToken ct = default);
        Task<List<CodeOwnerMember>> OwnersWithMembersAsync(string projectPath, IEnumerable<string> keys, CancellationToken ct = default);
        Task<List<CodeOwnerMember>> PagesAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default);
        Task<List<CodeOwnerMember>> SymbolsOfLanguagesAsync(string projectPath, IReadOnlyCollection<string> languages, CancellationToken ct = default);
        Task<List<CodePageLink>> AngularLinksAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default);
        Task<List<CodePageLink>> CodeBehindLinksAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default);
        Task<List<CodePageScriptCall>> PageScriptCallsAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default);
        /// <summary>
        /// Its progress callback takes two ints and no string, unlike the load and compact
        /// callbacks.
        /// </summary>
        Task<(long Nodes, long Triples)> TripleCountsAsync(string projectPath, string folderRelative, CancellationToken ct = default, Action<int, int> progress = null);
        /// <summary>
        /// Scan state is read per program folder but written back through UpsertScanStateAsync,
        /// which takes only the state object.
        /// </summary>
        Task<CodeScanState> GetScanStateAsync(string projectPath, string programFolder, CancellationToken ct = default);
        Task UpsertScanStateAsync(string projectPath, CodeScanState state, CancellationToken ct = default);
        Task<int> RetireOldScriptsAsync(string projectPath, CancellationToken ct = default);
        /// <summary>
        /// Description runs are listed per project, upserted from a run object and removed by
        /// program folder.
        /// </summary>
        Task<List<CodeDescriptionRun>> GetDescriptionRunsAsync(string projectPath, CancellationToken ct = default);
        Task UpsertDescriptionRunAsync(string projectPath, CodeDescriptionRun run, CancellationToken ct = default);
        Task RemoveDescriptionRunAsync(string projectPath, string programFolder, CancellationToken ct = default);
        /// <summary>
        /// The short overload lacks pathPrefix and kind; both overloads default limit to 20.
        /// </summary>
        Task<IReadOnlyList<CodeSymbolHit>> SearchSymbolsAsync(string projectPath, string query, int limit = 20, CancellationToken ct = default);
        Task<IReadOnlyList<CodeSymbolHit>> SearchSymbolsAsync(string projectPath, string query, string pathPrefix, string kind, int limit = 20, CancellationToken ct = default);
        /// <summary>
        /// ResolveAsync defaults limit to 10. A call such as ResolveAsync(p, name, 5) binds to the
        /// short overload, because 5 is an int and not a string.
        /// </summary>
        Task<List<CodeSymbolView>> ResolveAsync(string projectPath, string idOrName, string pathPrefix, string kind, int limit = 10, CancellationToken ct = default);
        Task<List<CodeSymbolView>> ResolveAsync(string projectPath, string idOrName, int limit = 10, CancellationToken ct = default);
        Task<CodeSymbolView> DescribeAsync(string projectPath, string symbolId, CancellationToken ct = default);
        Task<List<CodeSymbolView>> OutlineAsync(string projectPath, string path, CancellationToken ct = default);
        Task<string> FileSummaryAsync(string projectPath, string path, CancellationToken ct = default);
        /// <summary>
        /// depth and limit have no defaults here; relation and direction are passed as strings.
        /// </summary>
        Task<List<CodeEdgeView>> NeighborsAsync(string projectPath, string symbolId, string relation, string direction, int depth, int limit, CancellationToken ct = default);
        Task<List<CodeEdgeView>> ImpactAsync(string projectPath, string symbolId, int depth, int limit, CancellationToken ct = default);
        Task<List<CodeEdgeView>> ShortestPathAsync(string projectPath, string fromId, string toId, CancellationToken ct = default);
        Task<Dictionary<string, List<CodeEdgeView>>> NeighborsOfManyAsync(string projectPath, IReadOnlyCollection<string> symbolIds, string direction, CancellationToken ct = default);
        Task<CodeOverview> OverviewAsync(string projectPath, CancellationToken ct = default);
        /// <summary>
        /// Shares the CodeOverview result type with OverviewAsync but narrows it by folder.
        /// </summary>
        Task<CodeOverview> CountsAsync(string projectPath, string folder, CancellationToken ct = default);
        /// <summary>
        /// This member and the next return unnamed tuples, so callers read them as Item1, Item2 and
        /// Item3.
        /// </summary>
        Task<List<(CodeSymbolView, int)>> MostConnectedAsync(string projectPath, string folder, CancellationToken ct = default);
        Task<List<(string, int, string)>> LargestFilesAsync(string projectPath, string folder, CancellationToken ct = default);
        Task<CodeProgramCounts> ProgramCountsAsync(string projectPath, string programFolder, CancellationToken ct = default);
        /// <summary>
        /// The map members share the folder and programs arguments; MapPartLinksBlockAsync adds an
        /// int block on top of the part taken by MapPartLinksAsync.
        /// </summary>
        Task<CodeGraphMap> MapAsync(string projectPath, string folder, IReadOnlyList<string> programs, CancellationToken ct = default);
        Task<CodeGraphMap> MapPartsAsync(string projectPath, string folder, IReadOnlyList<string> programs, CancellationToken ct = default);
        Task<List<CodeGraphMapLink>> MapPartLinksAsync(string projectPath, string folder, string part, IReadOnlyList<string> programs, CancellationToken ct = default);
        Task<CodeGraphMapPartLinks> MapPartLinksBlockAsync(string projectPath, string folder, string part, int block, IReadOnlyList<string> programs, CancellationToken ct = default);
        /// <summary>
        /// Builds a view from three id sets (expanded files, opened symbols, hidden symbols) plus
        /// one focus symbol id.
        /// </summary>
        Task<CodeGraphViewModel> BuildViewAsync(string projectPath, string folderPrefix, IReadOnlyCollection<string> expandedFiles, IReadOnlyCollection<string> openedSymbols, IReadOnlyCollection<string> hiddenSymbols, string focusSymbolId, CancellationToken ct = default);
        Task<CodeReportData> GetReportDataAsync(string projectPath, CancellationToken ct = default);
    }

    /// <summary>
    /// ICodeWorkspace.Source turns a logical path into the CodeSourceFile that these two members
    /// take.
    /// </summary>
    public interface ICodeSources
    {
        string Read(CodeSourceFile file);
        bool Exists(CodeSourceFile file);
    }

    /// <summary>
    /// Files, Read and Source all work with logical paths. Grep and GrepMany take an extensions
    /// collection alongside their patterns, and each GrepMany hit also carries an int Pattern
    /// field.
    /// </summary>
    public interface ICodeWorkspace
    {
        IReadOnlyList<string> Files();
        string Read(string logicalPath);
        CodeSourceFile Source(string logicalPath);
        IEnumerable<(string File, int Line, string Text)> Grep(Regex pattern, IReadOnlyCollection<string> extensions);
        IEnumerable<(int Pattern, string File, int Line, string Text)> GrepMany(IReadOnlyList<Regex> patterns, IReadOnlyCollection<string> extensions);
    }
}
