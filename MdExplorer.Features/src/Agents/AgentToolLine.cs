using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MdExplorer.Features.Agents
{
    /// <summary>
    /// The name of a tool and its argument read the way the agent's
    /// UI shows them.
    /// </summary>
    public static class AgentToolLine
    {
        /// <summary>Beyond this an argument is an obstacle to reading, not information.</summary>
        public const int MaxArgumentChars = 80;

        /// <summary>
        /// The subject of the tool statement (<c>command</c>, or a pattern, a path,
        /// a query...), otherwise a short reading of the argument list. Never aborts: a
        /// call without arguments comes back as the name alone.
        /// </summary>
        public static string Describe(string toolName, JsonElement arguments)
        {
            // A blank or whitespace name still gives a readable line, shown as "tool".
            var name = string.IsNullOrWhiteSpace(toolName) ? "tool" : toolName;

            // Arrays, scalars and an undefined element give the name alone, because the property
            // lookups below would throw on anything but an object.
            if (arguments.ValueKind != JsonValueKind.Object)
                return name;

            // The first key of Subjects that holds a non-blank string wins, so a call with both
            // command and path is shown by its command. An empty value moves on to the next key.
            foreach (var key in Subjects)
            {
                if (arguments.TryGetProperty(key, out var value) &&
                    value.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(value.GetString()))
                {
                    return $"{name} · {value.GetString()}";
                }
            }

            var parts = new List<string>();
            foreach (var property in arguments.EnumerateObject())
            {
                var text = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.GetRawText();

                // A 100-character value becomes its first 80 characters plus "…", 81 in all.
                if (text.Length > MaxArgumentChars)
                    text = text.Substring(0, MaxArgumentChars) + "…";

                parts.Add($"{property.Name}={text}");
            }

            return parts.Count == 0 ? name : $"{name} · {string.Join(", ", parts)}";
        }

        /// <summary>
        /// Rebuilds the tool line out of the plain-text history form, where a tool statement
        /// is held as <c>name {json}</c>. It always describes with Describe, never with the
        /// raw envelope. Any other text comes back unchanged.
        /// </summary>
        public static string FromNameAndJson(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Only the form a tool call takes: a name, one space, and the JSON between
            // braces; a word followed by a space is not enough, because a plain note beginning
            // with "read {x}" would be taken for a tool call.
            var space = text.IndexOf(' ');
            // The first space can be neither the first character nor the last, and a brace must
            // follow it. " {x}" and "read x" come back unchanged.
            if (space <= 0 || space + 1 >= text.Length || text[space + 1] != '{')
                return text;

            var json = text.Substring(space + 1);
            var name = text.Substring(0, space);

            try
            {
                using var document = JsonDocument.Parse(json);
                return Describe(name, document.RootElement);
            }
            catch (JsonException)
            {
                // The JSON in a plain-text history may arrive cut short: the value is still
                // there, only its closing quote is not. When one of the well-known arguments
                // shows up, we take it rather than fall back to a fragment of JSON that no
                // one reads.
                return FromCutJson(name, json) ?? text;
            }
        }

        private static string FromCutJson(string toolName, string cutJson)
        {
            foreach (var key in Subjects)
            {
                // Group 1 takes the value up to an unescaped quote or the end of the text, keeping
                // escape pairs whole. Group 2 matches only when the closing quote survived.
                var match = System.Text.RegularExpressions.Regex.Match(
                    cutJson,
                    "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)(\")?");

                if (!match.Success)
                    continue;

                // A value whose closing quote made it is read out as it is; one cut in the
                // middle is read out with an ellipsis.
                var raw = match.Groups[1].Value;
                var terminated = match.Groups[2].Success;

                string value;
                // Wrapping the value in quotes again lets the JSON reader undo escapes such as \"
                // or \n. A value it rejects is shown as captured.
                try { value = JsonSerializer.Deserialize<string>("\"" + raw + "\""); }
                catch (JsonException) { value = raw; }

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return $"{toolName} · {value}{(terminated ? string.Empty : "…")}";
                }
            }

            return null;
        }

        // Same list for Describe and FromCutJson, in the same order: the line of a tool call and
        // the line of the same call recorded afterwards must not change because of which path pulls it out.
        private static readonly string[] Subjects =
        {
            "command", "file_path", "filePath", "path", "notebook_path", "pattern", "query", "url"
        };
    }
}
