using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Agents.Workflow
{
	/// <summary>
	/// A workflow as it is read from its JSON. It holds:
	/// the steps, each naming an agent and a skill of its card, or a person to wait for;
	/// the loops among the steps;
	/// and the round variables, with the place each one comes from.
	/// </summary>
	public class WorkflowDescriptor
	{
		/// <summary>The type names that a variable in <see cref="WorkflowDescriptor.VariableTypes"/> may carry.</summary>
		public static readonly string[] VariableTypeNames =
			{ "text", "file", "dir", "files" };

		public int Version { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public WorkflowCardSet Cards { get; set; }

		/// <summary>
		/// Returns the first step with the exact (ordinal) id, or null when none matches.
		/// </summary>
		public WorkflowStep Step(string id) { return Steps.FirstOrDefault(s => s.Id == id); }

		public WorkflowLoop LoopOf(string stepId, WorkflowLoopKind kind)
		{
			// Returns the first loop of that kind that lists the step, or null. A step in two
			// loops of one kind only ever finds the first.
			return Loops.FirstOrDefault(l => l.Kind == kind && l.Steps.Contains(stepId));
		}

		/// <summary>
		/// Keys are variable names. The default string comparer is already ordinal, matching the
		/// other maps.
		/// </summary>
		public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();
		/// <summary>
		/// Only variables listed here are checked against cards. A variable without an origin never
		/// enters the origin check.
		/// </summary>
		public Dictionary<string, WorkflowVariableOrigin> Origins { get; } = new Dictionary<string, WorkflowVariableOrigin>(System.StringComparer.Ordinal);
		/// <summary>
		/// Values are expected to be one of VariableTypeNames.
		/// </summary>
		public Dictionary<string, string> VariableTypes { get; } = new Dictionary<string, string>(System.StringComparer.Ordinal);
		public Dictionary<string, string> VariableDefaults { get; } = new Dictionary<string, string>(System.StringComparer.Ordinal);
		public List<string> LaunchBy { get; } = new List<string>();
		/// <summary>
		/// Order is meaningful: issue paths use the index here, and Step() returns the first
		/// duplicate.
		/// </summary>
		public List<WorkflowStep> Steps { get; } = new List<WorkflowStep>();
		public List<WorkflowLoop> Loops { get; } = new List<WorkflowLoop>();
	}

	public class WorkflowStep
	{
		public string Id { get; set; }
		public string Agent { get; set; }       // agent card id — null for a person step
		public string Skill { get; set; }       // job id within that agent's card — null for a person step
		public string Person { get; set; }      // who is waited for
		public string Title { get; set; }

		public WorkflowTrigger Trigger { get; set; }

		/// <summary>
		/// The step's job brief. It may hold {placeholders}, which are filled when the step runs.
		/// It is unused on a person step.
		/// </summary>
		public string Brief { get; set; }
		/// <summary>
		/// The work the step has to do. It may hold {placeholders}, which are filled when the step
		/// runs. It is unused on a person step.
		/// </summary>
		public string Task { get; set; }
		public string ApprovalBy { get; set; }
		public bool Optional { get; set; }

		/// <summary>
		/// Being a person step depends only on Person being set. Agent and Skill are then ignored
		/// by the checks.
		/// </summary>
		public bool IsPerson { get { return Person != null; } }
		/// <summary>
		/// A Title that is null, empty or whitespace falls back to Id.
		/// </summary>
		public string Label { get { return string.IsNullOrWhiteSpace(Title) ? Id : Title; } }

		/// <summary>What the step reads, and where each value comes from.</summary>
		public Dictionary<string, WorkflowInput> Inputs { get; } = new Dictionary<string, WorkflowInput>(System.StringComparer.Ordinal);

		/// <summary>
		/// Values of the job that are bound to round variables. Each key is the id of the value
		/// in the card, and maps to the variable that receives it.
		/// </summary>
		public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(System.StringComparer.Ordinal);

		/// <summary>
		/// Values that the job computes for round variables. Each key is the id of the value in
		/// the card, and maps to the variable that receives it.
		/// </summary>
		public Dictionary<string, string> Computes { get; } = new Dictionary<string, string>(System.StringComparer.Ordinal);

		/// <summary>The outcomes the step can end with.</summary>
		public List<WorkflowOutcome> Outcomes { get; } = new List<WorkflowOutcome>();

		/// <summary>The artifacts the step prepares, each with its id and the path it writes to.</summary>
		public List<WorkflowOutput> Outputs { get; } = new List<WorkflowOutput>();

		/// <summary>What the step reads.</summary>
		public List<WorkflowRead> Reads { get; } = new List<WorkflowRead>();

		public List<string> Produces { get; } = new List<string>();
	}

	/// <summary>
	/// Something a step reads: a path, optionally narrowed to a section.
	/// </summary>
	public class WorkflowRead
	{
		public string Path { get; set; }
		public string Section { get; set; }
		public string Note { get; set; }
	}

	/// <summary>
	/// An artifact a step prepares, with its id and the path it writes to.
	/// </summary>
	public class WorkflowOutput
	{
		public string Id { get; set; }
		public string Path { get; set; }
		public string Note { get; set; }
		/// <summary>How the step prepares the artifact at its path, for example by writing it.</summary>
		public string Action { get; set; } = "writes";
	}

	/// <summary>
	/// One of the outcomes a step can end with, and the values it carries.
	/// </summary>
	public class WorkflowOutcome
	{
		public string Id { get; set; }
		public string Label { get; set; }        // human-readable name, for reports/UI — null if none
		public List<string> Values { get; } = new List<string>();
	}

	/// <summary>
	/// One input of a step. It holds where the value comes from and how a person is asked for
	/// it. An input may also be implied, so that nobody is asked for it.
	/// </summary>
	public class WorkflowInput
	{
		/// <summary>
		/// The allowed values of Ask.
		/// </summary>
		public const string AskRequired = "required";
		public const string AskOptional = "optional";

		public string Text { get; set; }
		public List<string> From { get; } = new List<string>();  // optional sources of the value
		public bool Implicit { get; set; }            // the agent derives it from its own brief
		public string Ask { get; set; }               // how the value is asked unless implicit ("optional" | "required")
		public string Label { get; set; }             // display name for a person waiting on this input
	}

	/// <summary>
	/// Where a round variable comes from. It is one of three places:
	/// the launch of the workflow;
	/// a step that computes it;
	/// or a button of a step that carries it.
	/// </summary>
	public class WorkflowVariableOrigin
	{
		public WorkflowVariableOriginKind Kind { get; set; }
		public string Step { get; set; }
		public string Button { get; set; }

		public override string ToString()
		{
			// Button origins print as "step.button", and step origins print as the bare step id.
			switch (Kind)
			{
				case WorkflowVariableOriginKind.Launch: return "launch";
				case WorkflowVariableOriginKind.Button: return Step + "." + Button;
				default: return Step;
			}
		}
	}

	/// <summary>
	/// A loop of steps: its kind, how many times it may run at the most, and how it starts again.
	/// </summary>
	public class WorkflowLoop
	{
		public string Id { get; set; }
		public WorkflowLoopKind Kind { get; set; }

		/// <summary>How many times the loop runs at the most, if bounded.</summary>
		public int? Max { get; set; }

		/// <summary>How the loop starts again once its round has run.</summary>
		public WorkflowStart Restart { get; set; }

		public int Times { get; set; }

		public List<string> Steps { get; } = new List<string>();
	}

	/// <summary>
	/// What a step waits for before it runs: other steps, a button of a step, or an earlier step.
	/// </summary>
	public class WorkflowTrigger
	{
		public WorkflowTriggerKind Kind { get; set; }
		public string ReplyId { get; set; }  // for kind=Reply — the button id the step waits for
		public string FromStep { get; set; } // the earlier step it passes from
		public List<string> After { get; } = new List<string>();     // ids of the steps it waits for (kind=After)

		/// <summary>
		/// The steps this trigger waits for.
		/// </summary>
		public IEnumerable<string> Sources
		{
			// For After, only the After list counts and FromStep is ignored. For any other kind,
			// FromStep is used if set, otherwise there are no sources.
			get { return Kind == WorkflowTriggerKind.After ? (IEnumerable<string>)After : FromStep != null ? new[] { FromStep } : System.Linq.Enumerable.Empty<string>(); }
		}

		public WorkflowWait Wait { get; set; }
	}

	/// <summary>
	/// One place where a check found a problem. <see cref="ToString"/> spells it out together
	/// with what to change to fix it.
	/// </summary>
	public class WorkflowIssue
	{
		public WorkflowSeverity Severity { get; set; }
		public string Path { get; set; }    // where in the file the trouble is ("steps[2].…"), or null for a problem with the file as a whole
		public string Message { get; set; }
		public string Fix { get; set; }     // how to fix it — null if there is no single way

		public override string ToString()
		{
			// The level word is always Italian, whatever language Message uses, and any severity
			// other than Error or Warning prints as "info".
			string level = Severity == WorkflowSeverity.Error ? "errore" :
						   Severity == WorkflowSeverity.Warning ? "avviso" : "info";
			// A null or empty path means the whole file.
			string loc = string.IsNullOrEmpty(Path) ? "(file)" : Path;
			string line = $"{level} {loc}: {Message}";
			// The fix follows after " — " only when one is given.
			return string.IsNullOrEmpty(Fix) ? line : line + " — " + Fix;
		}
	}

	/// <summary>
	/// What checking a workflow file found: the workflow descriptor and every issue.
	/// </summary>
	public class WorkflowCheckResult
	{
		public WorkflowDescriptor Descriptor { get; set; }
		public List<WorkflowIssue> Issues { get; } = new List<WorkflowIssue>();
		/// <summary>
		/// Only errors make a result invalid. Warnings do not, and an empty issue list is valid.
		/// </summary>
		public bool IsValid { get { return Issues.All(i => i.Severity != WorkflowSeverity.Error); } }
	}
}
