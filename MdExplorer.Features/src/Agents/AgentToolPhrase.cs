using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using MdExplorer.Features.Services.AI.ChatHistory;

namespace MdExplorer.Features.Agents
{
    /// <summary>
    /// A tool as the chat shows it: what the agent is doing and which path it touches
    /// It reads the tools of every engine, by family, and keeps the ones it does
    /// not know as "tool name + argument": nothing is hidden. The JSON is never the text the
    /// chat writes.
    /// </summary>
    public static class AgentToolPhrase
    {
        public const string GroupRead = "read";
        public const string GroupList = "list";
        public const string GroupSearch = "search";
        public const string GroupCreate = "create";
        public const string GroupEdit = "edit";
        public const string GroupShell = "shell";
        public const string GroupWeb = "web";
        public const string GroupAgent = "agent";
        public const string GroupPlan = "plan";
        public const string GroupTool = "tool";

        /// <summary>Beyond this a command stops being a label, and the result stops being six lines.</summary>
        public const int MaxCommandChars = 120;
        /// <summary>
        /// Caps the failure detail that Outcome returns.
        /// </summary>
        public const int MaxDetailChars = 160;

        /// <summary>
        /// The sentence for a tool, with its group. <paramref name="mcpServer"/> is used when
        /// the SDK has already told the servers apart.
        /// </summary>
        public static Result Describe(string toolName, JsonElement? arguments, string workingDirectory, string mcpServer = null)
        {
            var name = string.IsNullOrWhiteSpace(toolName) ? null : toolName.Trim();
            // Anything but a JSON object counts as no arguments, because TryGetProperty throws on
            // other kinds. Every helper below then returns null or an empty result.
            var args = arguments != null && arguments.Value.ValueKind == JsonValueKind.Object ? arguments : null;

            // MCP tools are recognised before the built-in names, so "github/read" or
            // "mcp__fs__read" never falls into the read case.
            var (server, mcpTool) = McpParts(name, mcpServer);
            if (server != null)
            {
                var subject = Subject(args, workingDirectory);
                return new Result(
                    Services.UiText.Say($"Usa {server}/{mcpTool}", $"Uses {server}/{mcpTool}") + (subject != null ? $" · {subject}" : ""),
                    GroupTool);
            }

            var path = Path(args, workingDirectory);

            // Names are lower-cased with the invariant culture, so "Read", "READ" and "read" share
            // a case.
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "view":
                case "read":
                case "read_file":
                case "notebookread":
                    return new Result(
                        path == null ? Services.UiText.Say("Legge un file", "Reads a file") : Services.UiText.Say("Legge ", "Reads ") + path,
                        GroupRead);

                case "list":
                case "ls":
                case "list_dir":
                case "list_directory":
                    return new Result(
                        path == null ? Services.UiText.Say("Guarda la cartella del progetto", "Looks at the project folder") : Services.UiText.Say("Guarda la cartella ", "Looks at the folder ") + path,
                        GroupList);

                case "glob":
                {
                    var pattern = Text(args, "pattern") ?? string.Empty;
                    return new Result(Services.UiText.Say("Cerca i file ", "Looks for the files ") + pattern + In(path), GroupSearch);
                }

                case "grep":
                case "search_files":
                case "rg":
                case "search":
                {
                    // Engines name the search text differently. The first non-blank string among
                    // pattern, query and regex is used; otherwise the quotes stay empty.
                    var pattern = Text(args, "pattern") ?? Text(args, "query") ?? Text(args, "regex") ?? string.Empty;
                    return new Result(Services.UiText.Say("Cerca «", "Searches for «") + pattern + "»" + In(path), GroupSearch);
                }

                case "bash":
                case "pwsh":
                case "shell":
                case "powershell":
                case "run_in_terminal":
                    // With no usable command the line is just "Runs: ".
                    return new Result(Services.UiText.Say("Esegue: ", "Runs: ") + Short(Command(args), MaxCommandChars), GroupShell);

                case "read_bash":
                case "read_powershell":
                    return new Result(Services.UiText.Say("Legge l'uscita di un comando", "Reads the output of a command"), GroupShell);
                case "write_bash":
                case "write_powershell":
                    return new Result(Services.UiText.Say("Scrive a un comando in corso", "Writes to a running command"), GroupShell);
                case "stop_bash":
                case "stop_powershell":
                    return new Result(Services.UiText.Say("Ferma un comando", "Stops a command"), GroupShell);

                case "create":
                case "write":
                case "write_file":
                    return new Result(path == null ? Services.UiText.Say("Crea un file", "Creates a file") : Services.UiText.Say("Crea ", "Creates ") + path, GroupCreate);

                case "edit":
                case "multiedit":
                case "notebookedit":
                case "patch":
                case "str_replace":
                case "apply_patch":
                case "str_replace_editor":
                    // A single named path wins. Only without one are the change list and the patch
                    // parsed, and an empty result gives the generic wording.
                    var files = path != null ? new List<string> { path } : ChangedFiles(args, workingDirectory);
                    return new Result(
                        files.Count > 0 ? Services.UiText.Say("Modifica ", "Edits ") + string.Join(", ", files) : Services.UiText.Say("Modifica un file", "Edits a file"),
                        GroupEdit);

                case "web_fetch":
                case "webfetch":
                case "fetch":
                {
                    var url = Text(args, "url");
                    return new Result(url != null ? Services.UiText.Say("Legge la pagina ", "Reads the page ") + url : Services.UiText.Say("Legge una pagina web", "Reads a web page"), GroupWeb);
                }

                case "websearch":
                case "web_search":
                {
                    var query = Text(args, "query") ?? string.Empty;
                    return new Result(Services.UiText.Say("Cerca sul web «", "Searches the web for «") + query + "»", GroupWeb);
                }

                case "task":
                case "agent":
                {
                    var what = Text(args, "description") ?? Text(args, "prompt");
                    return new Result(what != null ? Services.UiText.Say("Affida un compito a un sotto-agente: ", "Hands a task to a sub-agent: ") + Short(what, MaxCommandChars) : Services.UiText.Say("Affida un compito a un sotto-agente", "Hands a task to a sub-agent"), GroupAgent);
                }

                case "todowrite":
                case "todoread":
                case "todo_write":
                case "update_todo":
                    return new Result(Services.UiText.Say("Aggiorna la lista delle cose da fare", "Updates its to-do list"), GroupPlan);

                case "report_intent":
                {
                    var intent = Text(args, "intent");
                    return new Result(intent != null ? Services.UiText.Say("Ora: ", "Now: ") + intent : Services.UiText.Say("Cambia attività", "Moves on"), GroupPlan);
                }

                case "skill":
                {
                    var skill = Text(args, "skill") ?? Text(args, "name");
                    return new Result(skill != null ? Services.UiText.Say("Usa la skill ", "Uses the skill ") + skill : Services.UiText.Say("Usa una skill", "Uses a skill"), GroupTool);
                }

                // Unknown tools are never dropped: the name is kept as sent, and a nameless call
                // gets a label instead.
                default:
                    var generic = Subject(args, workingDirectory);
                    var shown = name ?? Services.UiText.Say("senza nome", "without a name");
                    return new Result(
                        Services.UiText.Say("Usa lo strumento ", "Uses the tool ") + shown + (generic != null ? $" · {generic}" : ""),
                        GroupTool);
            }
        }

