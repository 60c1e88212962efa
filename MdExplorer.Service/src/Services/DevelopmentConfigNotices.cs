using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MdExplorer.Features.Configuration;
using MdExplorer.Features.Services;
using MdExplorer.Hubs;
using MdExplorer.Utilities;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services;

/// <summary>
/// Tells the connected pages, on its own initiative, that a project's configuration is switched off,
/// and writes the same notice to the log.
/// </summary>
public sealed class DevelopmentConfigNotices
{
    /// <summary>
    /// The event the page listens on. It carries the project's configuration state; an empty notice
    /// means nothing blocks the project now.
    /// </summary>
    public const string Event = "developmentConfigOff";

    private readonly IHubContext<MonitorMDHub> _hub;
    private readonly Microsoft.Extensions.Logging.ILogger<DevelopmentConfigNotices> _logger;
    /// <summary>
    /// Last notice sent or read per project, keyed by Key; case-insensitive so differently cased
    /// spellings of one path share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _last = new(StringComparer.OrdinalIgnoreCase);

    public DevelopmentConfigNotices(IHubContext<MonitorMDHub> hub, Microsoft.Extensions.Logging.ILogger<DevelopmentConfigNotices> logger)
    {
        _hub = hub;
        _logger = logger;
    }

    /// <summary>
    /// Why this project's configuration is switched off, if it is, plus a note when the project
    /// holds MDE skills newer than this MDE's. Empty when nothing blocks.
    /// </summary>
    public static DevelopmentConfigState StateOf(string projectPath)
    {
        var state = DevelopmentConfigText.ReadFile(DevelopmentConfigFile.PathIn(projectPath));
        var off = state.Check.Describe(UiText.Say);
        var newer = NewerMdeAssets(projectPath);
        if (newer.Count > 0)
        {
            // The space is added only when a switched-off reason already precedes the skills note.
            off = off + (off.Length > 0 ? " " : "")
                + UiText.Say(
                    $"Il progetto ha skill di MDE più nuove di quelle del tuo MDE ({string.Join(", ", newer)}): aggiorna MDE all'ultima versione. Fino ad allora MDE non le tocca.",
                    $"The project has MDE skills newer than your MDE's ({string.Join(", ", newer)}): update MDE to the latest version. Until then MDE leaves them alone.");
        }
        return new DevelopmentConfigState(
            projectPath,
            off,
            state.Check.SwitchedOff.Select(o => o.Path).ToArray(),
            state.Check.WrittenByNewerMde || newer.Count > 0,
            state.Check.FileSchema,
            8);
    }

    /// <summary>
    /// The MDE assets in the project's harness that are newer than this MDE's own. Empty when the
    /// project has no harness or the check fails.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<string> NewerMdeAssets(string projectPath)
    {
        try
        {
            // A missing harness setting falls back to the enum's default value.
            var target = HarnessSettings.Read(projectPath).GetValueOrDefault();
            return target == HarnessTarget.None
                ? Array.Empty<string>()
                : MdeSkillUpdater.NewerInProject(projectPath, HarnessLayout.For(target));
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// The project's current state, read from disk now; the notice is remembered so that
    /// <see cref="Announce"/> compares against it.
    /// </summary>
    public DevelopmentConfigState Current(string projectPath)
    {
        var state = StateOf(projectPath);
        // Remembered so a later Announce with the same notice stays silent unless forced.
        _last[Key(projectPath)] = state.Notice;
        return state;
    }

    /// <summary>
    /// Trailing separators are trimmed so "x/p" and "x/p/" map to one entry.
    /// </summary>
    private static string Key(string projectPath) =>
        Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Announces a project's configuration state in the background: always when asked to, otherwise
    /// only when the notice changed. A failure is logged, never thrown.
    /// </summary>
    public void Announce(string projectPath, bool always, string why)
    {
        // Blank or missing folders return at once, before any background work starts.
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
        {
            return;
        }
        // Fire-and-forget: the caller never waits, and the catch below keeps failures inside the
        // task.
        _ = Task.Run(async () =>
        {
            try
            {
                var state = StateOf(projectPath);
                var key = Key(projectPath);
                var previous = _last.TryGetValue(key, out var known) ? known : string.Empty;
                // Stored before the checks below, so the next call compares against this read even
                // if nothing is sent.
                _last[key] = state.Notice;
                // Nothing was shown and nothing is needed, so even a forced call sends nothing.
                if (state.Notice.Length == 0 && previous.Length == 0)
                {
                    return;
                }
                if (!always && state.Notice == previous)
                {
                    return;
                }
                // A cleared notice is still sent so pages can drop it, but only a non-empty one is
                // logged.
                if (state.Notice.Length > 0)
                {
                    _logger.LogWarning("[DevelopmentConfig] {Project} ({Why}): {Notice}", projectPath, why, state.Notice);
                }
                await _hub.Clients.All.SendAsync(Event, state);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "[DevelopmentConfig] avviso non partito per {Project} ({Why})", projectPath, why);
            }
        });
    }
}
