using System;

namespace MdExplorer.Services.FileSystemWatcherManager
{
    /// <summary>
    /// Describes a change in the file system. The original object is recycled
    /// to avoid pressure on GC on very active file systems.
    /// </summary>
    public class StormEvent
    {
        /// <summary>
        /// This property shouldn't be used, and is only used by the watcher
        /// manager internals.
        /// </summary>
        public StormEvent.ActionType Action { get; set; }

        /// <summary>
        /// The absolute path that has been modified. If the event is the result 
        /// of a rename operation, this will be the new path, and the 
        /// <see cref="OldFullPath"/> describes the original path.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// If the event is the result of a rename operation, this is the old
        /// absolute path. In any other case, this is null.
        /// </summary>
        public string OldFullPath { get; set; }

        /// <summary>
        /// Describes whether the target of the event is a directory or not.
        /// Using directory creation as an example, if this property's value is
        /// false, then newly created item is a file and not a directory.
        /// IMPORTANT: this property only works on linux systems, and will be
        /// ignores until the <see cref="StormyWatcherManager.Start"/> method
        /// is invoked. At least one event need to be received before this
        /// property gets its proper value.
        /// </summary>
        public bool IsDirectory { get; set; }

        /// <summary>
        /// If matches one of the supported markdown extensions.
        /// </summary>
        public bool IsMarkdown { get; set; }

        /// <summary>
        /// The file extension (with leading dot) of <see cref="FullPath"/>, lowercased.
        /// </summary>
        public string FileExtension { get; set; }

        /// <summary>
        /// Event time
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Kind of change an event describes. Only Renamed uses OldFullPath; for the other three
        /// kinds it stays null, and FullPath is the path the change happened to.
        /// </summary>
        public enum ActionType
        { 
            Changed,
            Created,
            Deleted,
            Renamed
        }
    }
}
