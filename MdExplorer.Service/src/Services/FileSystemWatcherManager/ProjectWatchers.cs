using System;
using System.IO;

namespace MdExplorer.Services.FileSystemWatcherManager;

/// <summary>
/// Watcher di un progetto con applicazione operativa delle regole a ogni evento.
/// Contratto condiviso dalle due implementazioni:
/// - le regole (<c>shouldWatch</c>) vengono applicate come oggi agli eventi, ma soprattutto VIENE applicata
///   la decisione sulle directory nuove: il watcher guarda solo ciò che le regole dicono di guardare, e
///   <see cref="Resync"/> rilegge la fonte (es. elenco worktree di webgit) senza aspettare riavvii
/// - le directory non guardabili (es. <c>.git</c> di un worktree) non vengono nemmeno attraversate: così un
///   worktree non tiene sotto watch le centinaia o migliaia di sotto-directory del suo <c>.git</c>
/// - i subscriber ricevono subito la Renamed delle directory seguite (richiesta dei progetti)
/// - <c>FileSystemEventArgs.Name</c> (nome di uno degli eventi) resta relativo alla directory, come
///   oggi: i consumer lo ricostruiscono con Path.Combine
/// Linux: <see cref="InotifyProjectWatcher"/> (un watch inotify per directory guardata: le decisioni cambiano a
/// runtime). Non-Linux: <see cref="FilteredProjectWatcher"/>
/// (compat dev Windows: nessun tetto d'istanze lì).
/// </summary>
public static class ProjectWatchers
{
    /// <summary>
    /// The rule gets absolute directory paths, never the root itself. In both watchers false means
    /// "not watched, not descended into".
    /// </summary>
    public static IProjectWatcher Create(string rootPath, System.Func<string, bool> shouldWatch)
        => OperatingSystem.IsLinux()
            ? new InotifyProjectWatcher(rootPath, shouldWatch)
            : new FilteredProjectWatcher(rootPath, shouldWatch);
}

public sealed class FilteredProjectWatcher : IProjectWatcher
{
    private readonly FileSystemWatcher _watcher;
    private readonly System.Func<string, bool> _shouldWatch;

    public string RootPath { get; }
    /// <summary>
    /// -1 means unknown, because the standard watcher does not expose how many folders it covers.
    /// </summary>
    public int WatchedDirectories => -1; // non disponibile qui
    public event FileSystemEventHandler Changed;
    public event FileSystemEventHandler Created;
    public event FileSystemEventHandler Deleted;
    public event RenamedEventHandler Renamed;
    public event ErrorEventHandler Error;

    public FilteredProjectWatcher(string rootPath, System.Func<string, bool> shouldWatch)
    {
        // Trailing separators are trimmed so the length test in Wanted stops exactly at the root.
        RootPath = Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        _shouldWatch = shouldWatch;
        _watcher = new FileSystemWatcher(RootPath)
        {
            // conservativo: come il default di FileSystemWatcher (niente Size/CreationTime)
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            IncludeSubdirectories = true,
            InternalBufferSize = 64 * 1024,
        };
        // Filtering happens after the fact: excluded folders are still watched, and only their
        // events are dropped.
        _watcher.Changed += (s, e) => { if (Wanted(e.FullPath)) Changed?.Invoke(this, e); };
        _watcher.Created += (s, e) => { if (Wanted(e.FullPath)) Created?.Invoke(this, e); };
        _watcher.Deleted += (s, e) => { if (Wanted(e.FullPath)) Deleted?.Invoke(this, e); };
        // Kept if either side is wanted, so moves into or out of an excluded folder still reach
        // subscribers.
        _watcher.Renamed += (s, e) => { if (Wanted(e.FullPath) || Wanted(e.OldFullPath)) Renamed?.Invoke(this, e); };
        _watcher.Error += (s, e) => Error?.Invoke(this, e);
    }

    public bool EnableRaisingEvents
    {
        get => _watcher.EnableRaisingEvents;
        set => _watcher.EnableRaisingEvents = value;
    }

    public void Start()
    {
        _watcher.EnableRaisingEvents = true;
    }

    public void Resync()
    {
    }

    /// <summary>
    /// Example: with root /p, an event on /p/a/.git/x checks /p/a/.git and then /p/a, and the first
    /// false rejects it. Neither the root nor the event path itself is checked.
    /// </summary>
    private bool Wanted(string fullPath)
    {
        // risale dalla directory dell'evento fino alla radice: se una qualunque non è guardabile (es. da un
        // .git in giù), l'evento non vale
        for (var dir = Path.GetDirectoryName(fullPath); dir != null && dir.Length > RootPath.Length; dir = Path.GetDirectoryName(dir))
        {
            if (!_shouldWatch(dir))
            {
                return false;
            }
        }
        return true;
    }

    public void Dispose()
    {
        _watcher.Dispose();
    }
}

/// <summary>
/// Throttle degli errori di watcher (buffer tecnico di inotify o eccezione del kernel in arrivo dal
/// FileSystemWatcher di un progetto): 1 errore ogni <see cref="Window"/> da loggare ai subscriber, il resto
/// conta. Al trailing della finestra (se nel frattempo ce n'è stato almeno uno) arriva il riassunto con il
/// totale.
/// </summary>
public sealed class WatcherErrorThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    public enum Decision { SendNow, Suppressed, ScheduleTrailing }

    private readonly object _lock = new();
    private DateTime? _lastSent;
    private int _suppressed;
    private bool _trailingScheduled;

    /// <summary>
    /// SendNow: inviare subito l'errore.
    /// ScheduleTrailing: assorbito, programmare il trailing tra <see cref="DelayUntilTrailing"/>.
    /// Suppressed: assorbito, il trailing è già programmato.
    /// </summary>
    public Decision OnError(DateTime now)
    {
        lock (_lock)
        {
            // First error ever, or the window since the last send is over: send it and restart the
            // window from now.
            if (_lastSent == null || now - _lastSent.Value >= Window)
            {
                _lastSent = now;
                return Decision.SendNow;
            }
            // Only the first error absorbed in a window asks for a trailing summary; the rest are
            // just counted.
            _suppressed++;
            if (_trailingScheduled)
            {
                return Decision.Suppressed;
            }
            _trailingScheduled = true;
            return Decision.ScheduleTrailing;
        }
    }

    /// <summary>
    /// Attesa residua fino al trailing: quanto manca alla fine della finestra aperta dall'ultimo invio
    /// (zero se è già chiusa).
    /// </summary>
    public TimeSpan DelayUntilTrailing(DateTime now)
    {
        lock (_lock)
        {
            // If nothing has been sent yet, the delay is the full window.
            var left = (_lastSent ?? now) + Window - now;
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }
    }

    /// <summary>
    /// Svuota i conteggi. Se c'è stato qualcosa, la finestra si riapre da adesso. Se non c'è stato
    /// nulla, la finestra resta com'era: l'errore dopo un silenzio breve viene inviato e non aspetta
    /// la fine della finestra precedente, poi un nuovo trailing parte quando questa finisce.
    /// </summary>
    public int TakeSuppressed(DateTime now)
    {
        lock (_lock)
        {
            // Example: an error at 0s is sent, and errors at 2s and 5s are counted. The trailing
            // run at 10s returns 2, and the next window lasts until 20s.
            var count = _suppressed;
            _suppressed = 0;
            _trailingScheduled = false;
            if (count > 0)
            {
                _lastSent = now;
            }
            return count;
        }
    }
}
