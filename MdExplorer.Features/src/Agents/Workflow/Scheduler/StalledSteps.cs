using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// A step that has been pending past the threshold with another owner,
/// that this agent has a hand in.
/// Status alone is enough — a step need not have written anything, so
/// the mtime sweep cannot see it.
/// </summary>
public class StalledStep
{
    public WorkflowStep Step { get; set; } = null!;

    /// <summary>The authority address the step is parked on.</summary>
    public string? OwnerEmail { get; set; }

    public StepStatus Status { get; set; }

    /// <summary>When the step came to stand: the moment its trigger was
    /// satisfied, the moment its news came in, or — where it has
    /// produced nothing — its round's start.</summary>
    public DateTime Since { get; set; }

    public int Round { get; set; }

    public int Attempt { get; set; }
}

public static class StalledSteps
{
    /// <summary>The emitter's 24-hour threshold — the agent still has to
    /// hear it, since the authority's own folder watch will not.</summary>
    public static readonly TimeSpan Threshold = TimeSpan.FromHours(24);

    /// <summary>
    /// The steps of the instance a notification is due on: owned by an
    /// identity other than the toolset's, passed on by the toolset's
    /// identity, and stood for at least the threshold. With nothing past
    /// the threshold there are none.
    /// </summary>
    public static IReadOnlyList<StalledStep> Find(
        WorkflowDescriptor wf, RoundState round, Func<WorkflowStep, string?> ownerOf,
        string? me, DateTime now)
    {
        if (wf == null) throw new ArgumentNullException(nameof(wf));
        if (round == null) throw new ArgumentNullException(nameof(round));
        if (ownerOf == null) throw new ArgumentNullException(nameof(ownerOf));

        var views = WorkflowScheduler.Views(wf, round);
        var result = new List<StalledStep>();

        // Steps without an id or a trigger are skipped. The id is the key into views.
        foreach (var step in wf.Steps.Where(s => s.Id != null && s.Trigger != null))
        {
            var owner = ownerOf(step);
            // A step with no owner, or one owned by this identity, never stalls for it.
            if (string.IsNullOrWhiteSpace(owner) || Same(owner, me)) continue;

            // With no identity given, Same never matches, so nothing is reported.
            if (!PassedByMe(wf, round, step, ownerOf, me)) continue;

            var view = views[step.Id!];
            // Note-triggered pending steps, pending steps whose trigger is unmet, and every other
            // status get no start time and are never reported.
            DateTime? since = view.Status switch
            {
                // A pending step stands since its sources' news came in.
                StepStatus.Pending when step.Trigger!.Kind != TriggerKind.Note
                    && WorkflowScheduler.TriggerSatisfied(wf, round, views, step)
                    => LastNews(wf, round, step),

                StepStatus.Asked
                    => view.Last?.At,

                _ => null
            };

            // The threshold is inclusive: a step standing since Monday 09:00 is due at Tuesday
            // 09:00, not at 08:59.
            if (since == null || now - since.Value < Threshold) continue;

            // The owner is stored trimmed and lowercased.
            result.Add(new StalledStep
            {
                Step = step,
                OwnerEmail = owner?.Trim().ToLowerInvariant(),
                Status = view.Status,
                Since = since.Value,
                Round = view.Round,
                Attempt = view.Attempt
            });
        }

        return result;
    }

    /// <summary>
    /// Whether the pending step reaches the identity through a hand of
    /// its own: one of its sources passed to it, or — where no source
    /// names an owner — the instance's own starter (§5.2.4).
    /// </summary>
    private static bool PassedByMe(
        WorkflowDescriptor wf, RoundState round, WorkflowStep step,
        Func<WorkflowStep, string?> ownerOf, string? me)
    {
        // Source ids the workflow cannot resolve are dropped.
        var sources = step.Trigger!.Sources
            .Select(wf.Step).Where(s => s != null).Cast<WorkflowStep>().ToList();

        if (sources.Any(s => Same(ownerOf(s), me))) return true;

        // All is true on an empty list, so a step with no resolvable source falls back to the
        // starter check.
        return sources.All(s => string.IsNullOrWhiteSpace(ownerOf(s)))
               && Same(round.Header?.StartedBy, me);
    }

    /// <summary>When the step's news came in: the latest event of any of
    /// its sources, in this round — or, where nothing of it happened at
    /// all, the round's own start.</summary>
    private static DateTime LastNews(WorkflowDescriptor wf, RoundState round, WorkflowStep step)
    {
        // This goes through EventsOf, so events below a source's floor are not news.
        var at = step.Trigger!.Sources
            .SelectMany(round.EventsOf).Select(e => e.At).ToList();

        // With no events and no header start time, this yields DateTime.MinValue, which Find
        // always treats as past the threshold.
        return at.Count > 0 ? at.Max() : round.Header?.StartedAt ?? DateTime.MinValue;
    }

    /// <summary>
    /// A blank value on either side never matches, so two missing identities are not the same. The
    /// comparison trims and ignores case.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a!.Trim(), b!.Trim(), StringComparison.OrdinalIgnoreCase);
}
