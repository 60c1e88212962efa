using System.Diagnostics;
using System.Text.Json;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.Codex;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.LlmSessions;

/// <summary>
/// One prompt, one answer, on the engine the project picked: the engine runs once, non-interactive, in the
/// project folder and in its read-only sandbox, so it may read the project but writes nothing; its last
/// message is the answer. Codex runs as <c>codex exec --json</c> with the prompt on its standard input.
/// </summary>
public sealed class OneShotReadOnlySession(ILogger<OneShotReadOnlySession> logger)
{
    /// <summary>The engine's answer to <paramref name="prompt"/>, given after <paramref name="systemPrompt"/>'s
    /// rules. <paramref name="kind"/> names the caller in the log; <paramref name="onEvent"/> gets what the engine
    /// does meanwhile ("thinking" and its reasoning, "tool" and a command). A refused engine, a failed turn or an
    /// empty answer is an <see cref="InvalidOperationException"/>. The session shows nothing in Mark's view, so
    /// <paramref name="mirrorToMarkView"/> false asks for what it does anyway.</summary>
    public async Task<string> AskAsync(string projectPath, MarkAgentEngine engine, string? model, string prompt,
        string kind, string systemPrompt, CancellationToken token, Action<string, string>? onEvent = null, bool mirrorToMarkView = true)
    {
        if (ReadOnlyEngineSessions.WhyNot(engine) is { } refusal) throw new InvalidOperationException(refusal);
        var arguments = new List<string> { "exec", "--json", "--skip-git-repo-check", "--ephemeral", "--sandbox", "read-only", "--cd", projectPath };
        if (!string.IsNullOrWhiteSpace(model)) arguments.AddRange(["--model", model]);
        arguments.Add("-");
        var start = CodexProcessLauncher.BuildStartInfo(arguments.ToArray());
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.WorkingDirectory = projectPath;
        var clock = Stopwatch.StartNew();
        using var process = Process.Start(start) ?? throw CodexProcessLauncher.NotInstalled();
        using var kill = token.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        await process.StandardInput.WriteAsync(string.IsNullOrWhiteSpace(systemPrompt) ? prompt : systemPrompt + "\n\n" + prompt);
        process.StandardInput.Close();

        string? answer = null, failure = null;
        string? line;
        while ((line = await process.StandardOutput.ReadLineAsync(CancellationToken.None)) != null)
        {
            if (!line.StartsWith('{')) continue;
            using var json = JsonDocument.Parse(line);
            var root = json.RootElement;
            switch (Text(root, "type"))
            {
                case "item.completed" when root.TryGetProperty("item", out var item):
                    var text = Text(item, "text");
                    switch (Text(item, "type"))
                    {
                        case "agent_message": answer = text; break;
                        case "reasoning" when text != null: onEvent?.Invoke("thinking", text); break;
                        case "command_execution": onEvent?.Invoke("tool", Text(item, "command") ?? ""); break;
                    }
                    break;
                case "turn.failed" when root.TryGetProperty("error", out var error):
                    failure = Text(error, "message");
                    break;
                case "error":
                    failure = Text(root, "message");
                    break;
            }
        }
        await process.WaitForExitAsync(CancellationToken.None);
        token.ThrowIfCancellationRequested();
        logger.LogInformation("[OneShot] {Kind} on {Engine}: exit {Exit} in {Seconds:0.0} s", kind, ReadOnlyEngineSessions.Label(engine, model),
            process.ExitCode, clock.Elapsed.TotalSeconds);
        if (failure == null && process.ExitCode == 0 && !string.IsNullOrWhiteSpace(answer)) return answer;
        var stderr = (await errors).Trim();
        throw new InvalidOperationException(failure ?? (stderr.Length > 0 ? stderr
            : UiText.Say($"{ReadOnlyEngineSessions.Label(engine, model)} non ha dato risposta (uscita {process.ExitCode})",
                $"{ReadOnlyEngineSessions.Label(engine, model)} gave no answer (exit {process.ExitCode})")));
    }

    private static string? Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
