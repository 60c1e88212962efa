using System;
using System.IO;

namespace MdExplorer.Services.FileSystemWatcherManager;

/// <summary>
/// The watcher of one project that both implementations share (<see cref="ProjectWatchers"/> picks one):
/// the events of the folders its rule lets it watch, relative names as <see cref="FileSystemWatcher"/> gives them.
/// </summary>
public interface IProjectWatcher : IDisposable
{
    string RootPath { get; }
    /// <summary>How many folders are under watch; -1 when the implementation cannot tell.</summary>
    int WatchedDirectories { get; }
    bool EnableRaisingEvents { get; set; }
    event FileSystemEventHandler Changed;
    event FileSystemEventHandler Created;
    event FileSystemEventHandler Deleted;
    event RenamedEventHandler Renamed;
    event ErrorEventHandler Error;
    void Start();
    /// <summary>Reads the rule again for the folders already watched and for those it now allows.</summary>
    void Resync();
}
