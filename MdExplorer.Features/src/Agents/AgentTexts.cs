using System.Text;
using MdExplorer.Features.Agents.Workflow;
using MdExplorer.Features.Agents.Workflow.Scheduler;
using MdExplorer.Features.Execution;
using MdExplorer.Features.Services;
using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.Agents;

/// <summary>
/// The texts a citizen is given to read — an assignment ("you're up to …"), a
/// person's turn inside a workflow, the agent re-asked about a step it based on
/// something that has since changed ("redo, or keep my answer?"), and the person's
/// own words answering a reply.
/// </summary>
public static class AgentTexts
{
    public const string AssignmentIt = "[INCARICO]";
    public const string AssignmentEn = "[ASSIGNMENT]";
    public const string FreeReplyIt = "[RISPOSTA LIBERA]";
    public const string FreeReplyEn = "[FREE REPLY]";
    public const string PersonStepSender = "workflow";
    public const string PersonStepSource = "person-step";
    public const string RecheckSource = "workflow-recheck";

    /// <summary>The two answers the re-ask offers; the agent reads them through these ids, whatever the language.</summary>
    public const string RecheckRedo = "rifai";
    public const string RecheckKeep = "tieni";

    /// <summary>Whether a session's source marks its current assignment as a workflow question.</summary>
    public static bool IsWorkflowQuestion(string triggerSource)
        => triggerSource is PersonStepSource or RecheckSource;

    /// <summary>
    /// Only the exact value "it" selects Italian. Any other value, including null, "IT" or "it-IT",
    /// gets the English text.
    /// </summary>
    public static bool IsItalian(string lang) => lang == "it";

    /// <summary>Picks a text by the language.</summary>
    public static string Pick(string lang, string it, string en) => IsItalian(lang) ? it : en;

