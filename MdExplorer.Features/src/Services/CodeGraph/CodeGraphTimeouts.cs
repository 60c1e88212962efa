namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Single owner of the code-graph query deadlines. One
/// tier per query class.
/// </summary>
public static class CodeGraphTimeouts
{
    /// <summary>Interactive point and team reads.</summary>
    public static readonly TimeSpan Short = TimeSpan.FromSeconds(15);

    /// <summary>Heavier reads: member lists, reports, 2-hop trails.</summary>
    public static readonly TimeSpan Broad = TimeSpan.FromSeconds(60);

    /// <summary>Whole-graph loads and diagram computation.</summary>
    public static readonly TimeSpan WholeGraph = TimeSpan.FromMinutes(3);

    /// <summary>Analysis runs.</summary>
    public static readonly TimeSpan Write = TimeSpan.FromMinutes(10);
}
