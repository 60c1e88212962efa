using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// The projects a Visual Studio solution file names.
    /// </summary>
    public static class VisualStudioSolution
    {
        /// <summary>
        /// Captures the quoted path and the braced GUID after it. The braces inside `Project(...)`
        /// are matched but not captured. Multiline lets `^` match at each line.
        /// </summary>
        private static readonly Regex ProjectLine = new(
            "^\\s*Project\\(" +
            "\"\\{[^}]*\\}\"" +
            "\\)\\s*=\\s*\"[^\"]*\"\\s*,\\s*\"(?<path>[^\"]+)\"\\s*,\\s*\"\\{(?<guid>[^}]+)\\}\"",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>GUID and path of every project the solution names.</summary>
        public static List<(string Guid, string File)> Read(string solutionFile)
            => Entries(solutionFile).Select(e => (e.Guid, e.File)).ToList();

        /// <summary>
        /// Every project line with the path also exactly as the solution wrote it, so a caller that
        /// rewrites the file keeps paths it does not resolve.
        /// </summary>
        public static List<(string Guid, string File, string As)> Entries(string solutionFile)
        {
            var solutionDir = Path.GetDirectoryName(Path.GetFullPath(solutionFile));
            var projects = new List<(string Guid, string File, string As)>();

            foreach (Match m in ProjectLine.Matches(File.ReadAllText(solutionFile)))
            {
                var raw = m.Groups["path"].Value.Trim();
                // a URL (`http://...`) is not a file and gets no resolved path
                string file = raw.Contains("://", StringComparison.Ordinal)
                    ? null
                    : Path.GetFullPath(Path.Combine(solutionDir!, raw.Replace('\\', Path.DirectorySeparatorChar)));
                projects.Add((DotNetProject.NormalGuid(m.Groups["guid"].Value), file, raw));
            }

            return projects;
        }

        /// <summary>
        /// For a written path with leading `..` segments, the full paths it resolves to against the
        /// solution's folder when one, two, up to all of those segments are dropped.
        /// </summary>
        public static List<string> FewerUpLevels(string solutionFile, string written)
        {
            var candidates = new List<string>();
            if (string.IsNullOrWhiteSpace(written) || written.Contains("://", StringComparison.Ordinal))
                return candidates;

            var above = Path.GetDirectoryName(Path.GetFullPath(solutionFile));
            var path = written.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Only leading `..` segments count; a path not starting with `..` yields no
            // candidates.
            var lifts = path.TakeWhile(p => p == "..").Count();

            for (var cut = 1; cut <= lifts; cut++)
                candidates.Add(Path.GetFullPath(Path.Combine(new[] { above }.Concat(path.Skip(cut)).ToArray())));

            return candidates;
        }

        /// <summary>
        /// A written path from its first real folder on, with `/` separators: `..\..\Shared\X.csproj`
        /// gives `Shared/X.csproj`. Null where nothing is left.
        /// </summary>
        public static string Tail(string written)
        {
            if (string.IsNullOrWhiteSpace(written) || written.Contains("://", StringComparison.Ordinal))
                return null;

            var tail = written.Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .SkipWhile(p => p == ".." || p == ".")
                .ToList();

            return tail.Count > 0 ? string.Join("/", tail) : null;
        }
    }
}
