namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// A renderer-ready, interactive view of an architecture folder — the data
/// model every interactive renderer shares.
/// </summary>
public sealed class CodeGraphViewModel
{
    /// <summary>One node: a folder, a file, or a symbol (method, class, SQL object).</summary>
    public sealed class ViewNode
    {
        public string Id { get; set; }
        public string Kind { get; set; }                    // folder|file|symbol
        public string Name { get; set; }
        public string? QualifiedName { get; set; }
        public string? Path { get; set; }                   // files: repo path
        public string? Folder { get; set; }                 // files: containing folder
        public int? Line { get; set; }
        public string? Signature { get; set; }              // the COMPLETE declaration
        public string? Summary { get; set; }                // file: header comment
        public string? ParentId { get; set; }               // containment (folder > file > symbol)
        /// <summary>
        /// A count, not a flag: how many of this node's symbols the stored view hides.
        /// </summary>
        public int Hidden { get; set; }                     // symbols hidden in the stored view
        public bool Expanded { get; set; }
        public bool External { get; set; }                  // unresolved wish, never on disk
        public bool Uncalled { get; set; }                  // a method nothing calls (likely dead code)
        /// <summary>
        /// Filled only for External nodes; each entry is one caller of the wish and how sure that
        /// link is.
        /// </summary>
        public List<ViewExternal>? Externals { get; set; }  // the wish's origins: who calls it
        public List<string>? HiddenCalls { get; set; }      // folded source-view names called from this node
        /// <summary>
        /// Must agree with Kind and with the ParentId chain, so a symbol sits two levels below its
        /// folder.
        /// </summary>
        public int Depth { get; set; }                      // 0 folder, 1 file, 2 symbol
    }

    /// <summary>One edge between nodes; confidence says how sure the link is.</summary>
    public sealed class ViewLink
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public string Relation { get; set; }
        public string? Confidence { get; set; }
        /// <summary>
        /// Three calls from one source to the same callee become a single link with Count 3.
        /// </summary>
        public int Count { get; set; }                      // repeated calls to one callee collapse into one edge with a count
    }

    /// <summary>A call the resolver could not pin to an indexed symbol, kept
    /// from the source view so the graph never reads cleaner than the source.</summary>
    public sealed class ViewExternal
    {
        public string Name { get; set; }
        public string? QualifiedName { get; set; }
        public string Relation { get; set; }
        public string? Confidence { get; set; }
    }


    public List<ViewNode> Nodes { get; } = new();
    public List<ViewLink> Links { get; } = new();
    public string? Folder { get; set; }
    /// <summary>
    /// Holds every folder under the prefix, not only the one shown, so the switcher can move
    /// between them.
    /// </summary>
    public List<string> Folders { get; } = new();   // distinct folders under the prefix, for the switcher
}
