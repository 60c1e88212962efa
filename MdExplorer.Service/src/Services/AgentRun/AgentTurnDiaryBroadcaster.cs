/*
 * Relays turn-diary changes to every SignalR client while the host runs, batching bursts per turn
 * id. StartAsync subscribes to the diary's Changed event and StopAsync unsubscribes. The first
 * change for an id reserves it in _pending and starts a background task. That task waits 300 ms,
 * frees the id, reads the current view and sends one message. Changes arriving during the wait are
 * absorbed into that message.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Agents;
using MdExplorer.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.AgentRun;

/// <summary>
/// Push del diario de un turno.
///
/// Enlaza <see cref="IAgentTurnDiary.Changed"/> a un broadcast por SignalR. El broadcast va
/// debounceado 300 ms para juntar las ráfagas en un único mensaje, y lleva la VERSIÓN vigente
/// y si el turno ha terminado.
/// </summary>
public sealed class AgentTurnDiaryBroadcaster : IHostedService
{
    public const string DiaryEvent = "agentTurnDiaryChanged";
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(300);

    private readonly IAgentTurnDiary _diary;
    private readonly IHubContext<MonitorMDHub> _hubContext;
    private readonly ILogger<AgentTurnDiaryBroadcaster> _logger;
    /// <summary>
    /// Turn ids with a send already scheduled, mapped to the project path of the change that
    /// scheduled it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _pending = new();

    public AgentTurnDiaryBroadcaster(
        IAgentTurnDiary diary,
        IHubContext<MonitorMDHub> hubContext,
        ILogger<AgentTurnDiaryBroadcaster> logger)
    {
        _diary = diary;
        _hubContext = hubContext;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _diary.Changed += OnChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _diary.Changed -= OnChanged;
        return Task.CompletedTask;
    }

    private void OnChanged(Guid id, string projectPath)
    {
        // TryAdd fails while a send is queued, so five changes within 300 ms give one message,
        // carrying the first call's projectPath.
        if (!_pending.TryAdd(id, projectPath))
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Interval);
                // Freed before reading so that a change landing after this point schedules a fresh
                // send instead of being lost.
                _pending.TryRemove(id, out _);

                var view = _diary.Read(id, long.MaxValue);
                if (view is null)
                    return;

                await _hubContext.Clients.All.SendAsync(DiaryEvent, new
                {
                    id,
                    projectPath,
                    version = view.Version,
                    finished = view.FinishedAtUtc is not null
                });
            }
            catch (Exception ex)
            {
                // Frees the id after a failure so later changes can schedule a send again.
                _pending.TryRemove(id, out _);
                _logger.LogWarning(ex, "[AgentTurnDiary] SignalR send failed");
            }
        });
    }
}
