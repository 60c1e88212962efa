using System.Globalization;
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// A Java <c>.properties</c> file read as keys and values: <c>key=value</c>, <c>key:value</c> or
/// <c>key value</c>, lines starting with <c>#</c> or <c>!</c> are comments, a line ending in an odd
/// number of backslashes goes on in the next one, and <c>\t \n \r \f \uXXXX</c> are unescaped.
/// A key given twice keeps its last value.
/// </summary>
public static class PropertiesFile
{
    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimStart();
            if (line.Length == 0 || line[0] is '#' or '!') continue;
            while (EndsInEscape(line) && i + 1 < lines.Length)
                line = line[..^1] + lines[++i].TrimStart();
            var end = 0;
            while (end < line.Length && !(line[end] is '=' or ':' || char.IsWhiteSpace(line[end])))
                end += line[end] == '\\' ? 2 : 1;
            end = Math.Min(end, line.Length);
            var rest = line[end..].TrimStart();
            if (rest.Length > 0 && rest[0] is '=' or ':') rest = rest[1..].TrimStart();
            result[Unescape(line[..end])] = Unescape(rest);
        }
        return result;
    }

    private static bool EndsInEscape(string line)
    {
        var slashes = 0;
        for (var i = line.Length - 1; i >= 0 && line[i] == '\\'; i--) slashes++;
        return slashes % 2 == 1;
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
            var c = s[++i];
            if (c == 'u' && i + 4 < s.Length && int.TryParse(s.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
            {
                sb.Append((char)code);
                i += 4;
                continue;
            }
            sb.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', 'f' => '\f', _ => c });
        }
        return sb.ToString();
    }
}
