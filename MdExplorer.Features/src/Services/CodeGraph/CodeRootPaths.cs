using System;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Percorsi logici dei sorgenti esterni: il primo segmento è l'alias della radice,
/// introdotto da un carattere che una cartella dentro a un progetto non usa mai. Il resto
/// del percorso logico usa il separatore «/», come i percorsi dell'albero.</summary>
public static class CodeRootPaths
{
    /// <summary>Il carattere che apre il primo segmento del percorso: <c>@backend/Calcolo</c>.</summary>
    public const char Marker = '@';

    /// <summary>Un alias è un nome di segmento: minuscole, cifre, «.», «_» e «-», che inizia
    /// con lettera o cifra, al massimo 63 caratteri (<c>backend</c>, <c>spese-2024</c>).</summary>
    public static bool IsValidAlias(string alias)
        => alias is not null && AliasRule.IsMatch(alias);

    public static string RequireAlias(string alias)
    {
        if (!IsValidAlias(alias))
        {
            throw new ArgumentException(UiText.Say(
                $"Alias '{alias}' non valido: minuscole, cifre, «.», «_» o «-», inizia con lettera o cifra, " +
                "al massimo 63 caratteri (es. «backend»).",
                $"Alias '{alias}' is not valid: lowercase letters, digits, «.», «_» or «-», starting with a " +
                "letter or digit, at most 63 characters (e.g. «backend»)."));
        }
        return alias;
    }

    /// <summary>
    /// Only the first character is checked; alias validity is left to Parse.
    /// </summary>
    public static bool IsLogical(string path) => !string.IsNullOrEmpty(path) && path[0] == Marker;

    /// <summary>Scompone <c>@backend/Calcolo</c> in alias e resto (senza separatori al bordo).</summary>
    public static (string Alias, string Remainder) Parse(string logicalPath)
    {
        if (!IsLogical(logicalPath))
        {
            throw new FormatException(UiText.Say(
                $"'{logicalPath}' non è un percorso di una radice esterna (deve cominciare con «@alias»).",
                $"'{logicalPath}' is not a path in an external root (it must start with «@alias»)."));
        }
        // "@backend\Calcolo/" gives ("backend", "Calcolo") and "@backend" gives ("backend", ""). A
        // bare "@" yields an empty alias and throws.
        string body = logicalPath.Substring(1).Replace('\\', '/');
        int slash = body.IndexOf('/');
        string alias = slash < 0 ? body : body.Substring(0, slash);
        string rest = slash < 0 ? string.Empty : body.Substring(slash + 1).Trim('/');
        if (!IsValidAlias(alias))
        {
            throw new FormatException(UiText.Say(
                $"'{logicalPath}': alias «{alias}» non valido.",
                $"'{logicalPath}': alias «{alias}» is not valid."));
        }
        return (alias, rest);
    }

    public static string Format(string alias, string rest)
    {
        RequireAlias(alias);
        string tail = (rest ?? string.Empty).Replace('\\', '/').Trim('/');
        return tail.Length == 0 ? Marker + alias : Marker + alias + "/" + tail;
    }

    /// <summary>Chiave del remoto per il confronto: schema, utente, porta, «.git» finale e
    /// maiuscole spariscono, così ssh, https e la forma scp coincidono; un percorso locale o
    /// <c>file://</c> diventa <c>file:</c> seguito dal percorso.</summary>
    public static string NormalizeRemote(string url)
    {
        // Null or blank gives null, which SameRepository never treats as equal.
        if (string.IsNullOrWhiteSpace(url)) return null;
        string trimmed = url.Trim();
        string host, path;
        Match scheme = Regex.Match(trimmed, @"^[a-zA-Z][a-zA-Z0-9+.-]*://");
        if (scheme.Success)
        {
            string rest = trimmed.Substring(scheme.Length);
            if (scheme.Value.StartsWith("file", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeLocal(rest);
            }
            int cut = rest.IndexOf('/');
            string authority = cut < 0 ? rest : rest.Substring(0, cut);
            path = cut < 0 ? string.Empty : rest.Substring(cut + 1);
            int at = authority.LastIndexOf('@');
            if (at >= 0) authority = authority.Substring(at + 1);
            int colon = authority.IndexOf(':');
            host = colon >= 0 ? authority.Substring(0, colon) : authority;
        }
        else
        {
            // Forma scp: [utente@]host:percorso. L'host di almeno due caratteri e il percorso
            // che non comincia con barra invertita lasciano fuori i percorsi di Windows.
            Match scp = Regex.Match(trimmed, @"^(?:[^@/\\]+@)?([^:/\\]{2,}):(?!\\)(.+)$");
            if (!scp.Success) return NormalizeLocal(trimmed);
            host = scp.Groups[1].Value;
            path = scp.Groups[2].Value;
        }
        path = path.Replace('\\', '/').Trim('/');
        // Only one trailing ".git" is removed.
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) path = path.Substring(0, path.Length - 4);
        return (host + "/" + path).ToLowerInvariant();
    }

    public static bool SameRepository(string a, string b)
    {
        string left = NormalizeRemote(a);
        string right = NormalizeRemote(b);
        // Two unparseable or empty addresses are never the same repository.
        return left != null && string.Equals(left, right, StringComparison.Ordinal);
    }

    private static string NormalizeLocal(string path)
        => "file:" + path.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// One leading character plus up to 62 more gives the 63-character limit.
    /// </summary>
    private static readonly Regex AliasRule = new(@"^[a-z0-9][a-z0-9._-]{0,62}$", RegexOptions.CultureInvariant);
}
