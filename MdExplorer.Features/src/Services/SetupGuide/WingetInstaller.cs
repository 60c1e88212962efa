using System.Collections.Concurrent;
using System.Diagnostics;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.SetupGuide;

/// <summary>
/// Installa con winget uno strumento della guida, un lavoro per strumento: la pagina lo avvia e poi
/// ne segue lo stato finché finisce.
/// </summary>
public sealed class WingetInstaller
{
    /// <summary>The tools the guide installs, by the name the page sends, with their winget package ids.</summary>
    public static readonly IReadOnlyDictionary<string, string> Packages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["git"] = "Git.Git",
        ["pandoc"] = "JohnMacFarlane.Pandoc",
        ["java"] = "EclipseAdoptium.Temurin.21.JDK",
    };

    private const int KeptLines = 40;

    private readonly ConcurrentDictionary<string, Job> _jobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>winget cercato nel PATH; null se non c'è.</summary>
    public static string? FindWinget()
        => ExecutableProbe.FindOnPath(Environment.GetEnvironmentVariable("PATH"), OperatingSystem.IsWindows() ? "winget.exe" : "winget");

    /// <summary>
    /// Starts the install of <paramref name="tool"/>, or returns the one still running for it.
    /// An unknown tool, or no winget, throws InvalidOperationException with the reason.
    /// </summary>
    public object Start(string? tool)
    {
        if (tool is null || !Packages.TryGetValue(tool, out var package))
            throw new InvalidOperationException(UiText.Say(
                $"Non so installare «{tool}»: posso installare {string.Join(", ", Packages.Keys)}.",
                $"I cannot install «{tool}»: I can install {string.Join(", ", Packages.Keys)}."));
        var winget = FindWinget() ?? throw new InvalidOperationException(UiText.Say(
            "winget non c'è su questo computer: installa lo strumento a mano.",
            "winget is not on this computer: install the tool by hand."));

        lock (_jobs)
        {
            if (_jobs.TryGetValue(tool, out var running) && running.State == "running")
                return running.View();
            var job = new Job(tool.ToLowerInvariant(), package);
            _jobs[tool] = job;
            job.Run(winget);
            return job.View();
        }
    }

    /// <summary>L'ultimo lavoro dello strumento; null se non ce n'è.</summary>
    public object? Status(string? tool)
        => tool != null && _jobs.TryGetValue(tool, out var job) ? job.View() : null;

    private sealed class Job(string tool, string package)
    {
        private readonly List<string> _output = [];
        private readonly DateTime _startedAt = DateTime.UtcNow;
        private DateTime? _endedAt;
        private int? _exitCode;

        public volatile string State = "running";

        public void Run(string winget)
        {
            var info = new ProcessStartInfo(winget)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in new[] { "install", "--id", package, "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity" })
                info.ArgumentList.Add(arg);

            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            process.OutputDataReceived += (_, e) => Keep(e.Data);
            process.ErrorDataReceived += (_, e) => Keep(e.Data);
            process.Exited += (_, _) =>
            {
                // The streams are read to their end before the job says how it ended.
                process.WaitForExit();
                lock (_output)
                {
                    _exitCode = process.ExitCode;
                    _endedAt = DateTime.UtcNow;
                }
                State = _exitCode == 0 ? "done" : "failed";
                process.Dispose();
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        private void Keep(string? line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            lock (_output)
            {
                _output.Add(line.Trim());
                if (_output.Count > KeptLines) _output.RemoveAt(0);
            }
        }

        public object View()
        {
            lock (_output)
                return new { tool, package, state = State, exitCode = _exitCode, output = _output.ToArray(), startedAt = _startedAt, endedAt = _endedAt };
        }
    }
}
