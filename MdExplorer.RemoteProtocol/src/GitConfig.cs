/*
 * Reads git config lines and builds a list of remotes, each holding the first url found under its
 * "[remote "name"]" section, with origin first; also defines an exception that carries a code
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.RemoteProtocol;

public static class GitConfig
{
    public static List<RemoteGitRemote> Remotes(IEnumerable<string> lines)
    {
        var result = new List<RemoteGitRemote>();
        string? current = null;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("[", StringComparison.Ordinal))
            {
                // Any section header ends the current remote, so keys under headers such as
                // [branch] are skipped.
                current = null;
                if (line.StartsWith("[remote \"", StringComparison.Ordinal) &&
                    line.EndsWith("\"]", StringComparison.Ordinal))
                    current = line.Substring("[remote \"".Length,
                        line.Length - "[remote \"".Length - 2);
            }
            else if (current != null)
            {
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                // The key is trimmed before comparing, so "url = x" matches but "pushurl" does
                // not.
                if (line.Substring(0, eq).Trim() != "url")
                    continue;
                // Only the first url per name is kept, even across repeated sections.
                if (result.Any(r => r.Name == current))
                    continue;
                result.Add(new RemoteGitRemote
                {
                    Name = current,
                    Url = line.Substring(eq + 1).Trim()
                });
            }
        }

        // OrderBy is stable: upstream, origin becomes origin, upstream, and the other remotes keep
        // file order.
        return result.OrderBy(r => r.Name == "origin" ? 0 : 1).ToList();
    }
}

public sealed class RemoteFailure : Exception
{
    public string Code { get; }
    public RemoteFailure(string code, string message) : base(message) { Code = code; }
}
