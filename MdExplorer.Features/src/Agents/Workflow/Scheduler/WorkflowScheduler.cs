using System.Text.RegularExpressions;
using MdExplorer.Features.Execution;
using MdExplorer.Features.Yaml;
using MdExplorer.Features.Yaml.Models;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

// Where the round stands, and what each step may do next, worked out from the round's events.
// A step's outputs reach the steps after it only once someone approves them.
public static class WorkflowScheduler
{
    /// <summary>
    /// A placeholder is one brace pair with no brace or whitespace inside. Text such as "{a b}" is
    /// left untouched.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{([^{}\s]+)\}", RegexOptions.Compiled);

    // What a step looks like now, returns included.
    public static StepView View(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
        => Views(wf, round)[step.Id];

    // One step as its own events make it; replies, assignments, rechecks and keeps do not change
    // its status. A step with no events has not started.
    private static StepView BaseView(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        // These event types are left out, so they never set the status, the round, the attempt or
        // Last.
        var events = round.EventsOf(step.Id).Where(e => e.Type
            is not ("replied" or "assigned" or "rechecked" or "kept")).ToList();
        var loop = wf.LoopOf(step.Id, WorkflowLoopKind.Times);
        var view = new StepView { Step = step, RoundsNeeded = loop?.Times ?? 1, Last = events.LastOrDefault() };
        if (events.Count == 0) return view;
        view.Round = events.Max(e => e.Round);
        var in_round = events.Where(e => e.Round == view.Round).ToList();
        view.Attempt = in_round.Max(e => e.Attempt);
        view.RejectionsInRound = in_round.Count(e => e.Type == "rejected");

        // The status comes from the last event of the highest attempt in the highest round, in the
        // order EventsOf returns them.
        var last = in_round.Last(e => e.Attempt == view.Attempt);
        // A step that produces nothing, or a person's step, has no approval. Its closing event is
        // "done", and its "delivered" still counts as Working.
        var rejectable = step.Produces.Count > 0 && !step.IsPerson;

        // A round's last delivery is not its approval: it is approved when enough rounds
        // have THEIR approval. Only a rejectable step has an approval at all.
        var closing = rejectable ? "approved" : "done";
        // Rounds are counted once each, however many closing events they have. With Times 3 and
        // approvals in rounds 1 and 2, the count is 2, so the status is RoundApproved and not
        // Finished.
        var approved_rounds = events.Where(e => e.Type == closing)
            .Select(e => e.Round).Distinct().Count();

        // The files a step has approved are those of its last approved delivery; a person's
        // step's are those of its last completion.
        var last_approved_delivery = step.IsPerson
            ? events.LastOrDefault(e => e.Type == "done")
            : events.LastOrDefault(e => e.Type == "delivered"
                                     && events.Any(a => a.Type == "approved" && a.Round == e.Round && a.Attempt == e.Attempt));
        view.ApprovedFiles = (IReadOnlyList<string>?)last_approved_delivery?.Files?.ToList() ?? Array.Empty<string>();
        // The commit of the approval event is preferred, and the delivery's own commit is the
        // fallback.
        view.ApprovedCommit = last_approved_delivery == null ? null
            : (events.LastOrDefault(a => a.Type == "approved"
                                      && a.Round == last_approved_delivery.Round
                                      && a.Attempt == last_approved_delivery.Attempt)?.Commit ?? last_approved_delivery.Commit);

        view.Status = last.Type switch
        {
            "held" => StepStatus.Held,
            "asked" => StepStatus.Asked,
            "started" => StepStatus.Working,
            "delivered" => rejectable ? StepStatus.Delivered : StepStatus.Working,
            "rejected" => StepStatus.Rejected,
            "declined" => StepStatus.Declined,
            "failed" => StepStatus.Failed,
            // A round's approval is that round speaking FOR the loop: approved once enough
            // of them have taken, and waiting on another one if there are any left.
            "approved" or "done" =>
                approved_rounds >= view.RoundsNeeded ? StepStatus.Finished : StepStatus.RoundApproved,
            _ => StepStatus.Working,
        };
        return view;
    }

    // Every step's view. After a return, a step the return affected that has not moved since
    // owes a recheck when its inputs changed, or waits for one while an input is still undecided.
    public static IReadOnlyDictionary<string, StepView> Views(WorkflowDescriptor wf, RoundState round)
    {
        // Steps without an Id get no view. Duplicate Ids make ToDictionary throw.
        var views = wf.Steps.Where(s => s.Id != null).ToDictionary(s => s.Id!, s => BaseView(wf, round, s));

        // Without a return, the views are just what each step's own events give.
        if (round.Returns.Count == 0) return views;

        // Each step is decided once; the steps that feed it are decided before it.
        var decided = new Dictionary<string, (Effect, List<WorkflowStep>)>(StringComparer.Ordinal);

        foreach (var step in wf.Steps.Where(s => s.Id != null))
        {
            // Only the step's last return counts, and only if that return lists the step as
            // affected.
            var back = round.LastReturnFor(step.Id!);
            if (back == null || !back.Affected.ContainsKey(step.Id!)) continue;

            // A step that has moved on since the return, or kept its work, owes nothing.
            var done = back.Affected[step.Id!];
            // `done` is the attempt the step had when the return was made. Any later attempt means
            // the step has already moved on.
            if (round.EventsOf(step.Id!).Any(e => e.Attempt > done || (e.Type == "kept" && e.Note == back.Id))) continue;

            // The memo is shared across steps, but each top-level step gets its own path set.
            var (effect, _) = Recheck(wf, round, views, back, step, decided, new HashSet<string>(StringComparer.Ordinal));
            // An unchanged step keeps the status its own events give it.
            if (effect == Effect.Changed) views[step.Id!].Status = StepStatus.Recheck;
            if (effect == Effect.Pending) views[step.Id!].Status = StepStatus.RecheckWaiting;
        }

        return views;
    }

    // The steps a step depends on: its trigger's sources and the steps its inputs are taken from.
    public static IReadOnlyList<string> DependenciesOf(WorkflowStep step)
        => (step.Trigger?.Sources ?? new List<string>()).Where(x => x != null).Concat(step.Inputs.Values.SelectMany(i => i.From).Select(f => f[..f.IndexOf('.')]))
                                  .Distinct(StringComparer.Ordinal).ToList()!;

    // Every step that depends on the given one, directly or through other steps.
    public static IReadOnlyCollection<string> DownstreamOf(WorkflowDescriptor wf, string stepId)
    {
        // The starting step is never added, even when a cycle leads back to it. The reached set
        // stops a step from being queued twice.
        var reached = new HashSet<string>(StringComparer.Ordinal);
        var queue = new Queue<string>(new[] { stepId });
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var other in wf.Steps.Where(s => s.Id != null && s.Id != stepId && DependenciesOf(s).Contains(current)))
                if (reached.Add(other.Id!))
                    queue.Enqueue(other.Id!);
        }
        return reached;
    }

    // What `step` must do about a return: Changed, when its OWN inputs differ from the ones it
    // works from; Pending, when it is downstream of something whose decision is still ahead, even
    // though nothing changes yet; Unchanged otherwise, with nothing to redo.
    private static (Effect, List<WorkflowStep>) Recheck(WorkflowDescriptor wf, RoundState round,
        IReadOnlyDictionary<string, StepView> views, RoundReturn back, WorkflowStep step,
        Dictionary<string, (Effect, List<WorkflowStep>)> memo, HashSet<string> visiting)
    {
        // Memo entries are keyed by return and step, because different steps can be judged against
        // different returns.
        var key = back.Id + "|" + step.Id;
        if (memo.TryGetValue(key, out var decided)) return decided;

        var events = round.EventsOf(step.Id!).ToList();
        var done = back.Affected[step.Id!];
        (Effect, List<WorkflowStep>)? settled = null;

        // A keep for this return settles the step as unchanged, even if later attempts exist.
        if (events.Any(e => e.Type == "kept" && e.Note == back.Id))
            settled = (Effect.Unchanged, new List<WorkflowStep>());
        else if (events.Any(e => e.Attempt > done))
            settled = (Passed(views[step.Id!]) ? Effect.Changed : Effect.Pending, new List<WorkflowStep>());
        else if (!visiting.Add(step.Id!))
            settled = (Effect.Unchanged, new List<WorkflowStep>());
        else
        {
            var changed = new List<WorkflowStep>();
            var waiting = false;
            foreach (var id in DependenciesOf(step))
            {
                var prior = wf.Step(id);
                if (prior == null) continue;

                Effect effect;
                if (back.Reopened.ContainsKey(id))
                    effect = Passed(views[id]) ? Effect.Changed : Effect.Pending;
                else if (!back.Affected.ContainsKey(id))
                    effect = Effect.Unchanged;
                else
                {
                    // A prior that was itself affected decides this step in four ways, checked in
                    // order. If its own decision is still pending, this step waits. If it was
                    // redone since the return, this step owes a recheck once the redo has passed,
                    // and waits until then. If it was not redone but owes a recheck itself, its
                    // output may still change, so this step waits. Otherwise nothing changed.
                    var below = Recheck(wf, round, views, back, prior, memo, visiting).Item1;
                    effect = below == Effect.Pending ? Effect.Pending
                        : round.EventsOf(id).Any(x => x.Attempt > back.Affected[id]) ? (Passed(views[id]) ? Effect.Changed : Effect.Pending)
                        : below == Effect.Changed ? Effect.Pending
                        : Effect.Unchanged;
                }
                if (effect == Effect.Pending) waiting = true;
                if (effect == Effect.Changed) changed.Add(prior);
            }
            // Pending outranks Changed: a single undecided input makes the step wait even when
            // others already changed. The changed list is still returned, so ChangedFor can name
            // them.
            settled = waiting ? (Effect.Pending, changed) : changed.Count > 0 ? (Effect.Changed, changed) : (Effect.Unchanged, changed);
        }

        memo[key] = settled!.Value;
        return settled.Value;
    }

    // The inputs whose change makes the step owe a recheck.
    public static IReadOnlyList<WorkflowStep> ChangedFor(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        var back = round.LastReturnFor(step.Id!);
        if (back == null || !back.Affected.ContainsKey(step.Id!)) return Array.Empty<WorkflowStep>();
        var views = Views(wf, round);
        // This uses a fresh memo and path set. Item2 holds only the direct priors found changed.
        return Recheck(wf, round, views, back, step, new Dictionary<string, (Effect, List<WorkflowStep>)>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal)).Item2;
    }

    // What a step is told when the round goes back to it.
    public static string? ReturnNote(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        var back = round.LastReturnFor(step.Id!);
        if (back == null) return null;
        // The step the round went back to gets the note verbatim. Every other affected step gets a
        // message naming that step.
        if (back.To == step.Id) return back.Note;       // told why it was sent back

        var to = wf.Step(back.To)?.Label ?? back.To;
        return UiText.Say(
            $"Si è tornati a «{to}» con questa nota: {back.Note}. «{to}» è stato rifatto: rifai il tuo lavoro sul suo nuovo risultato.",
            $"The round went back to «{to}» with this note: {back.Note}. «{to}» has been redone: redo your work on its new result.");
    }

    // The round's next possible moves, for the steps isMine accepts.
    public static IReadOnlyList<SchedulerAction> Decide(WorkflowDescriptor wf, RoundState round, Func<string?, bool>? isMine)
    {
        // With no filter, no step counts as mine, so nothing is returned.
        isMine ??= _ => false;
        return Decide(wf, round, step => isMine(step.Agent));
    }
    public static IReadOnlyList<SchedulerAction> Decide(WorkflowDescriptor wf, RoundState round, Func<WorkflowStep, bool> isMine)
    {
        if (wf == null) throw new ArgumentNullException(nameof(wf));
        if (round == null) throw new ArgumentNullException(nameof(round));
        isMine ??= (_) => false;

        // A round that is cancelled outranks its steps: there is nothing left to start.
        if (round.Cancelled != null) return Array.Empty<SchedulerAction>();

        var views = Views(wf, round);
        var variables = round.Variables;
        var requests = new List<SchedulerAction>();

        // Steps without a trigger are never offered by Decide.
        foreach (var step in wf.Steps.Where(s => s.Id != null && s.Trigger != null && isMine(s)))
        {
            var view = views[step.Id!];

            if (step.IsPerson)
            {
                // A person's step is offered once, when not started and its trigger holds.
                if (view.Status == StepStatus.NotStarted && TriggerSatisfied(wf, round, views, step))
                    requests.Add(BeginPerson(wf, step, views, variables, round.FloorOf(step.Id!)));
                continue;
            }

            // A step triggered by the launch runs only in a round started from the workflow,
            // unless the round was sent back to it.
            if (step.Trigger!.Kind == WorkflowTriggerKind.Launch
                && !round.StartedFromWorkflow
                && round.LastReturnFor(step.Id!)?.To != step.Id) continue;

            // Statuses without a case here give no action. Failed steps go through Retry, and Held
            // steps through Resume.
            switch (view.Status)
            {
                // A step not started begins once its trigger holds.
                case StepStatus.NotStarted:
                    if (!TriggerSatisfied(wf, round, views, step)) continue;
                    // Attempt numbering starts at round.FloorOf, not at 1, and the return's note
                    // goes along when there is one.
                    requests.Add(Begin(wf, step, views, variables, 1, round.FloorOf(step.Id!), ReturnNote(wf, round, step)));
                    break;

                // A round approved while the loop wants more: the next round begins.
                case StepStatus.RoundApproved:
                    // The next round's attempts also start at the floor.
                    requests.Add(Begin(wf, step, views, variables, view.Round + 1, round.FloorOf(step.Id!)));
                    break;

                // A step owing a recheck is asked about it once per return, with the inputs that changed.
                case StepStatus.Recheck:
                {
                    var back = round.LastReturnFor(step.Id!);
                    // A "rechecked" event whose note is this return's id means the recheck was
                    // already offered.
                    if (round.EventsOf(step.Id!).Any(e => e.Type == "rechecked" && e.Note == back!.Id)) break;
                    requests.Add(new SchedulerAction
                    {
                        Kind = SchedulerActionKind.Recheck,
                        Step = step,
                        Round = view.Round,
                        Attempt = back!.Affected[step.Id!],
                        Return = back,
                        ChangedBy = ChangedFor(wf, round, step),
                    });
                    break;
                }

                // A rejected step is redone only under a loop that restarts by itself, and no more
                // often in one round than the loop allows.
                case StepStatus.Rejected:
                    var loop = wf.LoopOf(step.Id!, WorkflowLoopKind.UntilApproved);
                    // Only a loop that restarts automatically redoes the step here. Any other
                    // rejection is left for an operator.
                    if (loop?.Restart != WorkflowStart.Auto) continue;
                    // The rejection count is compared with Max using greater-than. With Max 2, the
                    // first and second rejections are redone as attempts 2 and 3, and the third
                    // rejection blocks the step.
                    if (loop?.Max != null && view.RejectionsInRound > loop.Max.Value)
                    {
                        requests.Add(new SchedulerAction
                        {
                            Kind = SchedulerActionKind.Blocked,
                            Step = step,
                            Round = view.Round,
                            Attempt = view.Attempt,
                            Reason = UiText.Say(
                                $"«{step.Label}» è già stato rifatto {loop.Max} {(loop.Max == 1 ? "volta" : "volte")} in questo giro: è il massimo del ciclo «{loop.Id}». Resta fermo.",
                                $"«{step.Label}» has already been redone {loop.Max} {(loop.Max == 1 ? "time" : "times")} in this round: that is the most the loop «{loop.Id}» allows. It stays stopped."),
                        });
                        continue;
                    }
                    // Last skips reply, assignment, recheck and keep events, so the note here is
                    // the rejection's own. Entries recorded for the step are carried into the
                    // redo.
                    var action = Begin(wf, step, views, variables, view.Round, view.Attempt + 1, view.Last?.Note, round.EntriesOf(step.Id!));
                    // Begin only returns Hold or Blocked. An automatic redo is promoted to Start
                    // so it runs at once, while Blocked is passed on as it is.
                    if (action.Kind == SchedulerActionKind.Hold) action.Kind = SchedulerActionKind.Start;
                    requests.Add(action);
                    break;
            }
        }

        return requests;
    }

    // Whether the whole round is settled: every step has either passed, or can no longer finish.
    public static bool IsStopped(WorkflowDescriptor wf, RoundState round, IReadOnlyDictionary<string, StepView> views)
        => wf.Steps.All(step => Passed(views[step.Id]) || !CanStillFinish(wf, round, views, step));

    /// <summary>
    /// Only a finished step, or a declined optional one, has passed. A view with no step cannot
    /// pass by declining.
    /// </summary>
    public static bool Passed(StepView view)
        => view.Status == StepStatus.Finished
        || (view.Status == StepStatus.Declined && (view.Step?.Optional ?? false));

    // Could this step still come in? A step under way can; a declined one only if optional; one not
    // started as long as its trigger can still be met.
    public static bool CanStillFinish(WorkflowDescriptor wf, RoundState round,
        IReadOnlyDictionary<string, StepView> views, WorkflowStep step)
        => CanStillFinish(wf, round, views, step, new HashSet<string>(StringComparer.Ordinal));

    private static bool CanStillFinish(WorkflowDescriptor wf, RoundState round,
        IReadOnlyDictionary<string, StepView> views, WorkflowStep step, HashSet<string> visiting)
    {
        // Rejected and Failed reach the final false, and so does Declined unless the step is
        // optional.
        switch (views[step.Id!].Status)
        {
            case StepStatus.Declined:
                return step.Optional;
            case StepStatus.Held:   // an operator can still resume it
            case StepStatus.Working:
            case StepStatus.Delivered:
            case StepStatus.Asked:
            case StepStatus.RoundApproved:
            case StepStatus.Finished:
            case StepStatus.Recheck:             // a return reaches this step again
            case StepStatus.RecheckWaiting:
                return true;

            case StepStatus.NotStarted:
                if (LacksLaunchValues(wf, round, step)) return false;   // a variable no launch form has given cannot start
                // A step met again on the current path counts as unable to finish, which stops
                // trigger cycles. The finally block takes the step off the path, so sibling
                // branches may visit it again.
                if (!visiting.Add(step.Id!)) return false;
                try
                {
                    var trigger = step.Trigger;
                    switch (trigger?.Kind)
                    {
                        // A reply other than the awaited one has been given already: this one
                        // will not come. Otherwise it waits on the step that asks.
                        case WorkflowTriggerKind.Reply:
                        {
                            if (TriggerSatisfied(wf, round, views, step)) return true;
                            // The asking step already replied, but not with this step's reply,
                            // since the trigger did not hold. This step's reply will not come.
                            if (round.EventsOf(trigger.FromStep!).Any(e => e.Type == "replied")) return false;
                            var teacher = wf.Steps.FirstOrDefault(s => s.Id == trigger.FromStep);
                            return teacher != null && CanStillFinish(wf, round, views, teacher, visiting);
                        }
                        case WorkflowTriggerKind.After:
                        {
                            // After ids naming no step become null and count as unable to finish.
                            var parents = trigger.After.Select(id => wf.Steps.FirstOrDefault(s => s.Id == id)).ToList();
                            return trigger.Wait == WorkflowWait.Any
                                ? parents.Any(p => p != null && CanStillFinish(wf, round, views, p, visiting))
                                : parents.All(p => p != null && CanStillFinish(wf, round, views, p, visiting));
                        }
                        case WorkflowTriggerKind.Launch:
                            // Only a round started from the workflow can begin it.
                            return round.StartedFromWorkflow;
                    }
                    // A missing trigger, or any other kind, means the step can never start.
                    return false;
                }
                finally
                {
                    visiting.Remove(step.Id!);
                }
        }
        return false;
    }

    public static bool LacksLaunchValues(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        var atLaunch = WorkflowVariableSources.AskedAtLaunch(wf).Select(v => v.Name)
                                              .ToHashSet(StringComparer.Ordinal);
        // A workflow that asks nothing at launch never lacks launch values.
        if (atLaunch.Count == 0) return false;
        var variables = round.Variables;
        return WorkflowVariableSources.Used(step).Any(n => atLaunch.Contains(n) && !variables.ContainsKey(n));
    }

    // Whether this step's trigger holds in this round's event log. A step the round was sent
    // back to and reopened is always ready.
    public static bool TriggerSatisfied(WorkflowDescriptor wf, RoundState round, IReadOnlyDictionary<string, StepView> views, WorkflowStep step)
    {
        // The step a return went to and reopened starts regardless of its trigger.
        if (round.LastReturnFor(step.Id!) is { } back && back.To == step.Id && back.Reopened.ContainsKey(step.Id!)) return true;

        // Callers must give a step with a trigger. Decide only passes such steps.
        var trigger = step.Trigger!;
        switch (trigger.Kind)
        {
            case WorkflowTriggerKind.Reply:
                // The awaited reply is matched without regard to case.
                return round.EventsOf(trigger.FromStep!).Any(e => e.Type == "replied"
                    && string.Equals(e.Reply, trigger.ReplyId, StringComparison.OrdinalIgnoreCase));
            case WorkflowTriggerKind.After:
                // After ids with no view count as not passed. With an empty After list, Wait Any
                // never holds and All always does.
                var satisfied = trigger.After.Select(a => views.TryGetValue(a, out var v) && Passed(v)).ToList();
                return trigger.Wait == WorkflowWait.Any ? satisfied.Any(x => x) : satisfied.All(x => x);
            case WorkflowTriggerKind.Launch:
                return round.StartedFromWorkflow;
        }
        return false;
    }

    // ---------- the actions ----------

    // Resumes a held step on its round and attempt, with the given entries or the recorded ones.
    public static SchedulerAction Resume(WorkflowDescriptor wf, RoundState round, WorkflowStep step,
        IReadOnlyDictionary<string, string>? entries = null)
    {
        var views = Views(wf, round);
        var view = views[step.Id!];
        if (view.Status != StepStatus.Held)
            throw new InvalidOperationException(UiText.Say($"«{step.Label}» non è «da avviare» ({view.Status}): non c'è niente da riprendere.", $"«{step.Label}» is not «to start» ({view.Status}): there is nothing to resume."));

        // Recorded entries are used unless others are given.
        var action = Begin(wf, step, views, round.Variables, view.Round, view.Attempt, view.Last?.Note, entries ?? round.EntriesOf(step.Id!));
        if (action.Kind == SchedulerActionKind.Start)
            action.Kind = SchedulerActionKind.Hold;
        return action;
    }

    // An operator redoing an agent's step on its round and attempt, with a copy's prompt instead
    // of the card's. `newValues` prefill the parameters the copy's prompt names.
    public static SchedulerAction Redo(WorkflowDescriptor wf, RoundState round, WorkflowStep step,
        string copyPrompt, IReadOnlyDictionary<string, string>? newValues = null)
    {
        if (string.IsNullOrWhiteSpace(copyPrompt))
            throw new ArgumentException("the card of the copy has no prompt: there is nothing to redo with.", nameof(copyPrompt));
        if (step.IsPerson) throw new InvalidOperationException($"step '{step.Id}' is a person's step, not an agent's.");

        var views = Views(wf, round);
        var view = views[step.Id!];
        // The redo keeps the step's current round and attempt, and sends no note.
        var action = Begin(wf, step, views, round.Variables, view.Round,
            view.Attempt,
            null, round.EntriesOf(step.Id!));
        if (action.Kind == SchedulerActionKind.Blocked)
            throw new InvalidOperationException(action.Reason);
        action.Kind = SchedulerActionKind.Start;
        action.Prompt = copyPrompt;             // the copy's own wording, not its parent's
        // Every parameter the copy's prompt names is asked too, unless the step already has
        // that input.
        var inputs = action.Inputs.ToList();
        // Input ids are compared without regard to case, so a parameter that matches an existing
        // input is not asked twice.
        var known = new HashSet<string>(inputs.Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var p in ParameterExtractor.Extract(copyPrompt, "markdown"))
        {
            var id = YamlAgentCardParser.InputId(p.Name);
            if (!known.Add(id)) continue;
            var input = new AssignmentInput { Id = id, Description = p.Description, Ask = "required", Label = p.Description ?? id };
            // A blank prefill is ignored, and any other value is trimmed.
            if (newValues != null && newValues.TryGetValue(id, out var v) && !string.IsNullOrWhiteSpace(v)) input.Text = v.Trim();
            inputs.Add(input);
        }
        action.Inputs = inputs;
        return action;
    }

    // A person's step handed over on request.
    public static SchedulerAction Ask(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        if (!step.IsPerson) throw new InvalidOperationException($"step '{step.Id}' is an agent's step, not a person's.");
        // A person's step asked on request starts at attempt 1 with no floor.
        return BeginPerson(wf, step, Views(wf, round), round.Variables);
    }

    // Starts a step again from round 1, with the note of the return that reached it.
    public static SchedulerAction Reopen(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        var views = Views(wf, round);
        // Round 1 again, with the attempt starting at the step's floor.
        var action = Begin(wf, step, views, round.Variables, 1, round.FloorOf(step.Id!),
            ReturnNote(wf, round, step), round.EntriesOf(step.Id!));
        if (action.Kind == SchedulerActionKind.Blocked) throw new InvalidOperationException(action.Reason);
        action.Kind = SchedulerActionKind.Start;
        return action;
    }

    // Redoing a step that owes a recheck after a return.
    public static SchedulerAction RedoAfterReturn(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        var views = Views(wf, round);
        var view = views[step.Id!];
        if (view.Status != StepStatus.Recheck) throw new InvalidOperationException(UiText.Say($"«{step.Label}» non è da decidere ({view.Status}).", $"«{step.Label}» is not waiting for a decision ({view.Status})."));

        var back = round.LastReturnFor(step.Id!);

        // A person's step is asked again; an agent's step is run again on a note that names what
        // changed, both one attempt past the step's highest.
        if (step.IsPerson)
        {
            // Both branches go one attempt past the step's highest attempt, not past the current
            // view's attempt.
            var ask = BeginPerson(wf, step, views, round.Variables, round.MaxAttemptOf(step.Id!) + 1);
            if (ask.Kind == SchedulerActionKind.Blocked) throw new InvalidOperationException(ask.Reason);
            return ask;
        }

        // Labels are joined so that they fit inside the outer guillemets: A and B become «A», «B».
        var changed = string.Join("», «", ChangedFor(wf, round, step).Select(s => s.Label));
        var said = UiText.Say(
            $"Si è tornati a «{wf.Step(back!.To)?.Label ?? back.To}» con questa nota: {back.Note}. Sono stati rifatti «{changed}», da cui dipende il tuo lavoro: aggiornalo sul loro nuovo risultato.",
            $"The round went back to «{wf.Step(back!.To)?.Label ?? back.To}» with this note: {back.Note}. «{changed}» were redone, and your work depends on them: update it on their new result.");
        // The round stays the current one, while the attempt goes one past the highest.
        var action = Begin(wf, step, views, round.Variables, view.Round, round.MaxAttemptOf(step.Id!) + 1, said,
            round.EntriesOf(step.Id!));
        if (action.Kind == SchedulerActionKind.Blocked) throw new InvalidOperationException(action.Reason);
        action.Kind = SchedulerActionKind.Start;
        return action;
    }

    // Trying a failed step once more, one attempt further on, with no note.
    public static SchedulerAction Retry(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        var views = Views(wf, round);
        var view = views[step.Id!];
        if (view.Status != StepStatus.Failed) throw new InvalidOperationException(UiText.Say($"«{step.Label}» non è un passo non riuscito ({view.Status}): non c'è niente da far ripartire.", $"«{step.Label}» is not a failed step ({view.Status}): there is nothing to restart."));

        // No entries are passed, so asked inputs come back unanswered. The action is returned as
        // Hold.
        var action = Begin(wf, step, views, round.Variables, view.Round, view.Attempt + 1, null);
        if (action.Kind == SchedulerActionKind.Blocked) throw new InvalidOperationException(action.Reason);
        return action;
    }

    // Redoing a step one attempt further on, with the given note.
    public static SchedulerAction Rework(WorkflowDescriptor wf, RoundState round, WorkflowStep step, string? note)
    {
        var views = Views(wf, round);
        var view = views[step.Id!];
        var action = Begin(wf, step, views, round.Variables, view.Round, view.Attempt + 1, note,
            round.EntriesOf(step.Id!));
        if (action.Kind == SchedulerActionKind.Blocked) throw new InvalidOperationException(action.Reason);
        action.Kind = SchedulerActionKind.Start;
        return action;
    }

    // An agent's step made ready: every {parameter} filled from the round's variables, and every
    // input of its job asked, written, or taken from the approved files of the step it names.
    // Held, or blocked with the reason.
    private static SchedulerAction Begin(WorkflowDescriptor wf, WorkflowStep step,
                                         IReadOnlyDictionary<string, StepView> views, IReadOnlyDictionary<string, string> variables,
                                         int round, int attempt, string? reworkNote = null,
                                         IReadOnlyDictionary<string, string>? entries = null)
    {
        var skill = SkillOf(wf, step);
        var missing = new List<string>();
        // An unknown {name} is left as written and its name recorded, which blocks the step
        // instead of sending it unfilled.
        string? Fill(string? text) => text == null ? null : Placeholder.Replace(text, m =>
        {
            if (variables.TryGetValue(m.Groups[1].Value, out var v)) return v;
            missing.Add(m.Groups[1].Value);
            return m.Value;
        });

        var brief = Fill(step.Brief);
        var inputs = new List<AssignmentInput>();
        var empty = new List<string>();

        foreach (var declared in skill.Inputs ?? new List<AgentCardInput>())
        {
            // Every input the job declares must have a value on the step. Otherwise the step is
            // treated as unbound.
            if (!step.Inputs.TryGetValue(declared.Id, out var value))
                throw new InvalidOperationException($"step '{step.Id}' has no value for input '{declared.Id}': the workflow was not bound to its cards.");

            var input = new AssignmentInput { Id = declared.Id, Description = declared.Description };
            if (value.Ask != null)
            {
                input.Ask = value.Ask;                  // the runtime's own to fill, never a prior's
                input.Label = value.Label;
                // Answered once entries were recorded, even if the answer was blank.
                input.Answered = entries != null;
                // A recorded answer is carried over.
                if (entries != null && entries.TryGetValue(declared.Id, out var prior) && !string.IsNullOrWhiteSpace(prior))
                    input.Text = prior.Trim();
                inputs.Add(input);
                continue;
            }
            // Written input text is filled from the round's variables, the same way as the brief.
            if (value.Text != null) { input.Text = Fill(value.Text); inputs.Add(input); continue; }

            var blocker = FilesOf(wf, step, views, value, input.Files);
            // No file at all gives "has no file". Some files with a reason still attached give
            // "incomplete".
            if (input.Files.Count == 0) empty.Add(UiText.Say($"l'ingresso «{declared.Id}» non ha file ({blocker})", $"input «{declared.Id}» has no file ({blocker})"));
            else if (blocker != null) empty.Add(UiText.Say($"l'ingresso «{declared.Id}» è incompleto ({blocker})", $"input «{declared.Id}» is incomplete ({blocker})"));
            inputs.Add(input);
        }

        // Unknown placeholders and empty inputs are gathered first, so one Blocked reason names
        // them all.
        if (missing.Count > 0 || empty.Count > 0)
            return Blocked(step, round, attempt, missing, empty);

        // Begin always returns Hold when nothing blocks. Each caller decides whether to promote it
        // to Start.
        return new SchedulerAction
        {
            Kind = SchedulerActionKind.Hold,
            Step = step,
            Round = round,
            Attempt = attempt,
            Skill = skill.Id,
            SkillDescription = skill.Description,
            Brief = brief,
            Inputs = inputs,
            Outputs = step.Outputs.ToList(),
            ReworkNote = reworkNote,
            Values = ValuesOf(skill, step),
            Prompt = wf.Cards.Agents.TryGetValue(step.Agent!, out var card) ? card.Prompt : null,
        };
    }

    // What a person is handed: the task and every input of the step.
    private static SchedulerAction BeginPerson(WorkflowDescriptor wf, WorkflowStep step, IReadOnlyDictionary<string, StepView> views,
        IReadOnlyDictionary<string, string> variables, int attempt = 1)
    {
        var missing = new List<string>();
        string? Fill(string? text) => text == null ? null : Placeholder.Replace(text, m =>
        {
            if (variables.TryGetValue(m.Groups[1].Value, out var v)) return v;
            missing.Add(m.Groups[1].Value);
            return m.Value;
        });

        var task = Fill(step.Task);
        var inputs = new List<AssignmentInput>();
        var empty = new List<string>();
        foreach (var (id, value) in step.Inputs)
        {
            var input = new AssignmentInput { Id = id };
            if (value.Text != null) { input.Text = Fill(value.Text); inputs.Add(input); continue; }
            var blocker = FilesOf(wf, step, views, value, input.Files);
            if (input.Files.Count == 0) empty.Add(UiText.Say($"l'ingresso «{id}» non ha file ({blocker})", $"input «{id}» has no file ({blocker})"));
            else if (blocker != null) empty.Add(UiText.Say($"l'ingresso «{id}» è incompleto ({blocker})", $"input «{id}» is incomplete ({blocker})"));
            inputs.Add(input);
        }
        // A blocked person's step is always reported on round 1.
        if (missing.Count > 0 || empty.Count > 0) return Blocked(step, 1, attempt, missing, empty);

        return new SchedulerAction
        {
            Kind = SchedulerActionKind.Ask,
            Step = step,
            Task = task,
            Inputs = inputs,
            Outputs = step.Outputs.ToList(),
            Attempt = attempt,
        };
    }

    private static SchedulerAction Blocked(WorkflowStep step, int round, int attempt, List<string> missing, List<string> empty)
    {
        var parts = new List<string>();
        // Each missing name is listed once, wrapped in braces.
        if (missing.Count > 0) parts.Add(UiText.Say("nel giro manca il valore di " + string.Join(", ", missing.Distinct().Select(n => "{" + n + "}")),
            "the round is missing the value of " + string.Join(", ", missing.Distinct().Select(n => "{" + n + "}"))));
        parts.AddRange(empty);
        return new SchedulerAction
        {
            Kind = SchedulerActionKind.Blocked,
            Step = step,
            Round = round,
            Attempt = attempt,
            Reason = UiText.Say($"«{step.Label}» non può partire: {string.Join("; ", parts)}.", $"«{step.Label}» cannot start: {string.Join("; ", parts)}."),
            Missing = missing.Distinct().ToList(),
        };
    }

    // The values of the job that the step computes, in the card's own order.
    public static IReadOnlyList<AgentCardValue> ValuesOf(AgentCardSkill skill, WorkflowStep step)
        => (skill?.Values ?? new List<AgentCardValue>()).Where(v => step.Computes.ContainsKey(v.Id)).ToList();

    private static AgentCardSkill SkillOf(WorkflowDescriptor wf, WorkflowStep step)
    {
        if (wf.Cards == null)
            throw new InvalidOperationException("the workflow is not bound to its agents' cards: read it with WorkflowFile, not WorkflowParser alone.");
        if (!wf.Cards.Agents.TryGetValue(step.Agent!, out var card) || card.Skill(step.Skill!) == null)
            throw new InvalidOperationException($"step '{step.Id}': the card of '{step.Agent}' has no job '{step.Skill}', but the workflow was bound to it.");
        return card.Skill(step.Skill!)!;
    }

    // Collects the approved files an input takes from the steps it names, and returns why some
    // are missing, or null when none are.
    private static string? FilesOf(WorkflowDescriptor wf, WorkflowStep step, IReadOnlyDictionary<string, StepView> views,
        WorkflowInput value, List<AssignmentFile> files)
    {
        var missing = new List<string>();
        var discarded = new List<string>();               // passed without finishing: nothing to take
        // When a step waits on any one of its After parents, a parent that has not finished is not
        // a blocker. Files from whichever parent finished are enough.
        var race = step.Trigger?.Kind == WorkflowTriggerKind.After && step.Trigger.Wait == WorkflowWait.Any;  // first to finish wins
        foreach (var reference in value.From)
        {
            var dot = reference.IndexOf('.');
            var source = wf.Step(reference[..dot]);
            var output = source?.Outputs.FirstOrDefault(o => o.Id == reference[(dot + 1)..])
                ?? throw new InvalidOperationException($"step '{step.Id}': '{reference}' is not an output of the workflow, but the workflow was bound.");

            // A step that passed without finishing was skipped: it has no files to give.
            if (views.TryGetValue(source!.Id!, out var feeder) && feeder.Status != StepStatus.Finished && Passed(feeder))
            {
                discarded.Add(source.Label!);
                continue;
            }
            // A source that is neither finished nor skipped has nothing approved to give yet.
            if (!views.TryGetValue(source!.Id!, out var view) || view.Status != StepStatus.Finished)
            {
                // On a race, a parent still to come is not reported missing.
                if (!race || !step.Trigger!.After.Contains(source.Id!))
                    missing.Add(UiText.Say($"«{source.Label}» non è ancora approvato", $"«{source.Label}» is not approved yet"));
                continue;
            }

            // A pattern takes every approved file it matches; a plain path is taken as it is.
            var taken = view.ApprovedFiles.Where(f => Matches(output.Path, f)).ToList();
            // A plain path is taken even when it is not among the approved files. So only a
            // wildcard pattern can end up with no file.
            if (taken.Count == 0 && !output.Path.Contains('*')) taken.Add(output.Path);
            if (taken.Count == 0) { missing.Add(UiText.Say($"«{source.Label}» non ha consegnato nessun file per «{output.Id}» ({output.Path})", $"«{source.Label}» delivered no file for «{output.Id}» ({output.Path})")); continue; }

            files.AddRange(taken.Select(f => new AssignmentFile
            {
                Path = f,
                Step = source.Id!,
                StepLabel = source.Label!,
                Output = output.Id!,
                Commit = view.ApprovedCommit,
            }));
        }

        // Nothing taken while some sources were skipped: say which.
        if (files.Count == 0 && discarded.Count > 0)
            missing.Add(UiText.Say(string.Join(", ", discarded.Select(l => $"«{l}»")) + " è stato scartato",
                                   string.Join(", ", discarded.Select(l => $"«{l}»")) + " was skipped"));

        return missing.Count > 0 ? string.Join("; ", missing) : null;
    }

    // Whether a file path belongs to an input reference: META_4.* takes all META_4 files of the
    // round, a plain path just itself.
    public static bool Matches(string pattern, string path)
        => Regex.IsMatch(path ?? "", "^" + Regex.Escape(pattern).Replace(@"\*", "[^/]*") + "$");

    /// <summary>
    /// In Recheck, Pending outranks Changed, and Changed outranks Unchanged.
    /// </summary>
    private enum Effect
    {
        Unchanged,
        Changed,
        Pending,
    }
}
