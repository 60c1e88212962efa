using System.Text.RegularExpressions;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>How a loop of steps counts: a fixed number of rounds, or until the round is approved.</summary>
public enum WorkflowLoopKind { Times, UntilApproved }

/// <summary>How a loop starts again once its round has run: by hand, or on its own.</summary>
public enum WorkflowStart { Manual, Auto }

/// <summary>What a step waits for: the launch, other steps, or a button of a step.</summary>
public enum WorkflowTriggerKind { Launch, After, Reply }

/// <summary>Where a round variable comes from (see <see cref="WorkflowVariableOrigin"/>).</summary>
public enum WorkflowVariableOriginKind { Launch, Step, Button }

/// <summary>Whether a step waits for all the steps it names or for any one of them.</summary>
public enum WorkflowWait { All, Any }

public enum WorkflowSeverity { Error, Warning, Info }

/// <summary>The placeholders of the workflow texts.</summary>
public static class WorkflowParser
{
    /// <summary>A placeholder is one brace pair with no brace or whitespace inside.</summary>
    public static readonly Regex Placeholder = new(@"\{([^{}\s]+)\}", RegexOptions.Compiled);
}
