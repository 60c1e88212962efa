using System.Collections.Generic;

namespace MdExplorer.Features.Diagrams;

/// <summary>One PlantUML diagram, checked.</summary>
public sealed class PlantumlCheckReport
{
    /// <summary>True when the engine accepted the source.</summary>
    public bool Ok { get; set; }

    /// <summary>What the engine thinks it is, e.g. <c>Sequence Diagram</c>. Empty when it could not tell.</summary>
    public string DiagramType { get; set; }

    /// <summary>
    /// Non-empty when PlantUML could not run at all — Java missing, or an unsupported combination. Distinct from
    /// <see cref="Ok"/> being false: an unverifiable diagram must NOT be reported as a broken one.
    /// </summary>
    public string ToolUnavailable { get; set; }

    /// <summary>The individual problems. Empty when <see cref="Ok"/> is true.</summary>
    public List<PlantumlProblem> Problems { get; set; } = new();
}

/// <summary>One problem inside a PlantUML diagram.</summary>
public sealed class PlantumlProblem
{
    /// <summary>error | warning.</summary>
    public string Severity { get; set; }

    /// <summary>1-based line of the diagram source the problem sits on. 0 when it could not be pinned down.</summary>
    public int Line { get; set; }

    /// <summary>The text that triggers the problem.</summary>
    public string Source { get; set; }

    /// <summary>PlantUML's message.</summary>
    public string Message { get; set; }

    /// <summary>What the message actually means, in the reader's language.</summary>
    public string Meaning { get; set; }

    /// <summary>What to do about it, in the reader's language.</summary>
    public string Fix { get; set; }
}
