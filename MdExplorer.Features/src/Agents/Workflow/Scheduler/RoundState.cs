using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// Round-scoped execution state derived from one instance's event
/// ledger.
///
/// A RETURN (review reject, operator same-round REOPEN) raises the
/// ROUND FLOOR of every reopened step: an event of the round with
/// attempt less than that step's floor is void. An APPEAL (is_error
/// above review) revokes its target's approval instead — the step
/// re-asks for the same input within the same attempt, so no floor
/// is raised and no value becomes void (§B.3.4). The last return
/// targeting a step is that step's effective last return.
/// </summary>
public class RoundState
{
    public RoundEnding? Ended { get; set; }

    public RoundHeader? Header { get; set; }

    public RoundCancellation? Cancelled { get; set; }

    public Dictionary<string, StepRecord> Steps { get; } = new();

    /// <summary>
    /// Order is write order: LastReturnFor takes the last match, while FloorOf takes the highest
    /// floor and so ignores order.
    /// </summary>
    public List<RoundReturn> Returns { get; } = new();

    public StepRecord? Record(string stepId) =>
        Steps.TryGetValue(stepId!, out var r) ? r : null;

    /// <summary>The round floor of a step: 1 where no return ever
    /// reopened it.</summary>
    public int FloorOf(string stepId) =>
        Returns.Select(r => r.Reopened.TryGetValue(stepId, out var f) ? f : 1)
               .DefaultIfEmpty(1)
               .Max();

    /// <summary>The last return that reopened or affected a step — its
    /// reason and kind. Null for a step nothing ever moved.</summary>
    public RoundReturn? LastReturnFor(string stepId) =>
        Returns.LastOrDefault(r => r.Reopened.ContainsKey(stepId) || r.Affected.ContainsKey(stepId));

    /// <summary>The greatest attempt any of the step's own events carry —
    /// 0 where it never ran. Produced entries are stamped with it at
    /// write time, so it never grows on a restart after a crash between
    /// the records: the stamp on the entry is the truth, not the count
    /// of attempts, which a restart miscounts (§B.3.5).</summary>
    public int MaxAttemptOf(string stepId) =>
        Record(stepId)?.Events.Select(e => e.Attempt).DefaultIfEmpty(0).Max() ?? 0;

    /// <summary>Whether the instance is one a WORKFLOW started — it has a
    /// header. A round that carries none was started by the single-file
    /// path, whose gates an invocation still answers (§9.5).</summary>
    public bool StartedFromWorkflow => Header?.Values != null;

    /// <summary>The entries a step wrote in its CURRENT attempt — the one
    /// its most recent `started` ran with. Null where it never ran.</summary>
    /// <remarks>
    /// "The most recent" by write order, not by number: a reopen is
    /// always followed by a fresh `started`, and is the only original
    /// producer in this instance whose attempt grows over its own (the
    /// files_ready redelivery of §B.3.8 stamps its event with the
    /// PRODUCER's attempt on the consumer's ledger). So the last
    /// started-with sits at an attempt above every event of the current
    /// round — and sorting by the number instead would let that
    /// redelivery steal the floor of a step it never produced (§6.14).
    /// </remarks>
    public IReadOnlyDictionary<string, string>? EntriesOf(string stepId) =>
        EventsOf(stepId)
            .LastOrDefault(e => e.Type == "started" && e.Inputs != null)
            ?.Inputs;

    /// <summary>The events of a step's CURRENT attempt — below the round
    /// floor is void history — in write order (§B.3.5).</summary>
    public IEnumerable<RoundEvent> EventsOf(string stepId)
    {
        // Recomputed on every call. An event exactly at the floor counts, so a floor of 2 keeps
        // attempts 2 and 3 and drops 1.
        var floor = FloorOf(stepId);
        var events = Record(stepId)?.Events;
        // A step with no record yields an empty sequence, never null.
        return events?.Where(e => e.Attempt >= floor) ?? Enumerable.Empty<RoundEvent>();
    }

    /// <summary>
    /// The approval must share round and attempt with the delivery and sit in the same list, so an
    /// approval from a voided attempt cannot finish a later delivery.
    /// </summary>
    private static bool Finishes(IReadOnlyCollection<RoundEvent> events, RoundEvent e) =>
        e.Type == "done" || (e.Type == "delivered" && events.Any(a =>
            a.Type == "approved" && a.Round == e.Round && a.Attempt == e.Attempt));

    /// <summary>
    /// The variables of the round (§B.7.3): the values the instance was
    /// started with, then those its steps were started with or replied,
    /// then the fields of every finishing entry that carries them —
    /// `done` (a script runner's published output) or `delivered` once
    /// approved. An earlier source outranks a later one on a name clash;
    /// among the finishing entries the latest wins. Replies and finishing
    /// entries count within the current round only — an entry of a
    /// crashed past is already void (§B.3.7).
    /// </summary>
    public IReadOnlyDictionary<string, string> Variables
    {
        get
        {
            // Rebuilt on every read. Keys are ordinal, so names that differ only in case are
            // separate variables.
            var built = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var kv in Header?.Values ?? new Dictionary<string, string>())
            {
                // TryAdd throughout means the first writer wins, so the instance's start values
                // are never replaced.
                built.TryAdd(kv.Key, kv.Value);
            }

            // Started values come from every attempt, floors ignored, and replies only from the
            // current one. Every started event sorts before any reply, then by time, so a started
            // x=1 at 10:00 beats a reply x=2 at 09:00.
            foreach (var e in Steps.Values
                .SelectMany(s => s.Events
                    .Where(e => e.Type == "started")
                    .Concat(EventsOf(s.Step).Where(e => e.Type == "replied")))
                .Where(e => e.Values != null)
                .OrderBy(e => e.Type == "started" ? 0 : 1)
                .ThenBy(e => e.At))
            {
                foreach (var kv in e.Values!)
                {
                    built.TryAdd(kv.Key, kv.Value);
                }
            }

            // Finishing entries overwrite one another here, so the latest wins. The merge below
            // lets them fill only names still unset.
            var finished = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each step's current events are listed once, so Finishes looks for the approval among
            // that step's current events only. Entries are then ordered by round, attempt and
            // time.
            foreach (var e in Steps.Values
                .Select(s => EventsOf(s.Step).ToList())
                .SelectMany(list => list.Where(e => e.Values != null && Finishes(list, e)))
                .OrderBy(e => e.Round).ThenBy(e => e.Attempt).ThenBy(e => e.At))
            {
                foreach (var kv in e.Values!)
                {
                    finished[kv.Key] = kv.Value;
                }
            }

            foreach (var kv in finished)
            {
                built.TryAdd(kv.Key, kv.Value);
            }

            return built;
        }
    }
}
