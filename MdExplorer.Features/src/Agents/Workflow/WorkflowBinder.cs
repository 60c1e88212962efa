/*
 * Binds a parsed workflow to the agent cards that were read, and collects issues as it goes; each
 * issue has a message in both languages and, for errors, an optional fix. Each agent step gets its
 * skill, inputs, value mapping, outputs and reads from the first skill on its card. Bind then runs
 * a pass over all steps that checks reply triggers (CheckReply) and "from" references, and a pass
 * over loops. It finally appends WorkflowMethodCheck results. The later passes read the Outputs
 * rebuilt in the first pass, so the passes must run in this order. Bind changes the workflow and
 * its steps in place. Distance ranks variable names to suggest the one probably meant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MdExplorer.Features.Services;
using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Agents.Workflow;

/// <summary>
/// Collegamento di un workflow alle schede degli agenti. Ogni problema che trova ha un testo per
/// l'utente e il comando o la modifica da fare.
/// </summary>
public static class WorkflowBinder
{
    /// <summary>
    /// Collega il workflow alle schede. Un ingresso senza origine nel workflow viene preso dalla
    /// variabile di stesso nome (<see cref="WorkflowInput.Implicit"/>).
    /// </summary>
    /// <param name="wf">Workflow da collegare.</param>
    /// <param name="cards">Schede lette (agente → schede, errori di lettura).</param>
    public static IList<WorkflowIssue> Bind(WorkflowDescriptor wf, WorkflowCardSet cards)
    {
        // Issues are returned in the order they are found; a null workflow gives an empty list and
        // nothing is changed.
        List<WorkflowIssue> issues = new();
        if (wf == null)
        {
            return issues;
        }
        // The card set is kept on the workflow, so later users of wf can reach the same cards.
        wf.Cards = cards;

        for (int i = 0; i < wf.Steps.Count; i++)
        {
            WorkflowStep step = wf.Steps[i];
            // Person steps and steps with no agent need no card, so none of the card-driven
            // binding below applies to them.
            if (step.IsPerson || step.Agent == null)
            {
                continue;
            }
            // Prefix for every issue path of this step; for example, the step at index 2 gives
            // paths such as "steps[2].agent" or "steps[2].inputs".
            string path = $"steps[{i}]";
            // When the card is missing, the read problem recorded for that agent is preferred over
            // the generic message. The step's outputs are then not rebuilt, and the second pass
            // skips references to it.
            if (!cards.Agents.TryGetValue(step.Agent, out WorkflowCard card))
            {
                issues.Add(Error(path + ".agent",
                    cards.Problems.TryGetValue(step.Agent, out string problem)
                        ? problem
                        : UiText.Say($"la scheda di '{step.Agent}' non è stata letta.",
                              $"the card of '{step.Agent}' was not read.")));
                continue;
            }
            // The skill id is recorded before the prompt check, so a card without a prompt still
            // leaves the step pointing at its first skill.
            step.Skill = card.Skills[0].Id;
            if (card.Prompt == null)
            {
                issues.Add(Error(path + ".agent",
                    UiText.Say($"la scheda di '{step.Agent}' ({card.Path}) non ha il suo prompt: è il modo in cui l'agente lavora, e il workflow riempie i suoi parametri.",
                          $"the card of '{step.Agent}' ({card.Path}) has no prompt: it is how the agent works, and the workflow fills its parameters."),
                    UiText.Say("scrivi il prompt dell'agente (sezione «## Prompt template» in fondo alla scheda, con «## Parameters» e i <parametri>): skill mde-agent",
                          "write the agent's prompt (section «## Prompt template» at the end of the card, with «## Parameters» and the <parameters>): skill mde-agent")));
                // Without a prompt, the step's inputs, values, outputs and reads are left unbound.
                continue;
            }
            AgentCardSkill skill = card.Skills[0];
            // Null Inputs on the skill counts as declaring no inputs.
            IList<AgentCardInput> declared = skill.Inputs ?? new List<AgentCardInput>();

            // Un ingresso senza origine nel workflow è la variabile di stesso nome: è il caso normale, e
            // lo dico; se neanche la variabile c'è, dico cosa manca e quali variabili ci sono.
            foreach (AgentCardInput d in declared.Where(d => !step.Inputs.ContainsKey(d.Id)))
            {
                // A declared input that is also a variable becomes the text "{id}" and is marked
                // Implicit. For example, input "topic" with a variable topic becomes "{topic}". It
                // is reported as Info, not as an error.
                if (wf.Variables.ContainsKey(d.Id))
                {
                    step.Inputs[d.Id] = new WorkflowInput {
                        Text = "{" + d.Id + "}",
                        Implicit = true,
                    };
                    issues.Add(Info(path + ".inputs",
                        UiText.Say($"l'ingresso '{d.Id}' del lavoro '{skill.Id}' riceve la variabile {{{d.Id}}}: stesso nome.",
                              $"the input '{d.Id}' of job '{skill.Id}' receives the variable {{{d.Id}}}: same name.")));
                }
                else
                {
                    // The fix lists every round variable ordered by edit distance to the input id,
                    // with ties broken by ordinal name. For input "titel" with variables "title"
                    // and "body", "title" (distance 2) comes before "body".
                    issues.Add(Error(path + ".inputs",
                        UiText.Say($"l'ingresso '{d.Id}' del lavoro '{skill.Id}' non riceve niente ({d.Description}).",
                              $"the input '{d.Id}' of job '{skill.Id}' receives nothing ({d.Description})."),
                        UiText.Say("aggiungi \"" + d.Id + "\": un testo con le {variabili} o { \"from\": \"passo.uscita\" }",
                              "add \"" + d.Id + "\": a text with {variables} or { \"from\": \"step.output\" }") +
                        (wf.Variables.Count > 0
                            ? UiText.Say(" — variabili del giro: ", " — round variables: ") + string.Join(", ", Closest(d.Id, wf.Variables.Keys))
                            : "")));
                }
            }

            // Runs after implicit inputs are added and before the unknown-input check. The inputs
            // added above are declared ids, so the next loop never flags them.
            BindValues(wf, step, skill, path, issues);

            // Un ingresso del workflow a cui la scheda non chiede nulla non serve.
            foreach (string name in step.Inputs.Keys.Where(n => declared.All(d => d.Id != n)))
            {
                // Any workflow input whose name the skill does not declare is an error. The fix
                // either lists the declared inputs or, when there are none, points to the brief.
                issues.Add(Error(path + ".inputs." + name,
                    UiText.Say($"il lavoro '{skill.Id}' di '{step.Agent}' non ha l'ingresso '{name}'.",
                          $"job '{skill.Id}' of '{step.Agent}' has no input '{name}'."),
                    declared.Count == 0
                        ? UiText.Say("il lavoro non dichiara ingressi: ciò che vuoi aggiungere va nel \"brief\"",
                              "the job declares no inputs: what you want to add goes in the \"brief\"")
                        : UiText.Say("ingressi del lavoro: ", "inputs of the job: ") + string.Join(", ", declared.Select(d => d.Id))));
            }

            // Le uscite vengono dalle schede.
            step.Outputs.Clear();
            // Outputs and Produces are rebuilt from the card on every bind, so values already on
            // the step are replaced. Produces gets the path of each output in the same order.
            step.Produces.Clear();
            // A null Outputs list counts as no outputs. An output without Action gets "writes".
            foreach (AgentCardOutput o in skill.Outputs ?? new List<AgentCardOutput>())
            {
                step.Outputs.Add(new WorkflowOutput { Id = o.Id, Path = o.Path, Note = o.Note, Action = o.Action ?? "writes" });
                step.Produces.Add(o.Path);
            }

            // Anche ciò che il lavoro legge viene dalla scheda.
            step.Reads.Clear();
            // Reads are also replaced from the card; a null list leaves the step with no reads.
            foreach (AgentCardRead r in skill.Reads ?? new List<AgentCardRead>())
            {
                step.Reads.Add(new WorkflowRead { Path = r.Path, Section = r.Section, Note = r.Note });
            }

            // Un lavoro che non consegna documenti non ha niente da approvare.
            if (step.ApprovalBy != null && step.Outputs.Count == 0)
            {
                // An approval only makes sense on a step that delivers documents, so approval on a
                // step with no outputs is an error.
                issues.Add(Error(path + ".approval",
                    UiText.Say("il lavoro '" + skill.Id + "' non consegna documenti: non c'è niente da approvare.",
                          "job '" + skill.Id + "' delivers no documents: there is nothing to approve."),
                    UiText.Say("togli \"approval\", o dichiara le uscite del lavoro nella scheda",
                          "remove \"approval\", or declare the job's outputs in the card")));
            }
        }

        // This pass starts only after every agent step has its Outputs, so an input can refer to a
        // step that comes later in the list.
        for (int i = 0; i < wf.Steps.Count; i++)
        {
            WorkflowStep step = wf.Steps[i];
            // Reply triggers are checked on every step, person steps included.
            CheckReply(wf, cards, step, $"steps[{i}]", issues);
            foreach (var (name, input) in step.Inputs)
            {
                for (int k = 0; k < input.From.Count; k++)
                {
                    // Each source has the form "step.output" and is split at the first dot. For
                    // example, "draft.report" gives step "draft" and output "report", and "a.b.c"
                    // gives step "a" and output "b.c".
                    int dot = input.From[k].IndexOf('.');
                    WorkflowStep from = wf.Step(input.From[k][..dot]);
                    string output = input.From[k][(dot + 1)..];
                    // A source naming an unknown step raises no issue here.
                    if (from == null)
                    {
                        continue;
                    }
                    // A person step is checked against its Outputs as they stand.
                    if (!from.IsPerson && (from.Agent == null || !cards.Agents.ContainsKey(from.Agent)))
                    {
                        continue; // il passo di origine è già senza scheda: lo segnala il suo passo
                    }
                    if (from.Outputs.Any(o => o.Id == output))
                    {
                        continue;
                    }
                    // The index is added only when there are several sources, for example
                    // "steps[3].inputs.text.from[1]"; a single source ends in ".from".
                    string path = input.From.Count == 1
                        ? $"steps[{i}].inputs.{name}.from"
                        : $"steps[{i}].inputs.{name}.from[{k}]";
                    issues.Add(Error(path,
                        UiText.Say($"il passo '{from.Id}' non ha l'uscita '{output}'.", $"step '{from.Id}' has no output '{output}'."),
                        from.Outputs.Count == 0
                            ? UiText.Say("'" + from.Id + "' non consegna documenti", "'" + from.Id + "' delivers no documents")
                            : UiText.Say("uscite del passo: ", "outputs of the step: ") + string.Join(", ", from.Outputs.Select(o => o.Id))));
                }
            }
        }

        // In every loop, each agent step with a card must deliver documents, because the loop
        // waits for an approval of them.
        for (int i = 0; i < wf.Loops.Count; i++)
        {
            for (int k = 0; k < wf.Loops[i].Steps.Count; k++)
            {
                WorkflowStep step = wf.Step(wf.Loops[i].Steps[k]);
                if (step == null || step.IsPerson || step.Agent == null || !cards.Agents.ContainsKey(step.Agent))
                {
                    continue;
                }
                // The error is raised only when the step's skill is still found on its card. A
                // step whose skill id does not resolve is passed over here.
                if (step.Outputs.Count <= 0 && cards.Agents[step.Agent].Skill(step.Skill) != null)
                {
                    issues.Add(Error($"loops[{i}].steps[{k}]",
                        UiText.Say("il passo '" + step.Id + "' non consegna documenti: un ciclo aspetta un'approvazione che non arriverebbe.",
                              "step '" + step.Id + "' delivers no documents: a loop waits for an approval that would never come."),
                        UiText.Say("togli il passo dal ciclo, o dichiara le uscite del lavoro nella scheda",
                              "remove the step from the loop, or declare the job's outputs in the card")));
                }
            }
        }
        // The method check runs last, so it sees steps already bound to their cards.
        issues.AddRange(WorkflowMethodCheck.Check(wf));
        return issues;
    }

    /// <summary>
    /// I pulsanti di un agente derivano da una sua risposta A2A (la <c>reply</c> a cui il passo si
    /// aggancia). Il pulsante porta anche i <see cref="AgentCardReply.Values"/> e i segnaposto dei
    /// suoi testi, e ciascuno deve essere una variabile del workflow con una sola origine. Qui si
    /// controlla che il lavoro proponga la risposta e che i valori portati non si scontrino con
    /// variabili che hanno già un'altra origine.
    /// </summary>
    private static void CheckReply(WorkflowDescriptor wf, WorkflowCardSet cards, WorkflowStep step,
        string path, List<WorkflowIssue> issues)
    {
        // Only reply triggers that name both a reply and a source step are checked; any other
        // trigger returns without issues.
        WorkflowTrigger trigger = step.Trigger;
        if (trigger?.Kind != WorkflowTriggerKind.Reply || trigger.ReplyId == null || trigger.FromStep == null)
        {
            return;
        }
        // The reply is read from the source step's card. If that step is a person, has no agent or
        // card, or its recorded skill is not on the card, nothing is reported here.
        WorkflowStep source = wf.Step(trigger.FromStep);
        if (source == null || source.IsPerson || source.Agent == null ||
            !cards.Agents.TryGetValue(source.Agent, out WorkflowCard card))
        {
            return; // il passo di origine non ha una scheda da cui la risposta si legge
        }
        AgentCardSkill skill = card.Skill(source.Skill);
        if (skill == null)
        {
            return;
        }

        // A reply the card does not declare is an error that lists the declared replies. The
        // method returns, so the value checks below need a reply.
        AgentCardReply reply = card.Reply(trigger.ReplyId);
        if (reply == null)
        {
            issues.Add(Error(path + ".trigger.reply",
                UiText.Say($"la scheda di '{source.Agent}' non dichiara la risposta '{trigger.ReplyId}'.",
                    $"the card of '{source.Agent}' does not declare the reply '{trigger.ReplyId}'."),
                card.Replies.Count == 0
                    ? UiText.Say("aggiungila in a2a.replies della scheda", "add it to a2a.replies in the card")
                    : UiText.Say("risposte dichiarate: ", "declared replies: ") + string.Join(", ", card.Replies.Select(d => d.Id))));
            return;
        }
        // The skill must list the reply, compared case-insensitively. Unlike the previous error,
        // this one does not return, so the value checks still run.
        if (skill.Replies == null || !skill.Replies.Contains(reply.Id, StringComparer.OrdinalIgnoreCase))
        {
            issues.Add(Error(path + ".trigger.reply",
                UiText.Say($"il lavoro '{skill.Id}' di '{source.Agent}' non propone la risposta '{trigger.ReplyId}': il pulsante non comparirebbe.",
                    $"job '{skill.Id}' of '{source.Agent}' does not propose the reply '{trigger.ReplyId}': the button would never appear."),
                UiText.Say($"aggiungi '{reply.Id}' a replies del lavoro '{skill.Id}' nella scheda",
                    $"add '{reply.Id}' to the replies of job '{skill.Id}' in the card")));
        }

        // The names carried by the button are the reply's Values, plus the first capture group of
        // each WorkflowParser.Placeholder match in the label, description and message. Duplicates
        // are removed with ordinal comparison.
        List<string> valueVariables = (reply.Values ?? new List<string>()).Concat(
                new[] { reply.Label, reply.Description, reply.Message }.Where(m => !string.IsNullOrEmpty(m))
                    .SelectMany(m => WorkflowParser.Placeholder.Matches(m).Select(x => x.Groups[1].Value)))
            .Distinct(StringComparer.Ordinal).ToList();

        // Una variabile del pulsante che ha già un'altra origine si contesta.
        foreach (string name in valueVariables.Where(n => wf.Origins.TryGetValue(n, out WorkflowVariableOrigin o) &&
                (o.Kind != WorkflowVariableOriginKind.Button || o.Step != source.Id ||
                 !string.Equals(o.Button, reply.Id, StringComparison.OrdinalIgnoreCase))))
        {
            // A carried name that already has an origin is accepted only if that origin is a
            // Button origin of this source step and this reply, with the reply id compared
            // case-insensitively. A name with no origin entry passes this check.
            issues.Add(Error(path + ".trigger.reply",
                UiText.Say($"il pulsante '{trigger.ReplyId}' porta {{{name}}}, che viene da «{wf.Origins[name]}»: una variabile ha una sola origine.",
                    $"the button '{trigger.ReplyId}' carries {{{name}}}, which comes from «{wf.Origins[name]}»: a variable has one origin."),
                UiText.Say($"se è il pulsante a darla: \"from\": \"{source.Id}.{reply.Id}\"; altrimenti dai al valore del pulsante un altro nome",
                    $"if the button gives it: \"from\": \"{source.Id}.{reply.Id}\"; otherwise give the button's value another name")));
        }

        // This check is independent of the origin check, so one name can be reported by both.
        foreach (string name in valueVariables.Where(n => !wf.Variables.ContainsKey(n)))
        {
            issues.Add(Error(path + ".trigger.reply",
                UiText.Say($"il pulsante '{trigger.ReplyId}' porta il valore '{{{name}}}', che non è una variabile del workflow: ai passi successivi non arriverebbe.",
                    $"the button '{trigger.ReplyId}' carries the value '{{{name}}}', which is not a workflow variable: it would not reach the next steps."),
                UiText.Say($"dichiaralo in \"variables\": {{ \"{name}\": {{ \"description\": \"che cos'è\", \"from\": \"{source.Id}.{reply.Id}\" }} }}",
                    $"declare it in \"variables\": {{ \"{name}\": {{ \"description\": \"what it is\", \"from\": \"{source.Id}.{reply.Id}\" }} }}")));
        }
    }

    /// <summary>
    /// I valori che il lavoro calcola stanno nella sua scheda; il passo li rimette al giro
    /// (<see cref="WorkflowStep.Computes"/>, id della scheda → id nel giro).
    /// </summary>
    private static void BindValues(WorkflowDescriptor wf, WorkflowStep step, AgentCardSkill skill,
        string path, List<WorkflowIssue> issues)
    {
        // Computes is rebuilt on each bind, mapping the card's value id to the id in the round.
        // For example, Values {"score": "grade"} with a card that declares score gives
        // Computes["score"] = "grade".
        step.Computes.Clear();
        IList<AgentCardValue> declared = skill.Values ?? new List<AgentCardValue>();
        foreach (var entry in step.Values)
        {
            // Only values the skill declares are mapped; a null Values list on the skill counts as
            // none.
            if (declared.Any(d => d.Id == entry.Key))
            {
                step.Computes[entry.Key] = entry.Value;
                continue;
            }
            // An undeclared value is reported and left out of Computes.
            issues.Add(Error(path + ".values." + entry.Key,
                UiText.Say($"il lavoro '{skill.Id}' di '{step.Agent}' non calcola il valore '{entry.Key}'.",
                       $"job '{skill.Id}' of '{step.Agent}' does not compute the value '{entry.Key}'."),
                declared.Count == 0
                    ? UiText.Say("dichiaralo nella scheda: a2a.values: - { id: " + entry.Key + ", description: … }",
                          "declare it in the card: a2a.values: - { id: " + entry.Key + ", description: … }")
                    : UiText.Say("valori del lavoro: ", "values of the job: ") + string.Join(", ", declared.Select(d => d.Id))));
        }
        // Un valore dichiarato dalla scheda senza binding nel passo va alla variabile di stesso nome,
        // se questa viene dal passo stesso.
        foreach (AgentCardValue d in declared.Where(d => !step.Values.ContainsKey(d.Id)))
        {
            // An unbound declared value maps to itself only when the variable of that name comes
            // from this same step. Otherwise it stays unmapped, and no issue is raised.
            if (wf.Origins.TryGetValue(d.Id, out WorkflowVariableOrigin origin) &&
                origin.Kind == WorkflowVariableOriginKind.Step && origin.Step == step.Id)
            {
                step.Computes[d.Id] = d.Id;
                issues.Add(Info(path + ".values",
                    UiText.Say($"il valore '{d.Id}' che calcola '{step.Agent}' va alla variabile {{{d.Id}}}: stesso nome.",
                          $"the value '{d.Id}' computed by '{step.Agent}' goes to the variable {{{d.Id}}}: same name.")));
            }
        }
    }

    /// <summary>Le variabili più vicine per nome: per dire cosa si sarebbe dovuto scrivere.</summary>
    internal static IEnumerable<string> Closest(string name, IEnumerable<string> names)
    {
        // Per distanza di Levenshtein, poi per nome.
        return names.OrderBy(n => Distance(name, n)).ThenBy(n => n, StringComparer.Ordinal);
    }

    /// <summary>
    /// Levenshtein edit distance by dynamic programming: d[i, j] is the number of single-character
    /// edits that turn the first i characters of a into the first j of b. For example, "titel" to
    /// "title" is 2, because the last two characters each need a substitution.
    /// </summary>
    private static int Distance(string a, string b)
    {
        int[,] d = new int[a.Length + 1, b.Length + 1];
        // Turning a prefix of length i into the empty string takes i deletions.
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        // Building a prefix of length j from the empty string takes j insertions.
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                // The cheapest of a deletion, an insertion, or a substitution (free when the
                // characters match).
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
        }
        // The bottom-right cell covers both whole strings.
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// Issue paths follow the workflow's structure, such as "steps[1].values.score". The fix is
    /// optional, and a null fix means no suggestion.
    /// </summary>
    private static WorkflowIssue Error(string path, string message, string fix = null) =>
        new() { Severity = WorkflowSeverity.Error, Path = path, Message = message, Fix = fix };
    /// <summary>
    /// Info issues only report an implicit binding, so they have no fix.
    /// </summary>
    private static WorkflowIssue Info(string path, string message) =>
        new() { Severity = WorkflowSeverity.Info, Path = path, Message = message };
}
