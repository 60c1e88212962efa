using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Agents
{
    /// <summary>
    /// The topics an agent covers, read off the card: kept readable
    /// as a plain list, stored as the single line a nullable database column takes.
    /// <para>Topics are joined one per line, so a line is never free text with a separator
    /// inside it.</para>
    /// </summary>
    public static class AgentTopics
    {
        /// <summary>The column form, or null when the card declares none.</summary>
        public static string Join(IEnumerable<string> topics)
        {
            var clean = Normalize(topics);
            // A card without topics gives null rather than an empty string, so the column stays
            // NULL.
            return clean.Count == 0 ? null : string.Join("\n", clean);
        }

        /// <summary>The topics back out of the column form, trimmed, in order, without blanks.</summary>
        public static List<string> Split(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return new List<string>();

            // Split normalises again, so stored text with blank lines, \r endings or case
            // duplicates comes back clean. A topic that itself contained a newline comes back as
            // two.
            return Normalize(stored.Split('\n'));
        }

        /// <summary>Trimmed, no empties, first occurrence kept (case-insensitive).</summary>
        private static List<string> Normalize(IEnumerable<string> topics)
        {
            var result = new List<string>();
            // "Go" followed by "go" keeps only "Go", with the casing it first had.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var raw in topics ?? Enumerable.Empty<string>())
            {
                var topic = raw?.Trim();
                if (string.IsNullOrEmpty(topic) || !seen.Add(topic))
                    continue;

                result.Add(topic);
            }

            return result;
        }
    }
}
