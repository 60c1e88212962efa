using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Services.Java;

/// <summary>
/// Gli avvisi emessi all'avvio di <b>questo</b> processo.
/// <para>
/// Sono in memoria e basta: non vengono salvati.
/// </para>
/// </summary>
public sealed class StartupNotices
{
    readonly object _gate = new();
    /// <summary>
    /// Kinds are compared ignoring case, so "Java-Missing" and "java-missing" fill the same slot.
    /// </summary>
    readonly Dictionary<string, StartupNotice> _byKind = new(
        System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Al più uno per classe: se l'avvio gira due volte si guarda l'ultimo
    /// verdetto, non la somma di due.
    /// </summary>
    public void Set(StartupNotice notice)
    {
        // A notice whose Kind is null gets past this check, but the dictionary then throws on the
        // key.
        if (notice == null)
            throw new System.ArgumentNullException(nameof(notice));

        lock (_gate)
            _byKind[notice.Kind] = notice;
    }

    /// <summary>
    /// Toglie una classe. Serve a non lasciare il cartello fermo quando la
    /// circostanza non c'è più.
    /// </summary>
    public void ClearKind(string kind)
    {
        lock (_gate)
            _byKind.Remove(kind);
    }

    /// <summary>
    /// <c>false</c> se non c'è.
    /// </summary>
    public bool Dismiss(string id)
    {
        lock (_gate)
        {
            // This is a linear scan that matches Id ignoring case. With no match, the default
            // pair's Key is null.
            string key = System.Linq.Enumerable.FirstOrDefault(
                _byKind,
                kv => string.Equals(kv.Value.Id, id,
                                    System.StringComparison.OrdinalIgnoreCase)).Key;

            // The null check keeps Remove from throwing when no notice has this id.
            return key != null && _byKind.Remove(key);
        }
    }

    /// <summary>In ordine di emissione.</summary>
    public IReadOnlyList<StartupNotice> All()
    {
        // The list is copied under the lock, so callers can enumerate it while others call Set or
        // Dismiss.
        lock (_gate)
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.OrderBy(_byKind.Values, n => n.At));
    }
}
