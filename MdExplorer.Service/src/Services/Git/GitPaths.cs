using System.Text;

namespace MdExplorer.Services.Git;

/// <summary>Paths as git prints them.</summary>
public static class GitPaths
{
    /// <summary>
    /// A path git wrote in double quotes with C escapes (non-ASCII bytes as octal, e.g.
    /// <c>"caf\303\251.md"</c>) back to its text; an unquoted path comes back unchanged.
    /// </summary>
    public static string Unquote(string path)
    {
        if (path.Length < 2 || path[0] != '"' || path[^1] != '"') return path;
        var bytes = new List<byte>();
        for (var i = 1; i < path.Length - 1; i++)
        {
            var c = path[i];
            if (c != '\\') { bytes.AddRange(Encoding.UTF8.GetBytes(c.ToString())); continue; }
            c = path[++i];
            if (c is >= '0' and <= '7')
            {
                bytes.Add(Convert.ToByte(path.Substring(i, 3), 8));
                i += 2;
                continue;
            }
            bytes.Add((byte)(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', 'a' => '\a', 'b' => '\b', 'f' => '\f', 'v' => '\v', _ => c }));
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
