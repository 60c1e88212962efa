namespace MdExplorer.Features.Services.RemoteFolders;

/// <summary>
/// A folder on an ssh server, written <c>ssh://[user@]host[:port]/absolute/path</c>. The host is
/// what ssh gets (an alias of ~/.ssh/config works too); the path always starts with «/».
/// </summary>
public sealed class RemoteLocation
{
    public const string Scheme = "ssh://";

    public string Host { get; }

    public string Path { get; }

    private RemoteLocation(string host, string path)
    {
        Host = host;
        Path = path;
    }

    /// <summary>What ssh is given and the key of the server's settings: <c>user@host</c>, or the
    /// <c>ssh://user@host:port</c> form when a port is written.</summary>
    public string Destination => Host.Contains(':') ? Scheme + Host : Host;

    public static bool IsRemote(string text)
        => text != null && text.TrimStart().StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);

    public static RemoteLocation Parse(string text)
    {
        if (!IsRemote(text))
            throw new FormatException(UiText.Say($"'{text}' non è una posizione ssh://server/cartella.",
                $"'{text}' is not an ssh://server/folder location."));
        var rest = text.Trim()[Scheme.Length..];
        var slash = rest.IndexOf('/');
        return Of(slash < 0 ? rest : rest[..slash], slash < 0 ? "/" : rest[slash..]);
    }

    public static RemoteLocation Of(string host, string path)
    {
        if (string.IsNullOrWhiteSpace(host) || host.IndexOfAny([' ', '/', '\'', '"', '\n', '\r', '\0']) >= 0 || host.StartsWith('-'))
            throw new FormatException(UiText.Say($"'{host}' non è un server ssh valido.", $"'{host}' is not a valid ssh server."));
        if (string.IsNullOrEmpty(path) || path.Replace('\\', '/')[0] != '/')
            throw new FormatException(UiText.Say($"'{path}' non è un percorso assoluto del server.",
                $"'{path}' is not an absolute path on the server."));
        return new RemoteLocation(host, "/" + Segments(path));
    }

    /// <summary>The folder or file <paramref name="relative"/> below this one; «..» is refused.</summary>
    public RemoteLocation Combine(string relative)
    {
        var tail = Segments(relative ?? string.Empty);
        return tail.Length == 0 ? this : new RemoteLocation(Host, Path == "/" ? "/" + tail : Path + "/" + tail);
    }

    /// <summary>This location relative to <paramref name="folder"/> («» for the folder itself), or
    /// null when it is on another server or outside the folder.</summary>
    public string? RelativeTo(RemoteLocation folder)
    {
        if (folder == null || !string.Equals(Host, folder.Host, StringComparison.Ordinal)) return null;
        if (Path == folder.Path) return string.Empty;
        var prefix = folder.Path == "/" ? "/" : folder.Path + "/";
        return Path.StartsWith(prefix, StringComparison.Ordinal) ? Path[prefix.Length..] : null;
    }

    public override string ToString() => Scheme + Host + Path;

    private static string Segments(string path)
    {
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(p => p != ".").ToList();
        if (parts.Contains(".."))
            throw new InvalidOperationException(UiText.Say($"'{path}': «..» non è ammesso in una posizione remota.",
                $"'{path}': «..» is not allowed in a remote location."));
        return string.Join('/', parts);
    }
}
