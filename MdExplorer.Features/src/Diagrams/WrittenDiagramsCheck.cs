using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.CopilotSdk;

namespace MdExplorer.Features.Diagrams;

/// <summary>
/// Checks the PlantUML blocks that an answer just wrote into the user's notes, or said in its reply.
/// </summary>
public sealed class WrittenDiagramsCheck
{
    private readonly PlantumlBlockVerifier _verifier;
    private readonly string _workingDirectory;
    private readonly string _engine;
    private readonly object _gate = new();
    private readonly List<JsonElement> _toolInputs = new();
    private readonly StringBuilder _answer = new();

    public WrittenDiagramsCheck(PlantumlBlockVerifier verifier, string workingDirectory, string engine)
    {
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _workingDirectory = workingDirectory;
        _engine = engine;
    }

    /// <summary>The input handed to a call to the write/edit tool. Not the result — a write that failed has no result.</summary>
    public void ToolInput(JsonElement input)
    {
        if (input.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return;
        // Clone detaches the element from its JsonDocument, so it stays usable after the caller's
        // document is disposed.
        lock (_gate) _toolInputs.Add(input.Clone());
    }

    /// <summary>Text the model said in direct reply.</summary>
    public void AnswerText(string? delta)
    {
        if (string.IsNullOrEmpty(delta)) return;
        lock (_gate) _answer.Append(delta);
    }

    /// <summary>
    /// Drops everything gathered so far without reporting it.
    /// </summary>
    public void Reset()
    {
        lock (_gate) { _toolInputs.Clear(); _answer.Clear(); }
    }

    /// <summary>
    /// Drains what the session did and returns a line for the transcript, or null when there is nothing worth saying,
    /// plus feedback for the model when problems are to be handed back.
    ///
    /// A tool never invoked — PlantUML missing — comes back as "could not verify", never as a failure.
    /// </summary>
    public async Task<(string Transcript, string Feedback)> TakeAsync(bool lastRound, CancellationToken ct)
    {
        List<JsonElement> inputs;
        string answer;
        lock (_gate)
        {
            // Snapshot and clear under the lock, so text or tool inputs arriving while
            // verification awaits go to the next call instead of being lost or counted twice.
            inputs = _toolInputs.ToList();
            answer = _answer.ToString();
            _toolInputs.Clear();
            _answer.Clear();
        }

        // Windows paths ignore case, so one file reached through two spellings is checked only
        // once.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var files = inputs
            .SelectMany(i => AgentWrittenMarkdown.Paths(i, _workingDirectory))
            .Distinct(comparer)
            .Where(File.Exists)
            .ToList();

        var checks = files.Select(f => (Display: Path.GetRelativePath(_workingDirectory, f), Body: ReadShared(f))).ToList();
        if (answer.Length > 0) checks.Add((UiText.Say("la tua risposta", "your answer"), answer));
        if (checks.Count == 0) return (null, null);

        PlantumlVerification verification;
        try { verification = await _verifier.VerifyAsync(checks, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return (UiText.Say("Verifica dei diagrammi non riuscita: ", "Checking the diagrams failed: ") + e.Message, null); }

        if (verification.Diagrams == 0) return (null, null);

        var where = files.Count == 0
            ? UiText.Say("la risposta", "the answer")
            : string.Join(", ", files.Select(f => Path.GetRelativePath(_workingDirectory, f)));

        // This is checked before problems, so a diagram that could not be verified is never
        // reported as broken.
        if (verification.ToolUnavailable is { } why)
            return (
                UiText.Say("Diagrammi di " + where + " NON verificati: ", "Diagrams of " + where + " NOT checked: ") + why,
                null);

        if (!verification.HasProblems)
            return (UiText.Say("MdExplorer: diagrammi di " + where + " verificati ✓", "MdExplorer: diagrams of " + where + " checked ✓"), null);

        var count = verification.Problems.Count == 1
            ? UiText.Say("1 problema", "1 problem")
            : verification.Problems.Count + UiText.Say(" problemi", " problems");

        // On the last round there is no turn left to fix anything, so no feedback is returned.
        if (lastRound)
            return (UiText.Say("MdExplorer: restano " + count + " nei diagrammi di " + where, "MdExplorer: " + count + " still in the diagrams of " + where), null);

        return (
            UiText.Say($"MdExplorer: {count} nei diagrammi di {where}, rimandati a {_engine}", $"MdExplorer: {count} in the diagrams of {where}, handed back to {_engine}"),
            verification.ForModel());
    }

    private static string ReadShared(string path)
    {
        // Sharing read, write and delete lets the open succeed while the assistant or an editor
        // still holds the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
