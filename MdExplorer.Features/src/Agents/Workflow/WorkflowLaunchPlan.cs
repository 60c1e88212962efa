using System.Text;
using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// Cosa serve, da dichiarato, per far partire la squadra da un passo del workflow.
/// </summary>
public sealed class WorkflowLaunchPlan
{
    /// <summary>Il workflow a cui appartiene il passo (per intestare il lancio).</summary>
    public string? WorkflowTitle { get; init; }

    /// <summary>Il passo sul quale si lancia la squadra.</summary>
    public WorkflowStep Step { get; init; } = null!;

    /// <summary>
    /// I valori da chiedere a chi fa partire il passo: le <b>variabili</b> del dialogo, ciascuna col suo valore se ne
    /// ha uno scritto.
    /// </summary>
    public IReadOnlyList<WorkflowVariableSources.LaunchVariable> Variables { get; init; } =
        Array.Empty<WorkflowVariableSources.LaunchVariable>();

    /// <summary>
    /// I valori che il passo si aspetta che ritornino dalla squadra: il Giro deve poi consegnarli.
    /// </summary>
    public IReadOnlyList<AgentCardValue> ComputedValues { get; init; } = Array.Empty<AgentCardValue>();

    /// <summary>Il <see cref="WorkflowLaunchPlan"/> per il passo che <paramref name="agentName"/> avvia in
    /// <paramref name="wf"/>. Null, se in quel workflow non c'è <b>nessun</b> passo che quell'agente avvia.</summary>
    public static WorkflowLaunchPlan? For(WorkflowDescriptor? wf, string agentName)
    {
        // Only the first step with a Launch trigger for this agent is used, and the agent name is
        // compared ignoring case. A null workflow gives a null step and so a null plan.
        WorkflowStep? step = wf?.Steps.FirstOrDefault(s =>
            s.Trigger?.Kind == WorkflowTriggerKind.Launch &&
            string.Equals(s.Agent, agentName, StringComparison.OrdinalIgnoreCase));
        if (step is null) return null;

        // A non-null step implies a non-null workflow. A blank title becomes null, so the header
        // falls back to the step label.
        return new WorkflowLaunchPlan
        {
            WorkflowTitle = string.IsNullOrWhiteSpace(wf!.Title) ? null : wf.Title,
            Step = step,
            Variables = WorkflowVariableSources.AskedAtLaunch(wf),
            ComputedValues = (wf.Cards is not null &&
                              step.Agent is not null && wf.Cards.Agents.TryGetValue(step.Agent, out WorkflowCard? card))
                ? Scheduler.WorkflowScheduler.ValuesOf(card.Skill(step.Skill), step) : Array.Empty<AgentCardValue>()
        };
    }

    /// <summary>Le variabili del lancio che non hanno ancora un valore scritto.</summary>
    public IReadOnlyList<string> Missing(IReadOnlyDictionary<string, string>? values) =>
        Variables.Where(v => values is null || !values.TryGetValue(v.Name, out string? value) ||
                             string.IsNullOrWhiteSpace(value))
                 .Select(v => v.Name).ToList();

    /// <summary>
    /// Quello che il lancio tiene di ciò che è stato scritto: i valori delle <b>sue variabili</b>, una per una, senza
    /// spazi ai bordi.
    /// </summary>
    public Dictionary<string, string> Kept(IReadOnlyDictionary<string, string>? values)
    {
        // Whitespace-only values count as absent here, as in Missing, so each variable is either
        // kept or reported missing, never both.
        var kept = new Dictionary<string, string>(StringComparer.Ordinal);
        if (values is null) return kept;
        foreach (WorkflowVariableSources.LaunchVariable v in Variables)
            if (values.TryGetValue(v.Name, out string? value) && !string.IsNullOrWhiteSpace(value))
                kept[v.Name] = value.Trim();
        return kept;
    }

    /// <summary>Il testo con cui, avviato il passo, questa squadra riceve gli ingressi specchiati da workflow.yml.
    /// Null se non ha niente da dire (né ingressi, né indicazioni, né valori da consegnare). I segnaposto si
    /// sostituiscono col valore scritto; gli altri restano così come sono.</summary>
    public string? InputsText(string? lang, IReadOnlyDictionary<string, string>? values, string? roundId)
    {
        string Pick(string it, string en) => AgentTexts.Pick(lang, it, en);
        // A placeholder is replaced only by a non-blank written value, trimmed. Otherwise the
        // matched text stays as it was, so unknown or unfilled names remain visible.
        string Fill(string text) => WorkflowParser.Placeholder.Replace(text, m =>
            values is not null && values.TryGetValue(m.Groups[1].Value, out string? v) && !string.IsNullOrWhiteSpace(v)
                ? v.Trim() : m.Value);

        // Inputs without text are dropped before the emptiness check, so they never make the text
        // non-null.
        List<KeyValuePair<string, WorkflowInput>> inputs = Step.Inputs
            .Where(kv => kv.Value.Text is not null)
            .ToList();
        // Null only when there are no text inputs, no brief and no values to deliver. A round id
        // alone never produces a text.
        if (inputs.Count == 0 && string.IsNullOrWhiteSpace(Step.Brief) && ComputedValues.Count == 0) return null;

        var text = new StringBuilder(Pick(
            "Il workflow «" + (WorkflowTitle ?? Step.Label) + "» ti dà questi valori",
            "The workflow «" + (WorkflowTitle ?? Step.Label) + "» gives you these values"));
        if (inputs.Count > 0)
        {
            text.Append(Pick("\n\nIngressi:", "\n\nInputs:"));
            foreach ((string name, WorkflowInput input) in inputs)
                text.Append("\n- " + name + ": " + Fill(input.Text!));
        }
        text.Append(AgentTexts.ValuesToDeliver(lang, ComputedValues));
        if (!string.IsNullOrWhiteSpace(Step.Brief))
            text.Append(Pick("\n\nIndicazioni del workflow: ", "\n\nWorkflow notes: ") + Fill(Step.Brief).Trim());
        if (!string.IsNullOrWhiteSpace(roundId))
        {
            text.Append(Pick(
                $"\n\nGiro {roundId}, passo «{Step.Label}».",
                $"\n\nRound {roundId}, step «{Step.Label}»."));
        }
        return text.ToString();
    }
}
