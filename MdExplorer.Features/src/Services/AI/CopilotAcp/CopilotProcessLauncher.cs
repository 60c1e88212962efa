using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.AI.CopilotAcp;

/// <summary>
/// Trova la CLI di Copilot nel PATH e dice come avviarla per una sessione su stdio.
/// </summary>
public static class CopilotProcessLauncher
{
    /// <summary>Eseguibile di Copilot cercato nel PATH.</summary>
    public const string ExecutableName = "copilot";

    /// <summary>Comando che installa la CLI di Copilot.</summary>
    public const string InstallCommand = "npm install -g @github/copilot";

    /// <summary>
    /// The first PATH folder holding the CLI wins; on Windows <c>copilot.exe</c>, <c>copilot.cmd</c>
    /// and <c>copilot.ps1</c> are tried in each folder, in that order.
    /// </summary>
    public static string? ResolvePath()
    {
        var names = OperatingSystem.IsWindows() ? new[] { "copilot.exe", "copilot.cmd", "copilot.ps1" } : new[] { ExecutableName };
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
            foreach (var name in names)
                if (ExecutableProbe.FindOnPath(folder, name) is { } path)
                    return path;
        return null;
    }

    /// <summary>True se la CLI di Copilot si trova nel PATH.</summary>
    public static bool IsResolvable() => ResolvePath() != null;

    /// <summary>
    /// The program to start and the arguments that go before the CLI's own. Process.Start cannot run
    /// a .cmd or a .ps1 launcher directly, so those go through cmd.exe or powershell.exe, with the
    /// launcher as the last argument.
    /// </summary>
    public static (string, IReadOnlyList<string>) ResolveStdioTarget()
    {
        var path = ResolvePath() ?? throw new InvalidOperationException(UiText.Say(
            $"Copilot non è installato su questa macchina, o non è nel PATH del servizio. Installalo con `{InstallCommand}`.",
            $"Copilot is not installed on this machine, or it is not in the service PATH. Install it with `{InstallCommand}`."));

        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".cmd" => ("cmd.exe", ["/d", "/c", path]),
            ".ps1" => ("powershell.exe", ["-NoProfile", "-ExecutionPolicy", "Bypass", "-File", path]),
            _ => (path, []),
        };
    }
}
