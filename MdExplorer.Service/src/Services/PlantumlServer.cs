using System.ComponentModel;
using System.Diagnostics;
using MdExplorer.Features.Commands;
using MdExplorer.Features.Services;

namespace MdExplorer.Services;

/// <summary>
/// The service's PlantUML: checks that a diagram draws by running the <c>plantuml</c> command (Debian's package)
/// once in pipe mode on it. The exit code and standard error are the outcome; no <c>plantuml</c> on the PATH is
/// an unavailable tool, never a broken diagram.
/// </summary>
public sealed class PlantumlServer
{
    public async Task<PlantumlCheckOutcome> CheckAsync(string source, CancellationToken ct)
    {
        var start = new ProcessStartInfo("plantuml")
        {
            ArgumentList = { "-pipe", "-tsvg" },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        Process process;
        try
        {
            process = Process.Start(start) ?? throw new Win32Exception();
        }
        catch (Win32Exception)
        {
            return PlantumlCheckOutcome.Unavailable(UiText.Say("PlantUML non è installato (plantuml)", "PlantUML is not installed (plantuml)"));
        }
        using (process)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PlantumlPipeWorker.RenderTimeout);
            using var kill = timeout.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
            await process.StandardInput.WriteAsync(source.EndsWith('\n') ? source : source + "\n");
            process.StandardInput.Close();
            await process.WaitForExitAsync(CancellationToken.None);
            await output;
            ct.ThrowIfCancellationRequested();
            if (timeout.IsCancellationRequested)
                return PlantumlCheckOutcome.Unavailable(UiText.Say(
                    $"PlantUML non ha risposto entro {PlantumlPipeWorker.RenderTimeout.TotalSeconds:0} secondi",
                    $"PlantUML did not answer within {PlantumlPipeWorker.RenderTimeout.TotalSeconds:0} seconds"));
            return PlantumlCheckOutcome.FromProcess(process.ExitCode, await errors);
        }
    }
}
