/*
 * Builds deny rules for remote-copy commands in each backend's own spelling, all derived from
 * Commands, and checks raw command lines against the same names. Adding a name to Commands updates
 * every rule set and the regex.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.AI
{
    /// <summary>
    /// Central policy: SSH/file-copy tools are always denied, including rsync
    /// (which can drive SSH transport). Keep all backend-specific spellings here.
    /// </summary>
    public static class RemoteCopyShellRules
    {
        public static readonly IReadOnlyList<string> Commands = new[] { "ssh", "scp", "sftp", "rsync" };
        /// <summary>
        /// Matches a name only as a whole token: it must follow the line start or a separator, may
        /// carry a path prefix, and must end at a separator, so "cd x &amp;&amp; /usr/bin/scp f h:"
        /// matches but "sshd" does not.
        /// </summary>
        private static readonly Regex CodexCommand = new(
            @"(?:^|[\s;&|(""'`])(?:\S*/)?(?:" + string.Join("|", Commands) + @")(?=$|[\s;&|)""'`])",
            RegexOptions.Compiled);

        public static IEnumerable<string> Copilot => Commands.Select(c => $"shell({c})");
        public static IEnumerable<string> Claude => Commands.Select(c => $"Bash({c}:*)");
        public static bool IsRemoteCopy(string? commandLine) =>
            !string.IsNullOrWhiteSpace(commandLine) && CodexCommand.IsMatch(commandLine!);
        /// <summary>
        /// Each name gives two rules, e.g. "ssh" and "ssh *", covering the bare command and the
        /// command with arguments.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> OpenCode => Commands.SelectMany(c =>
            new[] { new KeyValuePair<string, string>(c, "deny"),
                    new KeyValuePair<string, string>(c + " *", "deny") });

        public static string OpenCodeChatConfig()
        {
            var bash = new JsonObject();
            foreach (var rule in OpenCode) bash[rule.Key] = rule.Value;
            var permission = new JsonObject { ["bash"] = bash };
            foreach (var tool in MdExplorer.Features.Services.AI.OpenCode.OpenCodeSession.WebPermissions)
                permission[tool] = "ask";
            permission["edit"] = "ask";
            // Yields {"permission":{"bash":{deny rules},each web tool:"ask","edit":"ask"}}.
            return new JsonObject { ["permission"] = permission }.ToJsonString();
        }
    }
}
