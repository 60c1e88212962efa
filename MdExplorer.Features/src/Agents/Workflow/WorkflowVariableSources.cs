using MdExplorer.Features.Services;
using MdExplorer.Features.Yaml.Models;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// Where each workflow variable comes from, kept as matching rules instead of
/// per-pair copies: the same answer serves the form, checking `once`
/// conditions and failing a round when a step waits without its values.
/// </summary>
public static class WorkflowVariableSources
{
    /// <summary>
    /// One field of the start form. Type falls back to "text" when nothing sets it.
    /// </summary>
    public sealed class LaunchVariable
    {
        public string Name { get; init; }
        public string Description { get; init; }
        public string Default { get; init; }
        public string Type { get; init; } = "text";
    }

    /// <summary>
    /// One rule a variable can come from. FirstStep stays null for returns and pauses, and Reaches
    /// relies on that.
    /// </summary>
    private sealed class ButtonSource
    {
        /// <summary>The step the button is delivered to (returns, pauses).</summary>
        public string ButtonStep { get; init; }
        /// <summary>The step the button starts, when it differs (turns).</summary>
        public string FirstStep { get; init; }
        public string Button { get; init; }
    }

    /// <summary>
    /// A step that reads a declared variable which no rule guarantees at that step. CarriedAfter is
    /// empty when no button carries the variable at all.
    /// </summary>
    public sealed class Gap
    {
        public string StepId { get; init; }
        public string Variable { get; init; }
        public IReadOnlyList<string> CarriedAfter { get; init; }
        public WorkflowVariableOrigin Origin { get; init; }
    }

    private static readonly Regex Placeholder = WorkflowParser.Placeholder;

    /// <summary>
    /// The type a variable is declared as: named in the workflow, else the
    /// agent input that reads it (dir, file or out-file), else text.
    /// </summary>
    public static string TypeOf(WorkflowDescriptor wf, string name)
    {
        // A type named in the workflow wins over anything the agent inputs say.
        if (wf.VariableTypes.TryGetValue(name, out var declared)) return declared;
        if (wf.Cards is not null)
            foreach (var step in wf.Steps.Where(s => s.Agent is not null && wf.Cards.Agents.ContainsKey(s.Agent)))
            {
                // A step that names no skill falls back to the agent's only skill. With several
                // skills nothing is inferred from that step.
                var skill = step.Skill is not null ? wf.Cards.Agents[step.Agent].Skill(step.Skill)
                    : wf.Cards.Agents[step.Agent].Skills.Count == 1 ? wf.Cards.Agents[step.Agent].Skills[0] : null;
                var type = skill?.Inputs?.FirstOrDefault(i => i.Id == name)?.Type;
                // The first step in order whose input has a dir or file type decides. An out-file
                // counts as a file.
                if (type == "dir") return "dir";
                if (type is "file" or "out-file") return "file";
            }
        return "text";
    }

    /// <summary>
    /// The variables a round asks for at launch, with the type and default
    /// each is declared with: those fed by the START block, in the order
    /// the workflow declares them. A workflow whose launch step asks
    /// nothing has no form to make.
    /// </summary>
    public static IReadOnlyList<LaunchVariable> AskedAtLaunch(WorkflowDescriptor wf)
    {
        // Without a launch step there is no form, even when origins mark variables as Launch.
        if (wf is null || !wf.Steps.Any(s => s.Trigger?.Kind == WorkflowTriggerKind.Launch))
            return System.Array.Empty<LaunchVariable>();
        return wf.Variables
            .Where(kv => wf.Origins.TryGetValue(kv.Key, out var o) && o.Kind == WorkflowVariableOriginKind.Launch)
            .Select(kv => new LaunchVariable
            {
                Name = kv.Key,
                Description = kv.Value,
                Type = TypeOf(wf, kv.Key),
                Default = wf.VariableDefaults.TryGetValue(kv.Key, out var d) ? d : null,
            })
            .ToList();
    }

    /// <summary>
    /// The variables some step ships to an agent that neither entry
    /// guarantees at that point: the workflow would head out mid-run and
    /// fail in the agent instead of stopping at its checks. Reachability
    /// is by reply button: a button carries exactly the variables its
    /// buttons= map sets and delivers them to the step it pauses or
    /// returns to; a turn's opener additionally runs with everything the
    /// round carries at the call.
    /// </summary>
    public static IReadOnlyList<Gap> Unreachable(WorkflowDescriptor wf)
    {
        var gaps = new List<Gap>();
        if (wf is null) return gaps;
        var asked = AskedAtLaunch(wf).Select(v => v.Name).ToHashSet(StringComparer.Ordinal);
        // where each declared variable can come from: one rule per button
        // that carries it, per person step that delivers it
        var sources = DeclaredSources(wf);
        foreach (var step in wf.Steps)
            foreach (var name in Used(step).Distinct(StringComparer.Ordinal))
            {
                // Placeholders the workflow never declares are not checked here, and neither are
                // values the form already asks for.
                if (!wf.Variables.ContainsKey(name) || asked.Contains(name)) continue;
                // A variable with no origin, or whose owner step is missing, has no rules, so
                // every step that reads it becomes a gap.
                var rules = sources.TryGetValue(name, out var r) ? r : [];
                if (rules.Any(b => Reaches(wf, b, step.Id))) continue;
                gaps.Add(new Gap
                {
                    StepId = step.Id, Variable = name,
                    CarriedAfter = rules.Select(b => b.ButtonStep).Distinct().ToList(),
                    Origin = wf.Origins.TryGetValue(name, out var o) ? o : null,
                });
            }
        return gaps;
    }

