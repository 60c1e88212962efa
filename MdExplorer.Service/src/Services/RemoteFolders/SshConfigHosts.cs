namespace MdExplorer.Services.RemoteFolders;

/// <summary>A host alias of the ssh configuration and where it leads.</summary>
public sealed record SshConfigHost(string Alias, string? HostName, string? User, int? Port);

/// <summary>The named hosts of an ssh configuration file (patterns with * or ? are left out).</summary>
public static class SshConfigHosts
{
    /// <summary>~/.ssh/config of the user the service runs as; ssh is started with it too.</summary>
    public static string DefaultConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "config");

    public static IReadOnlyList<SshConfigHost> Read(string path)
    {
        var hosts = new List<SshConfigHost>();
        if (!File.Exists(path)) return hosts;
        List<string> aliases = [];
        string? hostName = null, user = null;
        int? port = null;
        void Flush() => hosts.AddRange(aliases.Select(a => new SshConfigHost(a, hostName, user, port)));
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split([' ', '\t', '='], 2, StringSplitOptions.RemoveEmptyEntries);
            var key = parts[0].ToLowerInvariant();
            var value = parts.Length > 1 ? parts[1].Trim().Trim('"') : "";
            if (key is "host" or "match")
            {
                Flush();
                aliases = key == "host"
                    ? value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).Where(a => a.IndexOfAny(['*', '?', '!']) < 0).ToList()
                    : [];
                hostName = user = null;
                port = null;
            }
            else if (key == "hostname") hostName = value;
            else if (key == "user") user = value;
            else if (key == "port" && int.TryParse(value, out var p)) port = p;
        }
        Flush();
        return hosts;
    }
}