        /// <summary>
        /// A second line only when the tool failed and says why: the first non-empty line of
        /// the result. Null when the tool did not fail or the result is empty.
        /// </summary>
        public static string Outcome(bool failed, string content)
        {
            // A successful call never gets a detail line, whatever its content.
            if (!failed || string.IsNullOrWhiteSpace(content))
                return null;

            // Trim also removes the \r of Windows line ends, so "\r\n  \r\nError: x" gives "Error:
            // x".
            var firstLine = content.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            return firstLine == null ? null : Short(firstLine, MaxDetailChars);
        }

        /// <summary>
        /// An agent history entry to its tool event, or null when it is not one that concerns
        /// the tools. <paramref name="workingDirectory"/> is the folder the agent works on,
        /// when the entry still carries the arguments of the call.
        /// </summary>
        public static AgentTurnEvent? EventOf(ChatToolRecord record, string workingDirectory)
        {
            if (record == null)
                return null;

            // The kinds are compared exactly, case included; any other record yields null.
            if (record.Kind == "tool_call")
            {
                var phrase = Describe(record.Tool, record.Json, workingDirectory);
                return AgentTurnEvent.ToolStarted(record.CallId, phrase.Phrase, phrase.Group);
            }

            if (record.Kind == "tool_result")
            {
                return AgentTurnEvent.ToolFinished(record.CallId, record.IsError, Outcome(record.IsError, record.Content));
            }

            return null;
        }

        /// <summary>The server of an MCP tool and the tool name, or nulls apiece.</summary>
        private static (string Server, string Tool) McpParts(string name, string mcpServer)
        {
            // A server named by the SDK wins over any prefix in the name, and a missing name shows
            // as "?".
            if (!string.IsNullOrWhiteSpace(mcpServer))
                return (mcpServer, name ?? "?");

            if (name == null)
                return (null, null);

            // The prefixed form: mcp__server__tool.
            if (name.StartsWith("mcp__", StringComparison.Ordinal))
            {
                var rest = name.Substring("mcp__".Length);
                var split = rest.IndexOf("__", StringComparison.Ordinal);
                // "mcp__github__create_issue" gives ("github", "create_issue"). "mcp__github" has
                // no second separator and gives ("github", "?").
                return split <= 0 ? (rest, "?") : (rest.Substring(0, split), rest.Substring(split + 2));
            }

            // The slash form needs text on both sides: "srv/tool" counts as MCP, while "/tool" and
            // "srv/" do not.
            var slash = name.IndexOf('/');
            return slash > 0 && slash < name.Length - 1
                ? (name.Substring(0, slash), name.Substring(slash + 1))
                : (null, null);
        }

        /// <summary>A string argument, for the tools that state what they are doing in JSON.</summary>
        private static string Text(JsonElement? args, string key)
            => args != null && args.Value.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()
                : null;