    /// <summary>Every placeholder a step's reply and inputs read, in order.</summary>
    public static IEnumerable<string> Used(WorkflowStep step) =>
        new[] { step.Task, step.Brief }
        .Concat(step.Inputs.Values.Where(v => v.Text is not null).Select(v => v.Text))
        .Where(t => t is not null)
        .SelectMany(t => Placeholder.Matches(t).Select(m => m.Groups[1].Value));

    /// <summary>
    /// Every variable carrying buttons, by variable: a value computed by a
    /// step, or one delivered by a person step, comes with the button of
    /// that step; any other comes with the button once per turn step the
    /// button starts. Variables asked at launch have no entry.
    /// </summary>
    private static Dictionary<string, List<ButtonSource>> DeclaredSources(WorkflowDescriptor wf)
    {
        var map = new Dictionary<string, List<ButtonSource>>(StringComparer.Ordinal);
        foreach (var (name, origin) in wf.Origins)
        {
            if (origin.Kind == WorkflowVariableOriginKind.Launch) continue;
            // The entry is created before the owner lookup, so a missing owner leaves an empty
            // list.
            var list = map[name] = new List<ButtonSource>();
            var owner = wf.Step(origin.Step);
            if (owner is null) continue;
            // A computed value, or one a person step delivers, arrives with the owner's own
            // button. No opener is involved.
            if (origin.Kind == WorkflowVariableOriginKind.Step || owner.IsPerson)
            {
                list.Add(new ButtonSource { ButtonStep = owner.Id, Button = origin.Button });
                continue;
            }
            // A turn gives one rule per step that the button opens. A button that opens nothing
            // adds no rule.
            foreach (var opener in StartedBy(wf, owner.Id, origin.Button))
                list.Add(new ButtonSource
                {
                    ButtonStep = owner.Id, FirstStep = opener.Id, Button = origin.Button,
                });
        }
        return map;
    }

    /// <summary>The turn steps the reply buttons of a step start, in step order.</summary>
    public static IEnumerable<WorkflowStep> StartedBy(WorkflowDescriptor wf, string stepId, string replyId) =>
        wf.Steps.Where(s => s.Trigger?.Kind == WorkflowTriggerKind.Reply
            && s.Trigger.FromStep == stepId
            && string.Equals(s.Trigger.ReplyId, replyId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A button guarantees a step when the button's run carries the values
    /// at it: a step downstream of the step the button is delivered to
    /// (returns, pauses), or the step the button starts or one
    /// downstream of it (turns).
    /// </summary>
    private static bool Reaches(WorkflowDescriptor wf, ButtonSource b, string stepId)
    {
        // A turn's opener gets the carried values itself. For returns and pauses the button step
        // alone does not count.
        if (b.FirstStep is not null && b.FirstStep == stepId) return true;
        var start = b.FirstStep ?? b.ButtonStep;
        return Downstream(wf, start).Contains(stepId);
    }

    /// <summary>
    /// Breadth-first search over trigger sources. The start step is included only if a cycle leads
    /// back to it, and the seen set stops cycles.
    /// </summary>
    private static HashSet<string> Downstream(WorkflowDescriptor wf, string stepId)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>([stepId]);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var next in wf.Steps.Where(s => s.Trigger is not null && s.Trigger.Sources.Contains(current))
                .Where(s => seen.Add(s.Id)))
                queue.Enqueue(next.Id);
        }
        return seen;
    }

    /// <summary>
    /// One tell-them answer for a step's missing placeholders: the steps
    /// that compute them when every one is computed by a step (the message
    /// names them), starting over when the launch screen asks for every
    /// one, the buttons of an earlier step otherwise.
    /// </summary>
    public static string HowToProvide(WorkflowDescriptor wf, IEnumerable<string> missing)
    {
        // A null or empty list gives no message.
        if (wf is null || missing is null) return null;
        var names = missing.Distinct(StringComparer.Ordinal).ToList();
        if (names.Count == 0) return null;
        var asked = AskedAtLaunch(wf).Select(v => v.Name).ToHashSet(StringComparer.Ordinal);
        var launch = wf.Steps.FirstOrDefault(s => s.Trigger?.Kind == WorkflowTriggerKind.Launch);
        var owners = names.Select(n => wf.Origins.TryGetValue(n, out var o)
                && o.Kind == WorkflowVariableOriginKind.Step ? wf.Step(o.Step) : null)
            .Where(s => s is not null).Select(s => s.Label).Distinct().ToList();
        // The checks run in a fixed order: step-computed, then launch, then buttons. Mixed origins
        // fall through to the button hint.
        if (owners.Count > 0 && names.All(n =>
                wf.Origins.TryGetValue(n, out var o) && o.Kind == WorkflowVariableOriginKind.Step))
            return UiText.Say($"li calcola «{string.Join("», «", owners)}»: il passo è finito senza consegnarli. Fallo ripartire",
                $"they are computed by «{string.Join("», «", owners)}»: the step finished without delivering them. Restart it");
        // The asked set is empty without a launch step, so this check also needs a launch step to
        // exist.
        if (launch is not null && names.All(asked.Contains))
            return UiText.Say(
                "questi valori si danno all'avvio del workflow: il giro è stato aperto senza. Annulla il giro («Annulla il giro», nella posta degli agenti) e avvia di nuovo il workflow compilando i valori iniziali",
                "these values are given when the workflow starts: the round was opened without them. Cancel the round («Cancel the round», in the agents' mail) and start the workflow again, filling in the initial values");
        return UiText.Say("arrivano dai pulsanti di un passo precedente: controlla che il pulsante sia stato premuto e che porti questi valori",
            "they come from the buttons of an earlier step: check that the button was pressed and that it carries these values");
    }
}
