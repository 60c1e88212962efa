using System.Collections.Concurrent;
using MdExplorer.Features.Agents;

namespace MdExplorer.Services.AgentRun;

/// The diary of the agents' turns: what each turn did, record by record, and where it ended.
public interface IAgentTurnDiary
{
    /// A turn changed: its id and its project.
    event Action<Guid, string> Changed;

    /// The turn with the records that came after revision <paramref name="after"/>; null when the
    /// diary does not hold it.
    AgentTurnDiaryView? Read(Guid id, long after);

    /// The project's latest turns, newest first, without their records.
    IReadOnlyList<AgentTurnDiaryView> Recent(string projectPath, int max);
}

/// The turns running now, each of which can be asked to stop.
public interface IAgentActivityBoard
{
    bool Stop(Guid id);

    /// The project's running turns, without their records.
    IReadOnlyList<AgentTurnDiaryView> Running(string projectPath);
}

/// What the activity screen is sent: the project's running turns.
public static class AgentActivityBroadcaster
{
    public static object Payload(IAgentActivityBoard board, string projectPath)
        => new { projectPath, running = board.Running(projectPath) };
}

/// The diary and the board in memory: a turn runner writes a turn through Begin, Add and Finish.
public sealed class AgentTurnDiary : IAgentTurnDiary, IAgentActivityBoard
{
    /// The turns kept; past this the oldest finished ones go.
    public const int KeptTurns = 200;

    private sealed record Turn(AgentTurnDiaryView View, CancellationTokenSource Stop);

    private readonly ConcurrentDictionary<Guid, Turn> _turns = new();

    public event Action<Guid, string> Changed;

    public Guid Begin(string projectPath, string agentName, string engine, string runId, CancellationTokenSource stop)
    {
        var view = new AgentTurnDiaryView
        {
            Id = Guid.NewGuid(), ProjectPath = projectPath, AgentName = agentName, Engine = engine, RunId = runId,
            StartedAtUtc = DateTime.UtcNow, Outcome = "running", Version = 1
        };
        _turns[view.Id] = new Turn(view, stop);
        foreach (var old in _turns.Values.Where(t => t.View.FinishedAtUtc != null)
                     .OrderBy(t => t.View.StartedAtUtc).Take(Math.Max(0, _turns.Count - KeptTurns)).ToList())
            _turns.TryRemove(old.View.Id, out _);
        Changed?.Invoke(view.Id, projectPath);
        return view.Id;
    }

    public void Add(Guid id, AgentTurnDiaryEntry entry) => Change(id, view =>
    {
        entry.Seq = view.Entries.Count;
        entry.AtUtc = DateTime.UtcNow;
        entry.Revision = view.Version;
        view.Entries.Add(entry);
    });

    public void Finish(Guid id, string outcome, string diagnostic = null) => Change(id, view =>
    {
        view.FinishedAtUtc = DateTime.UtcNow;
        view.Outcome = outcome;
        view.Diagnostic = diagnostic;
    });

    private void Change(Guid id, Action<AgentTurnDiaryView> change)
    {
        if (!_turns.TryGetValue(id, out var turn)) return;
        lock (turn)
        {
            turn.View.Version++;
            change(turn.View);
        }
        Changed?.Invoke(id, turn.View.ProjectPath);
    }

    public AgentTurnDiaryView? Read(Guid id, long after)
    {
        if (!_turns.TryGetValue(id, out var turn)) return null;
        lock (turn)
        {
            var v = turn.View;
            return new AgentTurnDiaryView
            {
                Id = v.Id, AgentName = v.AgentName, ProjectPath = v.ProjectPath, Engine = v.Engine, StartedAtUtc = v.StartedAtUtc,
                RunId = v.RunId, FinishedAtUtc = v.FinishedAtUtc, Outcome = v.Outcome, Diagnostic = v.Diagnostic,
                Version = v.Version, Truncated = v.Truncated, Entries = v.Entries.Where(e => e.Revision > after).ToList()
            };
        }
    }

    public IReadOnlyList<AgentTurnDiaryView> Recent(string projectPath, int max)
        => Of(projectPath, _ => true).Take(max).ToList();

    public IReadOnlyList<AgentTurnDiaryView> Running(string projectPath)
        => Of(projectPath, t => t.View.FinishedAtUtc == null).ToList();

    public bool Stop(Guid id)
    {
        if (!_turns.TryGetValue(id, out var turn) || turn.View.FinishedAtUtc != null) return false;
        turn.Stop.Cancel();
        return true;
    }

    private IEnumerable<AgentTurnDiaryView> Of(string projectPath, Func<Turn, bool> which)
        => _turns.Values.Where(t => t.View.ProjectPath == projectPath && which(t))
            .OrderByDescending(t => t.View.StartedAtUtc)
            .Select(t => Read(t.View.Id, long.MaxValue)!);
}
