namespace MdExplorer.Services.RemoteFolders;

/// <summary>Words for the POSIX shell of the server that ssh hands the remote command to.</summary>
public static class RemoteShell
{
    /// <summary>One argument in single quotes: nothing inside is expanded (no $, no ~).</summary>
    public static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";
}
