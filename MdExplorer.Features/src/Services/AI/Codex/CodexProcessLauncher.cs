namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>
/// Trova l'eseguibile di Codex nel PATH e prepara l'avvio del suo processo.
/// </summary>
public static class CodexProcessLauncher
{
    /// <summary>Eseguibile di Codex cercato nel PATH.</summary>
    public const string ExecutableName = "codex";

    /// <summary>Variabile d'ambiente della cartella di configurazione di Codex.</summary>
    public const string HomeVariable = "CODEX_HOME";

    /// <summary>
    /// Comando che installa Codex, proposto a chi non ha il motore.
    /// </summary>
    public const string InstallCommand = "npm install -g @openai/codex";

    /// <summary>
    /// Percorso assoluto di <c>codex</c> cercato in ogni cartella del PATH.
    /// Su Windows si provano <c>codex.exe</c>, <c>codex.cmd</c> e <c>codex.ps1</c>.
    /// </summary>
    public static string? ResolvePath()
    {
        // Within one folder the order is .exe, .cmd, .ps1. The first PATH folder holding any of
        // them wins.
        var extensions = OperatingSystem.IsWindows() ? new[] { "codex.exe", "codex.cmd", "codex.ps1" } : new[] { ExecutableName };
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

        foreach (var folder in path.Split(Path.PathSeparator))
        {
            // Entries are trimmed of spaces and surrounding quotes, so a quoted folder in PATH
            // still matches. Empty entries, such as the one between ";;", are skipped.
            var trimmed = folder.Trim().Trim('"');
            if (trimmed.Length == 0)
                continue;

            foreach (var name in extensions)
            {
                string candidate;
                // A folder that Path.Combine rejects is skipped instead of ending the search.
                try
                {
                    candidate = Path.Combine(trimmed, name);
                }
                catch (ArgumentException)
                {
                    continue;
                }

                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }

    /// <summary>True se Codex si trova nel PATH.</summary>
    public static bool IsResolvable() => ResolvePath() != null;

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write throw NotInstalled().
    /// </summary>
    public static InvalidOperationException NotInstalled()
        => new(UiText.Say($"Codex non è installato su questa macchina, o non è nel PATH del servizio. Cercato '{ExecutableName}' in ogni cartella del PATH. Installalo con `{InstallCommand}` e accedi con `codex login`, oppure scegli un altro motore per MarkAgent nelle impostazioni del progetto.", $"Codex is not installed on this machine, or it is not in the service PATH. Looked for '{ExecutableName}' in every PATH folder. Install it with `{InstallCommand}` and sign in with `codex login`, or choose another MarkAgent engine in the project settings."));

    /// <summary>
    /// <see cref="System.Diagnostics.ProcessStartInfo"/> per lanciare Codex
    /// con gli argomenti dati.
    /// </summary>
    public static System.Diagnostics.ProcessStartInfo BuildStartInfo(params string[] arguments)
    {
        // The path is resolved again on every call, so a change to PATH is picked up.
        var executable = ResolvePath() ?? throw NotInstalled();

        if (OperatingSystem.IsWindows())
        {
            // Process.Start con UseShellExecute=false non avvia direttamente
            // un .cmd né un .ps1: si passa per cmd.exe o powershell.exe.
            var ext = Path.GetExtension(executable).ToLowerInvariant();
            var command = string.Join(" ", arguments);

            // /d skips cmd AutoRun commands. /s with the outer pair of quotes makes cmd strip only
            // that pair, keeping the quoted executable path intact.
            if (ext == ".cmd" || ext == ".bat")
                return new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/d /s /c \"\"{executable}\" {command}\""
                };

            // -NoProfile skips the user's profile scripts, and -ExecutionPolicy Bypass lets the
            // script run under a restrictive policy.
            if (ext == ".ps1")
                return new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{executable}\" {command}"
                };
        }

        // Reached for .exe on Windows and on every other OS. ArgumentList passes each argument
        // separately instead of joining them into one string.
        var info = new System.Diagnostics.ProcessStartInfo { FileName = executable };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);

        return info;
    }
}