    /// <summary>
    /// Builds the assignment: the card's prompt with the inputs filled in, then the
    /// files received, what to deliver, the values to compute and the workflow notes.
    /// </summary>
    private static string PromptAssignment(string lang, SchedulerAction action, string roundId)
    {
        bool it = IsItalian(lang);
        string Say(string i, string q) => it ? i : q;

        var values = new Dictionary<string, string>();
        foreach (var input in action.Inputs)
        {
            // Text wins over files when both are present. Its lines are trimmed, blank ones
            // dropped and the rest joined, so "a\n  b \n\n" becomes "a, b". A pending required
            // input gets the start-time placeholder first. The optional placeholder appears only
            // while the input is unanswered. Everything else reads "(not given)".
            values[input.Id] = input.Text != null
                ? string.Join(", ", input.Text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
                : input.Files.Count > 0
                    ? string.Join(", ", input.Files.Select(f => f.Path))
                    : input.Pending && input.Ask == "required" ? Say($"‹{input.Id}: da indicare all'avvio›", $"‹{input.Id}: to give when starting›")
                    : input.Pending && !input.Answered ? Say($"‹{input.Id}: facoltativo, si indica all'avvio›", $"‹{input.Id}: optional, given when starting›")
                    : Say("(non indicato)", "(not given)");
        }

        // Prompt is non-null here only because Assignment checks it before calling. The
        // substituted prompt is trimmed after the inputs are filled in.
        var text = new StringBuilder((it ? AssignmentIt : AssignmentEn) + "\n\n" + AgentPromptComposer.Substitute(action.Prompt!, values).Trim());
        // Only inputs carrying files get a listing. Text inputs reach the agent only through
        // substitution into the prompt.
        var handed = action.Inputs.Where(i => i.Files.Count > 0).ToList();
        if (handed.Count > 0)
        {
            text.Append(Say("\n\nI file che ricevi:", "\n\nThe files you receive:"));
            foreach (var input in handed)
            {
                foreach (var file in input.Files)
                {
                    text.Append("\n- " + file.Path + " — " + Say($"uscita «{file.Output}» di «{file.StepLabel}», approvata", $"output «{file.Output}» of «{file.StepLabel}», approved") + (file.Commit == null ? "" : Say(" nel commit " + file.Commit, " in commit " + file.Commit)));
                }
            }
        }

        if (action.Outputs.Count > 0)
        {
            text.Append(Say("\n\nConsegni:", "\n\nYou deliver:"));
            foreach (var output in action.Outputs)
            {
                // Any other action, including a missing one, falls back to "you write".
                string mode = output.Action switch
                {
                    "updates" => Say("aggiorni", "you update"),
                    "downloads" => Say("scarichi", "you download"),
                    _ => Say("scrivi", "you write"),
                };
                text.Append($"\n- {output.Id}: {output.Path} ({mode})" + (output.Path.Contains('*') ? Say("; il «*» del nome lo completi tu", "; you fill in the «*» of the name") : "") + (string.IsNullOrWhiteSpace(output.Note) ? "" : " — " + output.Note.Trim()));
            }
        }

        // The steps after this one read the values the agent delivers, so the assignment names them.
        text.Append(ValuesToDeliver(lang, action.Values));

        if (!string.IsNullOrWhiteSpace(action.Brief))
        {
            text.Append(Say("\n\nIndicazioni del workflow: ", "\n\nWorkflow notes: ") + action.Brief.Trim());
        }

        text.Append(Say($"\n\nGiro {roundId}, passo «{action.Step.Label}»", $"\n\nRound {roundId}, step «{action.Step.Label}»"));
        // Round and attempt are added only above 1. A first attempt in the first round reads just
        // "Round r, step «X»".
        if (action.Round > 1)
        {
            text.Append(Say($", giro {action.Round}", $", round {action.Round}"));
        }

        if (action.Attempt > 1)
        {
            text.Append(Say($", tentativo {action.Attempt}", $", attempt {action.Attempt}"));
        }

        // The final period closes whichever tail was built, e.g. "Round r, step «Draft», attempt
        // 2."
        return text.Append('.').ToString();
    }

    /// <summary>
    /// The instruction every step that declares values hands its agent: which values
    /// to compute and deliver through SetRoundValue before finishing.
    /// </summary>
    public static string ValuesToDeliver(string lang, IReadOnlyList<AgentCardValue> values)
    {
        // Null or empty gives "", so callers can append the result without checking.
        if (values == null || values.Count == 0)
        {
            return "";
        }

        var text = new StringBuilder(IsItalian(lang)
            ? "\n\nValori da calcolare: consegnali a MdExplorer con lo strumento SetRoundValue (un valore per chiamata) prima di finire. Il passo non finisce senza, e i passi dopo li ricevono:"
            : "\n\nValues to compute: deliver them to MdExplorer with the SetRoundValue tool (one value per call) before you finish. The step does not finish without them, and the steps after receive them:");
        foreach (var value in values)
        {
            text.Append("\n- " + value.Id + (string.IsNullOrWhiteSpace(value.Description) ? "" : ": " + value.Description.Trim()));
        }

        return text.ToString();
    }

    public static string Assignment(string lang, SchedulerAction action, string roundId)
    {
        // A step without the card's prompt cannot become an assignment, so this stops with an
        // error instead of building one.
        if (action.Prompt == null)
        {
            // The exception text does not follow lang. UiText.Say picks between the two versions.
            string problem = $"Il passo «{action.Step?.Label}» non ha il prompt della scheda: il giro {roundId} è di prima della forma «un agente, un lavoro». Annullalo e avvia di nuovo il workflow.";
            throw new InvalidOperationException(UiText.Say(problem, $"Step «{action.Step?.Label}» has no prompt from the card: round {roundId} predates the «one agent, one job» form. Cancel it and start the workflow again."));
        }

        return PromptAssignment(lang, action, roundId);
    }

    /// <summary>
    /// A person's own step: the task, what they receive, what they must write, and
    /// how to close the step.
    /// </summary>
    public static string PersonTurn(string lang, SchedulerAction action, string roundId)
    {
        bool it = IsItalian(lang);
        string Say(string i, string e) => it ? i : e;
        var step = action.Step;
        var text = new StringBuilder(Say($"Tocca a te: «{step.Label}» (ruolo {step.Person}).", $"Your turn: «{step.Label}» (role {step.Person})."));

        if (!string.IsNullOrWhiteSpace(action.Task))
        {
            text.Append("\n\n" + action.Task.Trim());
        }

        if (action.Inputs.Count > 0)
        {
            text.Append(Say("\n\nChe cosa ricevi:", "\n\nWhat you receive:"));
            foreach (var input in action.Inputs)
            {
                // Unlike the agent's assignment, a person sees the text as given, with its line
                // breaks intact. An input with neither text nor files shows only its id and a
                // colon.
                if (input.Text != null)
                {
                    text.Append($"\n- {input.Id}: {input.Text}");
                    continue;
                }

                text.Append($"\n- {input.Id}:");
                foreach (var file in input.Files)
                {
                    text.Append("\n  - " + file.Path + " — " + Say($"uscita «{file.Output}» di «{file.StepLabel}», approvata", $"output «{file.Output}» of «{file.StepLabel}», approved") + (file.Commit == null ? "" : Say(" nel commit " + file.Commit, " in commit " + file.Commit)));
                }
            }
        }

        if (action.Outputs.Count > 0)
        {
            // A person's outputs carry no write/update/download mode, only the path and the note.
            text.Append(Say("\n\nPrima di chiudere scrivi, fai il commit e pubblica:", "\n\nBefore closing, write, commit and publish:"));
            foreach (var output in action.Outputs)
            {
                text.Append("\n- " + output.Id + ": " + output.Path + (string.IsNullOrWhiteSpace(output.Note) ? "" : " — " + output.Note.Trim()));
            }
        }

        text.Append(Say("\n\nChiudi il passo con uno dei pulsanti qui sotto.", "\n\nClose the step with one of the buttons below."));
        text.Append(Say($"\n\nGiro {roundId}, passo «{step.Label}».", $"\n\nRound {roundId}, step «{step.Label}»."));
        return text.ToString();
    }

    /// <summary>
    /// The question about a step whose basis was redone: which steps were redone and
    /// with what note, and the two choices — redo the work or keep it.
    /// </summary>
    public static string RecheckQuestion(string lang, SchedulerAction action, string roundId)
    {
        bool it = IsItalian(lang);
        string Say(string f, string e) => it ? f : e;
        var step = action.Step;
        // With two steps this gives A», «B, and the quotes added below complete it to «A», «B».
        string who = string.Join("», «", action.ChangedBy.Select(s => s.Label));

        // Both language strings are built before Say chooses between them, so Return must be set
        // whatever lang is. ChangedBy empty would yield «».
        var text = new StringBuilder(Say(
            "«" + who + "» è stato rifatto: si era tornati indietro con questa nota: " + action.Return!.Note,
            "«" + who + "» has been redone: the round went back with this note: " + action.Return.Note));
        text.Append(Say(
            "\n\nIl tuo passo «" + step.Label + "» si basava sulla versione di prima. Decidi tu:",
            "\n\nYour step «" + step.Label + "» was based on the previous version. You decide:"));
        text.Append(Say("\n- Rifai: l'agente rifà il lavoro sul nuovo risultato e riceve la nota.", "\n- Redo: the agent redoes the work on the new result and receives the note."));
        text.Append(Say("\n- Tieni il mio lavoro: quello già approvato resta valido e il giro va avanti.", "\n- Keep my work: what was already approved stays valid and the round goes on."));
        text.Append(Say($"\n\nGiro {roundId}, passo «{step.Label}».", $"\n\nRound {roundId}, step «{step.Label}»."));
        return text.ToString();
    }

    /// <summary>
    /// The person's own words, addressed to the agent, together with the message they
    /// replied to and the replies that had been offered as buttons.
    /// </summary>
    public static string FreeReply(string lang, string? personText, string quotedPrevious, IReadOnlyList<ResolvedReply>? offered)
    {
        bool it = IsItalian(lang);
        // The menu in its own form — «Label (message)» — because a card's label never names what it sends.
        string supplied = offered == null || offered.Count == 0
            ? (it ? "nessuna" : "none")
            : string.Join("; ", offered.Select(r => it ? $"«{r.Label}» (messaggio: {r.Message})" : $"«{r.Label}» (message: {r.Message})"));

        // A null personText becomes empty, but the tag still leads the text. quotedPrevious is
        // inserted as given.
        return it
            ? $"{FreeReplyIt} {(personText ?? "").Trim()}\n\nLa persona ti ha scritto con parole sue, rispondendo a questo tuo messaggio:\n{quotedPrevious}\n\nRisposte che le avevi proposto come pulsanti: {supplied}."
            : $"{FreeReplyEn} {(personText ?? "").Trim()}\n\nThe person wrote to you in their own words, replying to this message of yours:\n{quotedPrevious}\n\nReplies you had offered as buttons: {supplied}.";
    }
}
