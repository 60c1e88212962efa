namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Everything the view builder reads, gathered once by the caller: the
/// folder's files and symbols, the stored view (expanded/opened/hidden),
/// the call edges, and file summaries.
/// </summary>
public sealed class CodeGraphViewInput
{
    /// <summary>One call edge, with its target's kind and names.</summary>
    public sealed class EdgeInput
    {
        public string Source;
        public string Target;
        public string Relation;
        public string? Confidence;
        /// <summary>
        /// Carries the target's kind and names so a target with no indexed symbol can still be
        /// shown by name.
        /// </summary>
        public string TargetKind;
        public string TargetName;
        public string? TargetQualifiedName;
    }


    /// <summary>
    /// Pairs each file path with its symbol count.
    /// </summary>
    public List<(string Path, int Symbols)> Files { get; } = new();
    /// <summary>
    /// Ordinal keys, so qualified names that differ only in case are separate entries.
    /// </summary>
    public Dictionary<string, string> SymbolFiles { get; } = new(StringComparer.Ordinal);  // qualified name -> file path
    public HashSet<string> Expanded { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Opened { get; } = new(StringComparer.Ordinal);
    public HashSet<string> HiddenSymbols { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// A symbol focus is written as the file, then "::", then the symbol name.
    /// </summary>
    public string? Focus { get; set; }        // focus edge node (a folder path, or "file::Name")
    public string? FolderPrefix { get; set; } // restrict to one architecture folder
    public Dictionary<string, List<CodeSymbolView>> Outlines { get; } = new(StringComparer.Ordinal);
    public List<EdgeInput> Edges { get; } = new();
    public Dictionary<string, string> FileSummaries { get; } = new(StringComparer.Ordinal);  // repo path -> header comment
}
