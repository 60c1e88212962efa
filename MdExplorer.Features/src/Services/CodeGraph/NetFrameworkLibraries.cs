using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// The assemblies of one .NET Framework version.
    ///
    /// The directory is taken from an environment variable, else from the installed reference assemblies,
    /// NuGet reference packs or Mono's API sets, else from the framework's own install folder. A found
    /// directory is only accepted where it holds `mscorlib.dll`.
    /// </summary>
    public static class NetFrameworkLibraries
    {
        /// <summary>
        /// Names the directory directly, and disables the `mscorlib.dll` check below.
        /// </summary>
        public const string OverrideVariable = "MDE_NETFX_REFERENCES";

        /// <summary>
        /// Shared by all callers and only touched under Gate.
        /// </summary>
        private static readonly Dictionary<string, IReadOnlyList<string>> Cache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object Gate = new();

        /// <summary>
        /// Where this version lives, or null when no directory on this machine holds one that passes
        /// the check.
        /// </summary>
        public static string FindDirectory(string version)
        {
            var forced = Environment.GetEnvironmentVariable(OverrideVariable);
            if (!string.IsNullOrWhiteSpace(forced))
                // the check is skipped on this one: an explicit directory is taken even without mscorlib
                return Directory.Exists(forced) ? forced : null;

            // a version that cannot be parsed is taken as 4.8
            var wanted = Version.TryParse(version, out var parsed) ? parsed : new Version(4, 8);
            var candidates = new List<(Version version, string directory)>();

            void Probe(string root, string prefix, string suffix)
            {
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                    return;

                foreach (var dir in Directory.GetDirectories(root, prefix + "*"))
                {
                    // The version text left after the prefix, e.g. `v4.7.2` gives `4.7.2`; with
                    // Mono's empty prefix, `4.8-api` gives `4.8` once the suffix is cut.
                    var id = Path.GetFileName(dir)[prefix.Length..];
                    if (suffix.Length > 0)
                    {
                        if (!id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                            continue;
                        id = id[..^suffix.Length];
                    }

                    // Folders whose remaining name is not a version are skipped.
                    if (!Version.TryParse(id, out var v))
                        continue;

                    // only a directory that holds mscorlib.dll is a usable set
                    if (File.Exists(Path.Combine(dir, "mscorlib.dll")))
                        candidates.Add((v, dir));
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Probe(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                   "Reference Assemblies", "Microsoft", "Framework", ".NETFramework"), "v", "");
            }
            else
            {
                // Mono lays out its reference sets as `4.8-api` and friends
                Probe("/usr/lib/mono", "", "-api");
            }

            // the reference assembly packages from NuGet
            var packs = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
            if (Directory.Exists(packs))
                foreach (var pack in Directory.GetDirectories(packs, "microsoft.netframework.referenceassemblies.net*"))
                    foreach (var dir in Directory.GetDirectories(pack))
                        Probe(Path.Combine(dir, "build", ".NETFramework"), "v", "");

            // versions on the same side of 4.0 as the request come first; among them the exact version,
            // then the newest
            var acceptable = candidates.Where(c => (c.version.Major >= 4) == (wanted.Major >= 4)).ToList();
            // True sorts before false, so an exact match comes first. The sort is stable, so for
            // equal versions the directory probed first wins.
            var chosen = (acceptable.Count > 0 ? acceptable : candidates)
                .OrderByDescending(c => c.version == wanted)
                .ThenByDescending(c => c.version)
                .Select(c => c.directory)
                .FirstOrDefault();
            if (chosen != null)
                return chosen;

            // Only the 4.0.30319 install folder is tried, the 64-bit one first.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                foreach (var flavour in new[] { "Framework64", "Framework" })
                {
                    var dir = Path.Combine(windows, "Microsoft.NET", flavour, "v4.0.30319");
                    if (File.Exists(Path.Combine(dir, "mscorlib.dll")))
                        return dir;
                }
            }

            return null;
        }

        /// <summary>
        /// The assemblies in the directory and its `Facades` folder, cached by directory.
        /// </summary>
        public static IReadOnlyList<string> Assemblies(string directory)
        {
            // The whole scan runs inside the lock, so one directory is never scanned twice at
            // once, but scans of different directories also wait on each other.
            lock (Gate)
            {
                if (Cache.TryGetValue(directory, out var existing))
                    return existing;

                var paths = new List<string>();
                static void Take(List<string> paths, string s)
                {
                    try
                    {
                        // not every .dll in these folders is an assembly
                        System.Reflection.AssemblyName.GetAssemblyName(s);
                    }
                    catch (Exception t) when (t is BadImageFormatException or IOException or UnauthorizedAccessException)
                    {
                        return;
                    }
                    paths.Add(s);
                }
                // The main folder comes before `Facades`, each in name order, so the list order is
                // stable.
                foreach (var folder in new[] { directory, Path.Combine(directory, "Facades") }.Where(Directory.Exists))
                    foreach (var file in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                        Take(paths, file);

                // An empty result is cached too, and every later caller gets this same list.
                Cache[directory] = paths;
                return paths;
            }
        }
    }
}
