/*
 * Probes every registered agent engine check in parallel. Each check first resolves its executable
 * path. Only a check that finds its executable is asked whether the engine is usable, and that
 * answer is copied into the status. The statuses come back in the order of the registered checks,
 * each with the milliseconds its own probe took.
 */
using System.Diagnostics;

namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>Lo stato di tutti i motori di agente del programma.</summary>
public interface IAgenticEnvironmentProbe
{
    Task<IReadOnlyList<AgenticEnvironmentStatus>> ProbeAsync(CancellationToken ct);
}

/// <summary>
/// Runs every registered <see cref="IAgenticEnvironmentCheck"/> at the same time; a motor that is not
/// installed is reported without being started.
/// </summary>
public sealed class AgenticEnvironmentProbe : IAgenticEnvironmentProbe
{
    private readonly IReadOnlyList<IAgenticEnvironmentCheck> _checks;

    public AgenticEnvironmentProbe(IEnumerable<IAgenticEnvironmentCheck> checks)
    {
        // The checks are copied once here, so later changes to the source sequence do not change
        // what gets probed.
        _checks = checks.ToList();
    }

    public async Task<IReadOnlyList<AgenticEnvironmentStatus>> ProbeAsync(CancellationToken ct)
        => await Task.WhenAll(_checks.Select(check => ProbeAsync(check, ct))).ConfigureAwait(false);

    private static async Task<AgenticEnvironmentStatus> ProbeAsync(IAgenticEnvironmentCheck check, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        var status = new AgenticEnvironmentStatus { Id = check.Id, Path = check.ResolvePath() };
        // A null path means not installed, and then no usability check runs, so Usable is left
        // unset.
        status.Installed = status.Path != null;

        if (!status.Installed)
        {
            status.Reason = "not-installed";
            status.Detail = UiText.Say("Non è installato, o non è nel PATH del servizio.", "It is not installed, or it is not in the service PATH.");
        }
        else
        {
            var usability = await check.CheckUsableAsync(ct).ConfigureAwait(false);
            status.Usable = usability.Usable;
            status.Reason = usability.Reason;
            status.Detail = usability.Detail;
        }

        status.ElapsedMs = clock.ElapsedMilliseconds;
        return status;
    }
}
