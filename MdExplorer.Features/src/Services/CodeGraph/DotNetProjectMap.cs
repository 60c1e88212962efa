using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// Maps each source file to the project file that owns it by walking from the file towards the project
    /// root, one directory at a time.
    ///
    /// The first folder on the way up that holds a project file decides the owner. The walk stops at the
    /// configured root or after a fixed number of levels; a file with no project on its way up has none.
    /// </summary>
    public sealed class DotNetProjectMap
    {
        private readonly string _extension;
        private readonly string _stopAt;
        /// <summary>
        /// Caches each walked folder's owner, including null for folders with no project above
        /// them, so later lookups skip the disk for misses too.
        /// </summary>
        private readonly Dictionary<string, DotNetProject> _byDirectory = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DotNetProject> _byFile = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Messages of project files that could not be read.
        /// </summary>
        public List<string> Problems { get; } = new();

        public DotNetProjectMap(string extension, string stopAt)
        {
            _extension = extension;
            // Trimmed of a trailing separator so it compares equal to the trimmed folder at the
            // stop check; null means only MaxLevels ends the walk.
            _stopAt = string.IsNullOrEmpty(stopAt) ? null : Path.GetFullPath(stopAt).TrimEnd(Path.DirectorySeparatorChar);
        }

        public DotNetProject Of(string sourceAbsolutePath)
        {
            // the walk stops at the first folder holding a project file, directory after directory
            var folder = Path.GetDirectoryName(Path.GetFullPath(sourceAbsolutePath));
            var path = new List<string>();
            DotNetProject found = null;

            for (var step = 0; folder != null && step < MaxLevels; folder = Path.GetDirectoryName(folder), step++)
            {
                // A folder cached with a null owner also ends the walk, and the result is null.
                if (_byDirectory.TryGetValue(folder, out found))
                    break;

                path.Add(folder);

                string[] here;
                try
                {
                    here = Directory.Exists(folder) ? Directory.GetFiles(folder, "*" + _extension) : Array.Empty<string>();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    here = Array.Empty<string>();
                }
                // Keeps only names that really end in the extension, whatever the search pattern
                // matched. Sorting makes the chosen file independent of the order the file system
                // lists them in.
                here = here.Where(c => c.EndsWith(_extension, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToArray();

                if (here.Length > 0)
                {
                    // more than one project file in a folder is the user's problem, the first in name order is taken
                    found = Load(here[0]);
                    break;
                }

                // Checked after this folder's own files, so a project sitting in the root folder
                // still counts.
                if (_stopAt != null && string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), _stopAt, StringComparison.OrdinalIgnoreCase))
                    break;
            }

            // Every folder passed on the way up shares the result, so sibling files resolve from
            // the cache.
            foreach (var c in path)
                _byDirectory[c] = found;

            return found;
        }

        /// <summary>The project already loaded from this project file, or null.</summary>
        public DotNetProject Known(string projectFile)
        {
            if (_byFile.TryGetValue(projectFile, out var p))
                return p;

            return null;
        }

        private DotNetProject Load(string file)
        {
            if (_byFile.TryGetValue(file, out var existing))
                return existing;

            DotNetProject project = null;
            try
            {
                project = DotNetProject.Load(file);
            }
            catch (InvalidDataException e)
            {
                Problems.Add(e.Message);
            }

            // A file that failed to load is cached as null, so it is not read again and its
            // problem is reported once.
            _byFile[file] = project;
            return project;
        }

        // the walk gives up after this many folders
        private const int MaxLevels = 12;
    }
}
