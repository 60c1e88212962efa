using System.Collections.Concurrent;
using System.Diagnostics;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.RemoteProtocol;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>The live channels to the folders of ssh servers.</summary>
public interface IRemoteSessions
{
    /// <summary>The channel to MDE Remote serving <paramref name="location"/>: one per location,
    /// opened again when it broke. Uploads MDE Remote first if the server lacks this build, and
    /// only with the consent given for that server.</summary>
    Task<RemoteChannel> OpenAsync(RemoteLocation location, CancellationToken ct);

    /// <summary>The folders in <paramref name="path"/> of a server (its home when null).</summary>
    Task<RemoteBrowse> BrowseServerAsync(string host, string? path, CancellationToken ct);
}

/// <summary>
/// Runs MDE Remote on the servers through the local <c>ssh</c> program: key authentication only
/// (BatchMode), the remote command as one line for the server's shell, the agent installed in a
/// folder named by its fingerprint under the server's agent folder.
/// </summary>
public sealed class RemoteSessions(IRemoteServerSettings settings, ILogger<RemoteSessions> logger) : IRemoteSessions, IDisposable
{
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<string, RemoteChannel> _channels = new(StringComparer.Ordinal);
    /// <summary>Per destination and install folder: the agent is there, and the server's home.</summary>
    private readonly ConcurrentDictionary<string, (string Folder, string Home)> _installed = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _opening = new(1, 1);

    public async Task<RemoteChannel> OpenAsync(RemoteLocation location, CancellationToken ct)
    {
        var key = location.ToString();
        if (_channels.TryGetValue(key, out var open) && open.IsAlive) return open;
        await _opening.WaitAsync(ct);
        try
        {
            if (_channels.TryGetValue(key, out open) && open.IsAlive) return open;
            open?.Dispose();
            var channel = await StartAsync(location, ct);
            _channels[key] = channel;
            return channel;
        }
        finally
        {
            _opening.Release();
        }
    }

    public async Task<RemoteBrowse> BrowseServerAsync(string host, string? path, CancellationToken ct)
    {
        var (_, home) = await InstallAsync(RemoteLocation.Of(host?.Trim(), "/"), ct);
        var here = RemoteLocation.Of(host.Trim(), string.IsNullOrWhiteSpace(path) ? home : path.Trim());
        // A look at one folder: its channel is not kept.
        using var channel = await StartAsync(here, ct);
        var listing = await channel.SendAsync(new RemoteRequest { Op = "list", Path = "" }, ct);
        return new RemoteBrowse(here.Host, here.Path, home,
            (listing.Entries ?? []).Where(e => e.IsFolder).ToList());
    }

    private async Task<RemoteChannel> StartAsync(RemoteLocation location, CancellationToken ct)
    {
        var (folder, _) = await InstallAsync(location, ct);
        var psi = Ssh(location.Destination, $"exec {folder}/{RemoteAgentBinary.FileName} {RemoteShell.Quote(location.Path)}");
        logger.LogInformation("[Remote] {Location}: MDE Remote parte", location);
        return await RemoteChannel.StartAsync(psi, location, HelloTimeout, ct);
    }

    /// <summary>Makes sure this build of MDE Remote is on the server; gives its folder (as a shell
    /// argument) and the server's home.</summary>
    private async Task<(string Folder, string Home)> InstallAsync(RemoteLocation location, CancellationToken ct)
    {
        var binary = RemoteAgentBinary.Load(RemoteAgentBinary.DefaultLocalPath);
        var destination = location.Destination;
        var (folder, shown) = binary.InstallFolder(settings.AgentFolder(destination));
        var key = destination + "\n" + folder;
        if (_installed.TryGetValue(key, out var known)) return known;

        var agent = folder + "/" + RemoteAgentBinary.FileName;
        var probe = await RunAsync(Ssh(destination,
            $"echo mde-probe; echo \"$HOME\"; if test -x {agent}; then echo present; else echo absent; fi"), null, ct);
        if (probe.Exit == RemoteDiagnosis.SshFailed) throw RemoteDiagnosis.AccessFailure(destination, probe.Stderr);
        var lines = probe.Stdout.Split('\n', StringSplitOptions.TrimEntries);
        if (probe.Exit != 0 || lines.Length < 3 || lines[0] != "mde-probe")
            throw RemoteDiagnosis.CommandsRefused(destination, probe.Stdout + "\n" + probe.Stderr);

        if (lines[2] != "present")
        {
            if (!settings.UploadAllowed(destination))
                throw new RemoteUploadConsentRequiredException(destination, binary.Size, shown, UiText.Say(
                    $"Per usare le cartelle di {destination} MDE deve caricare MDE Remote ({binary.Size} byte) in {shown} sul server: serve il tuo consenso.",
                    $"To use the folders of {destination} MDE must upload MDE Remote ({binary.Size} bytes) to {shown} on the server: your consent is needed."));
            logger.LogInformation("[Remote] {Destination}: carico MDE Remote in {Folder}", destination, shown);
            var upload = await RunAsync(Ssh(destination,
                $"mkdir -p {folder} && cat > {agent}.part && chmod 700 {agent}.part && mv -f {agent}.part {agent}"),
                binary.LocalPath, ct);
            if (upload.Exit == RemoteDiagnosis.SshFailed) throw RemoteDiagnosis.AccessFailure(destination, upload.Stderr);
            if (upload.Exit != 0) throw RemoteDiagnosis.AgentFolderNotWritable(destination, shown, upload.Stderr);
        }
        return _installed[key] = (folder, lines[1]);
    }

    /// <summary>The ssh command line: no password prompt, no terminal, the service's ssh configuration.</summary>
    private static ProcessStartInfo Ssh(string destination, string remoteCommand)
    {
        var psi = new ProcessStartInfo("ssh")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        if (File.Exists(SshConfigHosts.DefaultConfigPath))
        {
            psi.ArgumentList.Add("-F");
            psi.ArgumentList.Add(SshConfigHosts.DefaultConfigPath);
        }
        foreach (var a in new[] { "-T", "-o", "BatchMode=yes", "-o", "ConnectTimeout=15", "--", destination, remoteCommand })
            psi.ArgumentList.Add(a);
        return psi;
    }

    private static async Task<(int Exit, string Stdout, string Stderr)> RunAsync(ProcessStartInfo psi, string? input, CancellationToken ct)
    {
        using var process = RemoteDiagnosis.StartSsh(psi);
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        if (input != null)
        {
            await using var file = File.OpenRead(input);
            await file.CopyToAsync(process.StandardInput.BaseStream, ct);
        }
        process.StandardInput.Close();
        await process.WaitForExitAsync(ct);
        return (process.ExitCode, await stdout, await stderr);
    }

    public void Dispose()
    {
        foreach (var channel in _channels.Values) channel.Dispose();
        _channels.Clear();
    }
}
