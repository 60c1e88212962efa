using MdExplorer.Features.Services.AI.Codex;

namespace MdExplorer.Features.Services.AI.AgenticEnvironments;

/// <summary>
/// Codex CLI. Pronto se il binario risolve e
/// <c>codex login status</c> dice che l'accesso c'è: non basta averlo installato.
/// </summary>
public sealed class CodexEnvironmentCheck : IAgenticEnvironmentCheck
{
    public string Id => "codex";

    public string ResolvePath() => CodexProcessLauncher.ResolvePath();

    public async Task<AgenticEnvironmentUsability> CheckUsableAsync(CancellationToken ct)
    {
        var result = await CliCommand.RunAsync(ResolvePath(), ["login", "status"], ct).ConfigureAwait(false);
        return Interpret(result.ExitCode, result.Stdout, result.Stderr);
    }

    /// <summary>
    /// Legge l'esito (per esempio "Logged in using ChatGPT" su stdout), riga per riga, da stdout e stderr.
    /// </summary>
    public static AgenticEnvironmentUsability Interpret(int exitCode, string stdout, string stderr)
    {
        // Il «Not logged in» va cercato a inizio riga (dopo aver tolto gli spazi): la stessa parola, nella
        // diagnostica di un login tentato, finisce a mezza riga e non conta.
        var lines = ((stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty))
            .Split('\n')
            .Select(l => l.Trim())
            .ToList();
        // "Not logged in" is checked first, so it wins over any "Logged in" line whatever the exit
        // code.
        if (lines.Any(l => l.StartsWith("Not logged in", StringComparison.OrdinalIgnoreCase)))
        {
            return AgenticEnvironmentUsability.No("not-logged-in",
                UiText.Say("Codex è installato ma l'accesso non è stato fatto: lancia `codex login` (o `codex login --device-auth`).",
                           "Codex is installed but not logged in: run `codex login` (or `codex login --device-auth`)."));
        }

        var loggedIn = lines.FirstOrDefault(l => l.StartsWith("Logged in", StringComparison.OrdinalIgnoreCase));
        // Both a zero exit code and a line starting with "Logged in" are required.
        if (exitCode == 0 && loggedIn is not null)
        {
            // "Logged in using ChatGPT" gives "Logged in (using ChatGPT).". A bare "Logged in"
            // gives "Logged in.".
            return AgenticEnvironmentUsability.Ok(UiText.Say("Accesso fatto", "Logged in")
                + (loggedIn.Length > "Logged in".Length ? " (" + loggedIn["Logged in".Length..].Trim() + ")." : "."));
        }

        // stdout is quoted only when stderr is blank.
        return AgenticEnvironmentUsability.No("error",
            UiText.Say($"`codex login status` non ha detto se l'accesso c'è (exit {exitCode}): ",
                       $"`codex login status` did not say whether you are logged in (exit {exitCode}): ")
            + ClaudeCodeEnvironmentCheck.FirstLine(string.IsNullOrWhiteSpace(stderr) ? stdout : stderr) + ".");
    }
}
