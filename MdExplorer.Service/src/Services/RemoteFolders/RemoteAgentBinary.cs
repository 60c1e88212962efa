using MdExplorer.Features.Services;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// Il binario Linux x64 di MDE Remote così come si trova sulla macchina che
/// apre le finestre: quello di <b>questa</b> installazione, con la sua impronta.
/// </summary>
public sealed class RemoteAgentBinary
{
    public const string FileName = "mde-remote";

    public string LocalPath { get; }

    public long Size { get; }

    public string Fingerprint { get; }

    private RemoteAgentBinary(string localPath, long size, string fingerprint)
    {
        LocalPath = localPath;
        Size = size;
        Fingerprint = fingerprint;
    }

    /// <summary>
    /// La cartella di installazione sulla macchina remota: sotto
    /// <paramref name="baseFolder"/> (o <c>.cache/mdexplorer</c>) e l'impronta
    /// del binario. Restituisce l'argomento già citato per la shell e il
    /// percorso da mostrare.
    /// </summary>
    public (string QuotedArg, string LogicalPath) InstallFolder(string baseFolder)
    {
        // A null base uses the default. The fingerprint in the path lets different builds install
        // side by side, e.g. ".cache/mdexplorer/" followed by 16 hex characters.
        var logical = (baseFolder ?? ".cache/mdexplorer") + "/" + Fingerprint;

        // Relativa: sta sotto $HOME, lasciato fuori dalle virgolette del
        // percorso perché la shell lo espanda.
        if (!logical.StartsWith("/", StringComparison.Ordinal))
            return (@"""$HOME""/" + RemoteShell.Quote(logical), "~/" + logical);

        return (RemoteShell.Quote(logical), logical);
    }

    /// <summary>
    /// Lancia se il binario non c'è; l'impronta sono i primi 16 caratteri
    /// dello SHA-256 del file.
    /// </summary>
    public static RemoteAgentBinary Load(string localPath)
    {
        if (!File.Exists(localPath))
            throw new RemoteUnavailableException(RemoteGate.AgentFolder, UiText.Say(
                $"MDE Remote per le cartelle remote non è in questa installazione ({localPath}). "
                + "Va compilato con MdExplorer.RemoteAgent/publish-linux-x64.sh.",
                $"MDE Remote (the component for remote folders) is not in this installation ({localPath}). "
                + "Build it with MdExplorer.RemoteAgent/publish-linux-x64.sh."));

        using var stream = File.OpenRead(localPath);
        // SHA-256 gives 64 lowercase hex characters. The first 16 (64 bits) are kept as the
        // fingerprint.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        return new RemoteAgentBinary(localPath, new FileInfo(localPath).Length, hash[..16]);
    }

    /// <summary>
    /// Accanto all'assembly principale, in <c>Binaries/remote/linux-x64</c>.
    /// </summary>
    public static string DefaultLocalPath => Path.Combine(AppContext.BaseDirectory, "Binaries", "remote", "linux-x64", FileName);
}
