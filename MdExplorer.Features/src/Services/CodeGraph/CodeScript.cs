using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// An error in a code script file: file, line, what is wrong.
    /// A wrong script file is a build problem to fix, never something to apply
    /// "anyway": the graph does not move until the file is valid.
    /// </summary>
    public sealed class CodeScriptFormatException : Exception
    {
        /// <summary>
        /// The message carries the path and line for the user, and ScriptPath and Line also keep
        /// them separately for callers. The parser passes 1-based physical line numbers, with blank
        /// lines counted.
        /// </summary>
        public CodeScriptFormatException(string scriptPath, int line, string why)
            : base(UiText.Say(
                $"'{scriptPath}', riga {line}: {why}",
                $"'{scriptPath}', line {line}: {why}"))
        {
            ScriptPath = scriptPath;
            Line = line;
        }

        public string ScriptPath { get; }

        public int Line { get; }
    }

    /// <summary>The graph store (Fuseki) did not finish a write in time.</summary>
    public sealed class CodeGraphWriteTimeoutException : TimeoutException
    {
        /// <summary>
        /// Characters is shown in millions with one decimal and the timeout in whole minutes, both
        /// formatted in the current culture. For example, 2,500,000 characters and a 10-minute
        /// timeout read as "2.5 million characters in 10 minutes". The inner exception is kept as
        /// the cause.
        /// </summary>
        public CodeGraphWriteTimeoutException(int characters, TimeSpan timeout, Exception inner)
            : base(UiText.Say(
                $"Fuseki non ha finito una scrittura nel grafo del codice " +
                $"({characters / 1_000_000.0:0.0} milioni di caratteri) in " +
                $"{timeout.TotalMinutes:0} minuti. La scrittura può essere ancora " +
                $"in corso: attendere qualche minuto e ripetere l'analisi. I file " +
                $"del grafo sono su disco: nessun dato viene perso.",
                $"Fuseki did not finish a write to the code graph " +
                $"({characters / 1_000_000.0:0.0} million characters) in " +
                $"{timeout.TotalMinutes:0} minutes. The write may still be running: " +
                $"wait a few minutes and run the analysis again. The graph files are " +
                $"on disk: no data is lost."),
            inner)
        {
            Characters = characters;
            Timeout = timeout;
        }

        public int Characters { get; }

        public TimeSpan Timeout { get; }
    }

    /// <summary>Header of a .ast.jsonl/.doc.jsonl file.</summary>
    public sealed class CodeScriptHeader
    {
        /// <summary>
        /// The JSON Lines reader accepts only LegacyJsonSchema here. Any other value, CurrentSchema
        /// included, is a format error.
        /// </summary>
        public int Schema { get; set; }
        /// <summary>
        /// This is set from the header's kind string, "ast" or "doc", and it decides which record
        /// types the rest of the file may hold.
        /// </summary>
        public CodeScriptKind Kind { get; set; }
        public string Source { get; set; }
        public string Language { get; set; }

        /// <summary>SHA-256 of the source file, the facts against the file, not against time.</summary>
        public string SourceHash { get; set; }
        /// <summary>
        /// Extractor, ExtractorVersion, SourceHash and Language are required in an ast header. A
        /// doc header may leave them null.
        /// </summary>
        public string Extractor { get; set; }
        public string ExtractorVersion { get; set; }
        public string GeneratedAt { get; set; }
        /// <summary>
        /// This field is not in the JSON Lines header dictionary. That reader never sets it, and a
        /// header line carrying "project" is rejected as an unknown field.
        /// </summary>
        public string Project { get; set; }
        /// <summary>
        /// WrittenBy and WrittenAt are required in a doc header only.
        /// </summary>
        public string WrittenBy { get; set; }
        public string WrittenAt { get; set; }
    }

    /// <summary>A symbol (element of the analyzed code).</summary>
    public sealed class ScriptSymbol
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public string QualifiedName { get; set; }
        /// <summary>
        /// This is null only for external symbols, because the JSON reader rejects a non-external
        /// symbol without lineStart. LineEnd is never required and is not checked against
        /// LineStart.
        /// </summary>
        public int? LineStart { get; set; }
        public int? LineEnd { get; set; }
        public string Signature { get; set; }
        public string ReturnType { get; set; }
        public string Visibility { get; set; }
        public bool IsStatic { get; set; }
        public bool IsAsync { get; set; }
        public string ParentId { get; set; }
        /// <summary>
        /// Language, Trivial, BodyHash, Guard, TrivialOf, ReturnTypeName and Comment are outside
        /// the JSON Lines symbol dictionary. A symbol read from JSON Lines leaves them null, and a
        /// line naming them is rejected.
        /// </summary>
        public string Language { get; set; }
        public string Trivial { get; set; }
        public string BodyHash { get; set; }
        public string Guard { get; set; }
        public string TrivialOf { get; set; }
        public string ReturnTypeName { get; set; }
        public string Comment { get; set; }

        /// <summary>True for the external library symbols ("external" kind): names with no
        /// usable lines, never a node the panel counts.</summary>
        public bool IsExternal => string.Equals(Kind, "external", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parameter of a symbol (method, constructor).</summary>
    public sealed class ScriptParameter
    {
        public string SymbolId { get; set; }
        /// <summary>
        /// The JSON reader requires Position, but it makes no range or uniqueness check on it.
        /// </summary>
        public int Position { get; set; }
        public string Name { get; set; }
        public string ParameterType { get; set; }
        public string DefaultValue { get; set; }
        public bool IsNullable { get; set; }

        /// <summary>DIRECTION DICTIONARY: in | out | ref | params | this. In the graph
        /// only "in" (parameter) and "out" (return) exist.</summary>
        public string Direction { get; set; } = "in";
    }

    /// <summary>An edge of the graph: source --relation--> target.</summary>
    public sealed class ScriptEdge
    {
        public string SourceId { get; set; }
        public string TargetId { get; set; }
        public string Relation { get; set; }
        public string Confidence { get; set; }
        /// <summary>
        /// This is optional, so an edge read from JSON Lines may carry no line.
        /// </summary>
        public int? Line { get; set; }
        /// <summary>
        /// Path, Guard and Written are not in the JSON Lines edge dictionary, so edges read from
        /// there leave them null.
        /// </summary>
        public string Path { get; set; }
        public string Guard { get; set; }
        public string Written { get; set; }
    }

    /// <summary>A call site: WHERE in the body of the source symbol a call toward
    /// the callee is made.</summary>
    public sealed class ScriptCallSite
    {
        /// <summary>Source symbol: the method whose body contains the call.</summary>
        public string SourceId { get; set; }

        /// <summary>Line of the call (1-based) in the source file.</summary>
        public int Line { get; set; }

        /// <summary>Ordinal of the call among those on the same source/line (0, 1, 2...):
        /// it tells apart two calls to the same callee on the same line.</summary>
        public int Ordinal { get; set; }

        /// <summary>Callee as written at the call site.</summary>
        public string Callee { get; set; }

        /// <summary>Receiver of the invocation: how the callee is qualified. Empty when
        /// the call site carries no qualifier.</summary>
        public string Receiver { get; set; }

        /// <summary>Line of the receiver expression, when there is one.</summary>
        public Nullable<int> ReceiverLine { get; set; }

        /// <summary>Ordinal of the receiver call among those on its source/line, 0-based
        /// like <see cref="Ordinal"/>.</summary>
        public Nullable<int> ReceiverOrdinal { get; set; }

        /// <summary>Type of the callee, when known.</summary>
        public string CalleeType { get; set; }

        /// <summary>Literal String arguments of the call, each at its
        /// <see cref="ScriptStringArgument.Position"/>.</summary>
        public List<ScriptStringArgument> Arguments { get; } = new List<ScriptStringArgument>();

        /// <summary>Literal Type arguments of the call, each at its
        /// <see cref="ScriptTypeArgument.Position"/>; a position at
        /// <see cref="ScriptTypeArgument.GenericPositionBase"/> or above is a generic
        /// type argument.</summary>
        public List<ScriptTypeArgument> TypeArguments { get; } = new List<ScriptTypeArgument>();

        /// <summary>Number of arguments at the call site; 0 when unknown.</summary>
        public int ArgumentCount { get; set; }
    }

    /// <summary>A line of documentation about a link of a file.</summary>
    public sealed class ScriptLinkDoc
    {
        public string Path { get; set; }
        public int Line { get; set; }
        public string Summary { get; set; }
        public string WrittenBy { get; set; }
        public string WrittenAt { get; set; }
        public string FactHash { get; set; }
        public string PromptVersion { get; set; }
    }

    /// <summary>One literal Type argument of a call site, the twin of
    /// <see cref="ScriptStringArgument"/>.</summary>
    public sealed class ScriptTypeArgument
    {
        /// <summary>0-based argument number; generic type arguments start at
        /// <see cref="GenericPositionBase"/>.</summary>
        public int Position { get; set; }

        /// <summary>The type name as written.</summary>
        public string TypeName { get; set; }

        /// <summary>Confidence of the reference, in the graph's confidence vocabulary.</summary>
        public string Confidence { get; set; }

        /// <summary>Offset of the positions of generic type arguments.</summary>
        public const int GenericPositionBase = 1000;
    }

    /// <summary>A custom attribute applied to a symbol.</summary>
    public sealed class ScriptAnnotation
    {
        /// <summary>The annotated symbol.</summary>
        public string SymbolId { get; set; }

        /// <summary>0-based position in the symbol's attribute list.</summary>
        public int Ordinal { get; set; }

        /// <summary>Attribute name as written.</summary>
        public string Name { get; set; }

        /// <summary>Fully qualified name of the resolved attribute class.</summary>
        public string TypeName { get; set; }

        /// <summary>Line of the attribute expression in the source file.</summary>
        public int Line { get; set; }

        /// <summary>The attribute's argument list.</summary>
        public List<ScriptAnnotationArgument> Arguments { get; } = new List<ScriptAnnotationArgument>();
    }

    /// <summary>One argument of a <see cref="ScriptAnnotation"/>.</summary>
    public sealed class ScriptAnnotationArgument
    {
        public string Element { get; set; }
        public int Index { get; set; }
        public string Value { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>One literal String argument of a call site: the constant the source
    /// passes at position Pos.</summary>
    public sealed class ScriptStringArgument
    {
        public int Position { get; set; }
        public string Value { get; set; }

        /// <summary>File name bound to the value, when there is one.</summary>
        public string FileName { get; set; }
    }

    /// <summary>Documentation of a symbol: its summary, the description of what it
    /// returns and remarks.</summary>
    public sealed class ScriptSymbolDoc
    {
        /// <summary>
        /// The JSON reader requires this, but nothing here checks it against a loaded symbol's Id.
        /// </summary>
        public string SymbolId { get; set; }
        public string Summary { get; set; }
        public string ReturnsDescription { get; set; }
        public string Remarks { get; set; }

        /// <summary>SHA-256 of the signature of the symbol this doc refers to.</summary>
        public string SignatureHash { get; set; }

        /// <summary>The model that wrote this Summary.</summary>
        public string WrittenBy { get; set; }

        /// <summary>SHA-256 of the symbol's definition text at generation time.</summary>
        public string BodyHash { get; set; }

        /// <summary>Identity of the context set the doc was written over.</summary>
        public string ContextHash { get; set; }

        /// <summary>The prompt revision the doc was written with.</summary>
        public string PromptVersion { get; set; }
    }

    /// <summary>Description of a parameter of a symbol, keyed by parameter name.</summary>
    public sealed class ScriptParameterDoc
    {
        /// <summary>
        /// All three fields are required and must not be blank when read from JSON Lines.
        /// </summary>
        public string SymbolId { get; set; }
        public string ParameterName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>One line of documentation about the file itself.</summary>
    public sealed class ScriptFileDoc
    {
        /// <summary>
        /// This is required and must not be blank in a JSON Lines fileDoc. A second fileDoc in the
        /// same file is rejected.
        /// </summary>
        public string Summary { get; set; }
    }

    /// <summary>A call-site resolution (<c>callResolution</c>): the target symbol a
    /// call on a given line of the source symbol resolves to.</summary>
    public sealed class ScriptCallResolution
    {
        /// <summary>The symbol containing the call.</summary>
        public string SourceId { get; set; }

        /// <summary>Line of that invocation in the source file.</summary>
        public int? Line { get; set; }

        /// <summary>The resolved target symbol's id.</summary>
        public string TargetId { get; set; }

        /// <summary>Candidates the resolution did not admit.</summary>
        public List<string> Rejected { get; } = new List<string>();
    }

    /// <summary>A loaded script file: header plus records.</summary>
    public sealed class CodeScript
    {
        /// <summary>
        /// This is never null after a successful JSON Lines parse, because a file without a header
        /// line fails.
        /// </summary>
        public CodeScriptHeader Header { get; set; }

        public string RuleDescription { get; set; }

        /// <summary>
        /// The lists are get-only, and readers fill them with Add in file order.
        /// </summary>
        public List<ScriptSymbol> Symbols { get; } = new List<ScriptSymbol>();
        public List<ScriptParameter> Parameters { get; } = new List<ScriptParameter>();
        public List<ScriptEdge> Edges { get; } = new List<ScriptEdge>();
        public List<ScriptCallSite> CallSites { get; } = new List<ScriptCallSite>();
        public List<ScriptAnnotation> Annotations { get; } = new List<ScriptAnnotation>();

        /// <summary>Symbol docs of a doc file (LLM output): they may live in a separate file from
        /// the structural ast, so the match with the graph nodes happens at
        /// load time.</summary>
        public List<ScriptSymbolDoc> SymbolDocs { get; } = new List<ScriptSymbolDoc>();

        /// <summary>Parameter docs of the same doc file.</summary>
        public List<ScriptParameterDoc> ParameterDocs { get; } = new List<ScriptParameterDoc>();

        /// <summary>Call-site resolutions of a doc file.</summary>
        public List<ScriptCallResolution> CallResolutions { get; } = new List<ScriptCallResolution>();

        /// <summary>Documentation line of the file itself.</summary>
        public ScriptFileDoc FileDoc { get; set; }

        /// <summary>Link documentation lines.</summary>
        public List<ScriptLinkDoc> LinkDocs { get; } = new List<ScriptLinkDoc>();

        /// <summary>Number of records in the file's body (not counting the header).</summary>
        public int RecordCount => Symbols.Count + Parameters.Count + Edges.Count
                                  + CallSites.Count + Annotations.Count
                                  + SymbolDocs.Count + ParameterDocs.Count
                                  + (FileDoc != null ? 1 : 0);
    }
}
