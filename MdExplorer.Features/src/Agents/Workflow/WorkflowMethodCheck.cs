using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MdExplorer.Features.Services;
using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Agents.Workflow
{
	/// <summary>
	/// Checks a method against the cards it runs on. Only the constraints are walked, and no
	/// agent is called. It reports three kinds of problem:
	/// a value that a card's job no longer computes or carries,
	/// a value that does not reach the step that uses it,
	/// and a variable or value that nothing uses.
	/// </summary>
	public static class WorkflowMethodCheck
	{
		/// <summary>
		/// Every issue found in the method. Each issue is laid out at the step or variable it
		/// hangs from.
		/// </summary>
		public static IList<WorkflowIssue> Check(WorkflowDescriptor wf)
		{
			var issues = new List<WorkflowIssue>();
			// A null descriptor gives an empty list rather than an error, so callers always get a
			// list back.
			if (wf == null) { return issues; }

			// ① A variable whose origin is a step, or a button of a step, must really be computed
			//   or carried by that step's card.
			foreach (var entry in wf.Origins)
			{
				var name = entry.Key; var origin = entry.Value;
				// Launch variables have no step behind them, so there is no card to compare
				// against.
				if (origin.Kind == WorkflowVariableOriginKind.Launch) { continue; }
				// An origin step that is missing, or that waits for a person, has no card job to
				// check. Such variables are skipped here.
				if (wf.Step(origin.Step) is not WorkflowStep step || step.IsPerson) { continue; }
				// An unbound step has no card or skill, and every lookup below would fail. Only
				// bound steps are checked.
				if (!Bound(wf, step)) { continue; }

				// Any kind other than Launch or Step is handled as a button of the step.
				if (origin.Kind == WorkflowVariableOriginKind.Step) { ComputedBy(wf, name, step, issues); }
				else { CarriedByReply(wf, name, origin, step, issues); }
			}

			// ② A step has to find everything it uses already there by the time it runs. There is
			//   one issue for each gap (`WorkflowVariableSources.Unreachable`).
			foreach (var gap in WorkflowVariableSources.Unreachable(wf))
			{
				var stepIndex = wf.Steps.FindIndex(s => s.Id == gap.StepId);
				// Gaps with no origin, or whose origin step is not in the list, cannot name a step
				// to start after, so they give no issue.
				if (gap.Origin == null || wf.Step(gap.Origin.Step) is not WorkflowStep origin) { continue; }

				// A button of an agent that starts no step is already reported by the origin check.
				if (gap.Origin.Kind == WorkflowVariableOriginKind.Button && !origin.IsPerson
					&& !WorkflowVariableSources.StartedBy(wf, origin.Id, gap.Origin.Button).Any())
				{
					continue;
				}
				// Only the wording depends on the origin kind; the suggested fix is the same for
				// both.
				var origin_in = gap.Origin.Kind == WorkflowVariableOriginKind.Step
					? UiText.Say($"che calcola '{origin.Id}'", $"which '{origin.Id}' computes")
					: UiText.Say($"che porta il pulsante '{gap.Origin.Button}' di '{origin.Id}'", $"which the button '{gap.Origin.Button}' of '{origin.Id}' carries");
				// The path uses the step's position in Steps. If no step has the gap's id,
				// FindIndex returns -1 and the path reads "steps[-1]".
				issues.Add(Error($"steps[{stepIndex}]",
					UiText.Say($"il passo '{gap.StepId}' usa {{{gap.Variable}}}, {origin_in}: '{origin.Id}' non viene prima di '{gap.StepId}', e il valore non gli arriverebbe.", $"step '{gap.StepId}' uses {{{gap.Variable}}}, {origin_in}: '{origin.Id}' does not come before '{gap.StepId}', and the value would not reach it."),
					UiText.Say($"fai partire '{gap.StepId}' dopo '{origin.Id}' (\"trigger\": {{ \"after\": [\"{origin.Id}\"] }}, o dopo un passo che viene dopo '{origin.Id}'), oppure togli {{{gap.Variable}}} da '{gap.StepId}'", $"start '{gap.StepId}' after '{origin.Id}' (\"trigger\": {{ \"after\": [\"{origin.Id}\"] }}, or after a step that comes after '{origin.Id}'), or remove {{{gap.Variable}}} from '{gap.StepId}'")));
			}

			// ③ A job computes a value that no round variable receives. The agent computes it and
			//   nothing gets it.
			for (var i = 0; i < wf.Steps.Count; i++)
			{
				var step = wf.Steps[i];
				if (step.IsPerson || !Bound(wf, step)) { continue; }

				// Bound has just confirmed that the card and the skill exist, so neither the
				// indexer nor Skill() comes back empty here.
				var skill = wf.Cards.Agents[step.Agent].Skill(step.Skill);
				// Values already claimed in Computes or Values are left out, and a skill with null
				// Values gives no warnings.
				foreach (var value in (skill.Values ?? new List<AgentCardValue>()).Where(v => !step.Computes.ContainsKey(v.Id) && !step.Values.ContainsKey(v.Id)))
				{
					issues.Add(Warning($"steps[{i}].values",
						UiText.Say($"il lavoro '{skill.Id}' calcola '{value.Id}' ({value.Description}), ma nessuna variabile del giro lo riceve: l'agente lo calcolerebbe per niente.", $"job '{skill.Id}' computes '{value.Id}' ({value.Description}), but no round variable receives it: the agent would compute it for nothing."),
						UiText.Say($"dichiara la variabile: \"{value.Id}\": {{ \"description\": …, \"from\": \"{step.Id}\" }}, o collegalo a una che c'è: \"values\": {{ \"{value.Id}\": \"<variabile>\" }}", $"declare the variable: \"{value.Id}\": {{ \"description\": …, \"from\": \"{step.Id}\" }}, or link it to an existing one: \"values\": {{ \"{value.Id}\": \"<variable>\" }}")));
				}
			}

			// ④ A round variable that nothing uses is prepared for nothing.
			var used = new HashSet<string>(wf.Steps.SelectMany(WorkflowVariableSources.Used), StringComparer.Ordinal);
			// Used names are compared ordinally. A variable used only under another casing still
			// counts as unused.
			foreach (var name in wf.Variables.Keys.Where(n => !used.Contains(n)))
			{
				issues.Add(Warning("variables." + name, UiText.Say("nessun passo usa {" + name + "}: il giro se la porta dietro per niente.", "no step uses {" + name + "}: the round carries it for nothing."), UiText.Say("usala in un ingresso, nel \"brief\" o nel \"task\" di un passo, oppure toglila", "use it in an input, a \"brief\" or a \"task\" of a step, or remove it")));
			}

			return issues;
		}

		/// <summary>
		/// The step names an agent whose card is known and has the step's skill.
		/// </summary>
		private static bool Bound(WorkflowDescriptor wf, WorkflowStep step)
		{
			// Order matters: the null agent and null Cards tests must run before TryGetValue and
			// Skill.
			return step.Agent != null
				&& wf.Cards != null && wf.Cards.Agents.TryGetValue(step.Agent, out var card)
				&& card.Skill(step.Skill) != null;
		}

		private static readonly JsonSerializerOptions Readable = new JsonSerializerOptions
		{
			Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
		};

		private static void ComputedBy(WorkflowDescriptor wf, string name, WorkflowStep step, List<WorkflowIssue> issues)
		{
			// A variable bound through either Computes or Values counts as computed, and then
			// nothing is reported.
			if (step.Computes.ContainsValue(name) || step.Values.ContainsValue(name)) { return; }

			var skill = wf.Cards.Agents[step.Agent].Skill(step.Skill);
			// The free values are those the skill declares that Computes has not yet claimed. They
			// are offered as candidates in the fix.
			var values = (skill.Values ?? new List<AgentCardValue>())
				.Where(v => !step.Computes.ContainsKey(v.Id))
				.Select(v => v.Id).ToList();

			// Looks for another bound agent step whose skill declares a value with exactly the
			// variable's name. The first match in step order wins.
			var producing = wf.Steps.FirstOrDefault(s => s != step && !s.IsPerson && Bound(wf, s)
				&& (wf.Cards.Agents[s.Agent].Skill(s.Skill).Values ?? new List<AgentCardValue>()).Any(v => v.Id == name));

			// The fix is chosen in order: point "from" at a step that already produces it; else
			// link the free value closest to the name; else declare the value on the card.
			issues.Add(Error("variables." + name + ".from",
				UiText.Say($"{{{name}}} la calcola '{step.Id}', ma il lavoro '{skill.Id}' di '{step.Agent}' non calcola nessun valore per lei.", $"{{{name}}} is computed by '{step.Id}', but job '{skill.Id}' of '{step.Agent}' computes no value for it."),
				producing != null
					? UiText.Say($"la calcola già il passo '{producing.Id}' (lavoro '{producing.Skill}' di '{producing.Agent}'): \"from\": \"{producing.Id}\"", $"step '{producing.Id}' already computes it (job '{producing.Skill}' of '{producing.Agent}'): \"from\": \"{producing.Id}\"")
					: values.Count > 0
						? UiText.Say($"collega un valore del lavoro nel passo '{step.Id}': \"values\": {{ \"{WorkflowBinder.Closest(name, values).First()}\": \"{name}\" }} (valori liberi: {string.Join(", ", values)})", $"link a value of the job in step '{step.Id}': \"values\": {{ \"{WorkflowBinder.Closest(name, values).First()}\": \"{name}\" }} (free values: {string.Join(", ", values)})")
						: UiText.Say($"dichiaralo nella scheda di '{step.Agent}': a2a.values: - {{ id: {name}, description: … }}", $"declare it in the card of '{step.Agent}': a2a.values: - {{ id: {name}, description: … }}")));
		}

		private static void CarriedByReply(WorkflowDescriptor wf, string name, WorkflowVariableOrigin origin, WorkflowStep step, List<WorkflowIssue> issues)
		{
			// The step is bound, so its card is present in Cards.
			var card = wf.Cards.Agents[step.Agent];
			var reply = card.Reply(origin.Button);
			var path = "variables." + name + ".from";

			if (reply == null)
			{
				issues.Add(Error(path,
					UiText.Say($"la scheda di '{step.Agent}' non dichiara il pulsante '{origin.Button}'.", $"the card of '{step.Agent}' does not declare the button '{origin.Button}'."),
					card.Replies.Count == 0 ? UiText.Say("dichiaralo in a2a.replies della scheda, o scegli un'altra origine", "declare it in a2a.replies of the card, or choose another origin")
											: UiText.Say("pulsanti della scheda: ", "buttons of the card: ") + string.Join(", ", card.Replies.Select(r => r.Id))));
				// Without the button there is nothing to test for carrying or starting, so the
				// other two checks are skipped.
				return;
			}

			// A button carries its declared values plus every name placed in braces in its label,
			// description or message. Empty texts are skipped.
			var carried = (reply.Values ?? new List<string>()).Concat(
				new[] { reply.Label, reply.Description, reply.Message }
					.Where(x => !string.IsNullOrEmpty(x))
					.SelectMany(x => WorkflowParser.Placeholder.Matches(x).Select(m => m.Groups[1].Value)));
			if (!carried.Contains(name, StringComparer.Ordinal))
			{
				issues.Add(Error(path,
					UiText.Say($"il pulsante '{reply.Id}' di '{step.Agent}' non porta {{{name}}}.", $"the button '{reply.Id}' of '{step.Agent}' does not carry {{{name}}}."),
					UiText.Say($"nella scheda: aggiungi '{name}' ai values del pulsante '{reply.Id}'", $"in the card: add '{name}' to the values of the button '{reply.Id}'")));
			}

			// This is independent of the carry test, so one variable can get two errors on the
			// same path.
			if (!WorkflowVariableSources.StartedBy(wf, step.Id, reply.Id).Any())
			{
				issues.Add(Error(path,
					UiText.Say($"nessun passo parte dal pulsante '{reply.Id}' di '{step.Id}': premendolo, il valore non entrerebbe nel giro.", $"no step starts from the button '{reply.Id}' of '{step.Id}': pressing it, the value would not enter the round."),
					UiText.Say($"fai partire un passo da lì: \"trigger\": {{ \"reply\": \"{reply.Id}\", \"to\": \"{step.Id}\" }}", $"start a step from it: \"trigger\": {{ \"reply\": \"{reply.Id}\", \"to\": \"{step.Id}\" }}")));
			}
		}

		private static WorkflowIssue Error(string path, string message, string fix) { return new WorkflowIssue { Severity = WorkflowSeverity.Error, Path = path, Message = message, Fix = fix }; }
		private static WorkflowIssue Warning(string path, string message, string fix) { return new WorkflowIssue { Severity = WorkflowSeverity.Warning, Path = path, Message = message, Fix = fix }; }
	}
}
