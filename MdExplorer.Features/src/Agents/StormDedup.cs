/*
 * Filters repeated keys within a time window: the first call per key is accepted and stamps its
 * time, repeats inside the window are duplicates, and entries past the window are pruned once the
 * map outgrows its limit.
 */
using System;
using System.Collections.Concurrent;

namespace MdExplorer.Features.Agents;

/// <summary>
/// Anti-storm cache con TTL per chiave (FR-0002 §G.4).
/// </summary>
public sealed class StormDedup
{
    private readonly TimeSpan _window;
    private readonly int _maxEntries;
    private readonly ConcurrentDictionary<string, DateTime> _last = new();

    public StormDedup(TimeSpan window, int maxEntries = 1024)
    {
        _window = window;
        _maxEntries = maxEntries < 1 ? 1 : maxEntries;
    }

    /// <summary>true = ACCEPTED (prima volta in finestra). false = DUPLICATE.</summary>
    public bool TryAccept(string key, DateTime nowUtc)
    {
        if (key == null) return true;
        bool accepted = true;
        _last.AddOrUpdate(key, nowUtc, (_, prev) =>
        {
            // With a 5s window and acceptance at t=0, a call at t=4 is a duplicate and keeps stamp
            // 0, so a call at t=5 is accepted.
            if (nowUtc - prev < _window) { accepted = false; return prev; }
            return nowUtc;
        });
        if (_last.Count > _maxEntries) Prune(nowUtc);
        return accepted;
    }

    private void Prune(DateTime nowUtc)
    {
        foreach (var kv in _last)
            if (nowUtc - kv.Value > _window)
                _last.TryRemove(kv.Key, out _);
    }
}
