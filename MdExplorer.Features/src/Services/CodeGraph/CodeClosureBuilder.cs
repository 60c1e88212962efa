using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Result of a code closure: the manifest of files reached from the seeds, the implementations followed,
/// the references that could not be resolved and the files cut at the depth limit.
/// </summary>
public sealed class CodeClosure
{
    /// <summary>Set when the walk stopped because a budget was reached.</summary>
    public bool BudgetReached { get; set; }

    /// <summary>Sum of the lines of all files in the manifest.</summary>
    public long Lines => Files.Sum(f => (long)f.Lines);

    /// <summary>The file manifest.</summary>
    public List<CodeClosureFile> Files { get; } = new();

    /// <summary>Contracts whose implementations were considered.</summary>
    public List<CodeClosureImplementations> Implementations { get; } = new();

    /// <summary>References that could not be resolved.</summary>
    public List<CodeClosureMiss> Misses { get; } = new();

    /// <summary>Files that were not followed because of the depth limit.</summary>
    public List<string> DepthCut { get; } = new();
}

/// <summary>Parameters of a code closure walk.</summary>
public sealed class CodeClosureRequest
{
    /// <summary>Maximum depth of the walk, unlimited when not set.</summary>
    public int? MaxDepth { get; init; }

    /// <summary>Called for each extracted file with its path, line count and duration.</summary>
    public System.Action<string, int, System.TimeSpan>? Extracted { get; init; }

    /// <summary>Start files of the walk.</summary>
    public IReadOnlyList<string> Seeds { get; init; } = System.Array.Empty<string>();

    /// <summary>Files that are not followed.</summary>
    public ISet<string> Pruned { get; init; } = new HashSet<string>(System.StringComparer.Ordinal);

    /// <summary>Files that are always included.</summary>
    public ISet<string> Included { get; init; } = new HashSet<string>(System.StringComparer.Ordinal);

    /// <summary>Maximum number of files in the manifest.</summary>
    public int MaxFiles { get; init; } = 300;

    /// <summary>Maximum number of lines in the manifest.</summary>
    public long MaxLines { get; init; } = 1000000L;
}

/// <summary>One file of the closure.</summary>
public sealed class CodeClosureFile
{
    /// <summary>Path of the file.</summary>
    public string Path { get; init; }

    /// <summary>Symbols of the file that are part of the closure.</summary>
    public SortedSet<string> Symbols { get; } = new(System.StringComparer.Ordinal);

    /// <summary>Whether the whole file is part of the closure.</summary>
    public bool Whole { get; set; }

    /// <summary>Depth at which the file was reached.</summary>
    public int Depth { get; init; }

    /// <summary>The file from which this file was reached.</summary>
    public string From { get; init; }

    /// <summary>The reference as written in the source.</summary>
    public string Written { get; init; }

    /// <summary>Number of lines of the file.</summary>
    public int Lines { get; set; }
}

/// <summary>A reference that could not be resolved.</summary>
public sealed class CodeClosureMiss
{
    /// <summary>Kind of the reference.</summary>
    public string Kind { get; init; }

    /// <summary>The reference as written in the source.</summary>
    public string Written { get; init; }

    /// <summary>Number of uses of the reference.</summary>
    public int Uses { get; set; }

    /// <summary>Files that use the reference.</summary>
    public List<string> From { get; } = new();

    /// <summary>Possible targets of the reference.</summary>
    public IReadOnlyList<string> Candidates { get; init; } = System.Array.Empty<string>();
}

/// <summary>Implementations considered for a contract.</summary>
public sealed class CodeClosureImplementations
{
    /// <summary>
    /// The contract whose candidate, created and followed implementations are listed below.
    /// </summary>
    public string Contract { get; init; }

    /// <summary>Whether the implementations were followed automatically.</summary>
    public bool Auto { get; set; }

    /// <summary>Reason for the decision.</summary>
    public string? Reason { get; set; }

    /// <summary>Candidate implementations.</summary>
    public List<string> Candidates { get; } = new();

    /// <summary>Implementations that are created.</summary>
    public List<string> Created { get; } = new();

    /// <summary>Implementations that were followed.</summary>
    public List<string> Followed { get; } = new();
}