        /// <summary>The command of a shell tool whatever the engine calls its argument.</summary>
        private static string Command(JsonElement? args)
        {
            if (args == null || !args.Value.TryGetProperty("command", out var value))
                return string.Empty;

            // Some engines take the command as an array of words.
            if (value.ValueKind == JsonValueKind.Array)
                return string.Join(" ", value.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()));

            return value.ValueKind == JsonValueKind.String ? value.GetString() : string.Empty;
        }

        /// <summary>The first path the arguments name, as the agent said it (relative, or in the folder's own tidied form).</summary>
        private static string Path(JsonElement? args, string workingDirectory)
        {
            // Keys are tried in this order, so a call with both path and file_path is shown by
            // path.
            var raw = Text(args, "path") ?? Text(args, "file_path") ?? Text(args, "filePath") ?? Text(args, "notebook_path") ?? Text(args, "dir_path");
            return raw != null ? Relative(raw, workingDirectory) : null;
        }

        /// <summary>
        /// "." is the working folder itself, so " in ." would add nothing and is left out.
        /// </summary>
        private static string In(string path) => path != null && path != "." ? Services.UiText.Say(" in ", " in ") + path : "";

        /// <summary>The files an edit patch describes, normally one.</summary>
        private static List<string> ChangedFiles(JsonElement? args, string workingDirectory)
        {
            var files = new List<string>();
            if (args == null)
                return files;

            var argsValue = args.Value;

            // Codex lists the touched files itself, each with its change.
            if (argsValue.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
            {
                foreach (var change in changes.EnumerateArray())
                {
                    if (change.ValueKind == JsonValueKind.Object && change.TryGetProperty("path", out var changed) && changed.ValueKind == JsonValueKind.String)
                        files.Add(Relative(changed.GetString(), workingDirectory));
                }
            }

            // The others put the patch in one field:  *** Update File: <path>.
            var patch = Text(args, "patch") ?? Text(args, "input") ?? Text(args, "patchText");
            if (patch != null)
            {
                foreach (var line in patch.Split('\n'))
                {
                    var trimmed = line.Trim();
                    // A patch may touch several files, so every marker line adds a path.
                    foreach (var marker in new[] { "*** Update File:", "*** Add File:", "*** Delete File:" })
                    {
                        if (trimmed.StartsWith(marker, StringComparison.Ordinal))
                            files.Add(Relative(trimmed.Substring(marker.Length).Trim(), workingDirectory));
                    }
                }
            }

            // A file named both in changes and in the patch appears once, at its first position.
            // The comparison is ordinal, so case variants stay separate.
            return files.Distinct().ToList();
        }

        /// <summary>The one thing a tool is about, for a generic line: a path, a command, a pattern.</summary>
        private static string Subject(JsonElement? args, string workingDirectory)
        {
            var path = Path(args, workingDirectory);
            if (path != null)
                return path;

            // A path always wins. The other keys follow in this order and are cut at 80
            // characters.
            foreach (var key in new[] { "command", "pattern", "query", "url", "name" })
            {
                var value = Text(args, key);
                if (value != null)
                    return Short(value, 80);
            }

            return null;
        }

        /// <summary>
        /// The path an engine gave, seen from the folder the agent works on: relative, with a
        /// plain slash. It stays as the agent wrote it when the path lies outside that folder.
        /// </summary>
        internal static string Relative(string path, string workingDirectory)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // A relative path, or a call with no working folder, only gets its backslashes turned
            // into slashes: "src\a.cs" becomes "src/a.cs".
            if (string.IsNullOrWhiteSpace(workingDirectory) || !System.IO.Path.IsPathRooted(path))
                return path.Replace('\\', '/');

            try
            {
                var relative = System.IO.Path.GetRelativePath(workingDirectory, path);
                // With /repo as the folder, /repo/src/a.cs gives src/a.cs. /other/x gives
                // ../other/x and is kept absolute. A rooted result, as across Windows drives, is
                // kept absolute too.
                if (relative.StartsWith("..", StringComparison.Ordinal) || System.IO.Path.IsPathRooted(relative))
                    return path;

                return relative.Replace('\\', '/');
            }
            catch (ArgumentException)
            {
                // A path the framework rejects comes back exactly as given, with its slashes
                // unchanged.
                return path;
            }
        }

        /// <summary>
        /// Only the first line is kept, marked " …", and the text is then cut to max characters
        /// plus "…". For example, "ls\nrm x" becomes "ls …".
        /// </summary>
        private static string Short(string text, int max)
        {
            var one = (text ?? string.Empty).Trim();
            var newLine = one.IndexOf('\n');
            if (newLine >= 0)
                one = one.Substring(0, newLine).TrimEnd() + " …";
            return one.Length > max ? one.Substring(0, max) + "…" : one;
        }

        /// <inheritdoc cref="Describe"/>
        public readonly struct Result
        {
            /// <summary>
            /// Describe only ever puts one of the Group constants here.
            /// </summary>
            public string Phrase { get; }
            public string Group { get; }
            public Result(string phrase, string group) { Phrase = phrase; Group = group; }
        }
    }
}
