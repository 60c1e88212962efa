using MdExplorer.Features.Services;
using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// Validates and normalises the MDE-owned remote folder where MDE keeps
/// the remote MDE Remote agent (Roleplay-Remote.pdf, §4).
/// </summary>
public static class RemoteAgentFolders
{
    /// <summary>The documented default: $HOME/.cache/mdexplorer.</summary>
    public const string DefaultAgentFolder = ".cache/mdexplorer";

    /// <summary>
    /// Null or blank means the default. Anything else must be an
    /// absolute path or one starting at the remote $HOME: a leading ~ is
    /// legal in RemoteWire but MDE never expands it (the SSH transport quotes
    /// it and quotes inhibit the tilde expansion), and ".." or a line break
    /// are never legitimate — the value reaches
    /// mkdir, cat and exec of the remote sh.
    /// </summary>
    public static string? Normalize(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        // All trailing slashes go: "  /opt/mde//  " becomes "/opt/mde". A bare "/" trims to empty
        // and is rejected below.
        var trimmed = folder.Trim().TrimEnd('/');
        if (trimmed.Length == 0
            || trimmed.StartsWith('~')
            || trimmed.IndexOfAny(['\n', '\r', '\0']) >= 0
            || trimmed.Split('/').Any(p => p == ".."))
        {
            throw new InvalidOperationException(UiText.Say(
                $"«{folder}» non è una cartella valida per MDE Remote: scrivi un percorso assoluto "
                + "(/opt/…) o relativo alla home, senza ~ e senza «..».",
                $"«{folder}» is not a valid folder for MDE Remote: write an absolute path (/opt/…) "
                + "or one relative to the home, without ~ and without «..»."));
        }
        // A result without a leading slash is taken relative to the remote $HOME, like the default
        // ".cache/mdexplorer".
        return trimmed;
    }
}
