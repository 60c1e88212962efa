/*
 * Keeps a deadline per async flow in an AsyncLocal, which Begin tightens and its returned
 * disposable puts back, and which Remaining and Clamp read to shorten the timeouts of steps run
 * under it. Clamp cuts a wanted timeout to what is left but never below one second: with 8 s left,
 * Clamp(10 s) gives 8 s; with 0.4 s left, 1 s; with no deadline set, 10 s.
 */
using System.Linq;
using System.Threading;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// How long a code query of an AGENT caller may run. An agent call must answer within seconds;
/// other callers run without one — <see cref="Remaining"/> says nothing there and every step
/// runs to its own end.
///
/// Set once per tool call, from where the call came. Readers clamp their own timeouts to what
/// is left with <see cref="Clamp"/>.
/// </summary>
public static class CodeQueryBudget
{
    /// <summary>The request header that carries the caller marker.</summary>
    public const string Header = "X-MdExplorer-Caller";

    /// <summary>
    /// Value of the Header that marks an agent caller.
    /// </summary>
    public const string AgentCaller = "mcp";

    /// <summary>What an agent gets for one query.</summary>
    public static readonly System.TimeSpan ForAgent = System.TimeSpan.FromSeconds(25);

    /// <summary>
    /// The least of one request left to run: a step allowed a zero timeout would fail before it
    /// starts, which is a worse answer than a slower one.
    /// </summary>
    private static readonly System.TimeSpan Least = System.TimeSpan.FromSeconds(1);

    /// <summary>
    /// The value flows into awaited continuations and tasks started under it, while a value set
    /// inside a child flow does not reach its parent; it is held in UTC.
    /// </summary>
    private static readonly AsyncLocal<System.DateTime?> _deadline = new();

    /// <summary>
    /// Starts a deadline for the call in hand. Nested scopes keep the EARLIER deadline — an
    /// inner caller must not buy itself more time with the one it is inside.
    /// </summary>
    public static System.IDisposable Begin(System.TimeSpan budget)
    {
        var previous = _deadline.Value;
        var wanted = System.DateTime.UtcNow + budget;
        // Example: an outer scope with 10 s left and an inner Begin(25 s) keeps the outer
        // deadline, 10 s away.
        _deadline.Value = previous is { } p && p < wanted ? p : wanted;

        // Restore holds the value from before this call, not the tightened one, so scopes are
        // meant to be disposed innermost first.
        return new Restore(previous);
    }

    /// <summary>For a request that must not inherit an inbound caller's limit.</summary>
    public static void Clear() => _deadline.Value = null;

    /// <summary>
    /// Zero once the deadline has passed, never negative; null only when no scope is active.
    /// </summary>
    public static System.TimeSpan? Remaining
        => _deadline.Value is { } deadline
            ? (deadline - System.DateTime.UtcNow is var left && left > System.TimeSpan.Zero ? left : System.TimeSpan.Zero)
            : null;

    /// <summary>
    /// How long one call may take: the caller's own budget where there is one, and nothing
    /// past it — a timeout is the only thing that actually stops a call in flight, so a deadline
    /// left unclamped is no deadline at all.
    /// </summary>
    public static System.TimeSpan Clamp(System.TimeSpan wanted)
        => Remaining is { } left && left < wanted ? (left > Least ? left : Least) : wanted;

    private sealed class Restore : System.IDisposable
    {
        private readonly System.DateTime? _previous;

        public Restore(System.DateTime? previous) => _previous = previous;

        public void Dispose() => _deadline.Value = _previous;
    }
}
