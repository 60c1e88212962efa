using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.AgenticEnvironments;

namespace MdExplorer.Features.Utilities
{
  /// <summary>Result of probing for an external tool: not installed, present but unusable (with a reason), or in working order.</summary>
  public sealed class ExecutableStatus
  {
    /// <summary>True when the tool runs and reports a version.</summary>
    public bool Usable { get; set; }

    /// <summary>True when the tool is on the system's own PATH but this process cannot see it — true of processes launched before the tool was installed, so telling the user to install it would be wrong.</summary>
    public bool NeedsRestart { get; set; }

    public string Path { get; set; }

    public string Version { get; set; }

    public string Error { get; set; }
  }

  /// <summary>Locates an external tool MdExplorer relies on and confirms it answers, without ever pointing the user at their shell PATH (a GUI application's PATH is not theirs).</summary>
  public static class ExecutableProbe
  {
    /// <summary>Bounds the probe: a tool that answers nothing must not keep the caller waiting.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>PATH lookup without the shell — the first PATH entry wins, the same result a shell would give.</summary>
    public static string FindOnPath(string pathValue, string executableName)
    {
      // A null or empty PATH returns null. StringSplitOptions.None keeps empty entries, and the
      // length check below skips them.
      foreach (string entry in (pathValue ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.None))
      {
        // Entries quoted to hold spaces would never match until the quotes are stripped.
        var directory = entry.Trim().Trim('"');
        if (directory.Length == 0)
          continue;

        string candidate;
        // An entry that makes Path.Combine throw is skipped instead of ending the whole search.
        try { candidate = Path.Combine(directory, executableName); }
        catch (ArgumentException) { continue; }

        // Only a file counts; a directory with the executable's name is passed over.
        if (File.Exists(candidate))
          return candidate;
      }

      return null;
    }

    /// <summary>Finds the executable and runs <c>--version</c>, keeping the first line of either answer for a message the user can act on.</summary>
    public static async Task<ExecutableStatus> ProbeAsync(
        string executableName, Func<string, string> parseVersion, CancellationToken ct)
    {
      string path = FindOnPath(Environment.GetEnvironmentVariable("PATH"), executableName);

      if (path == null)
      {
        // A GUI process keeps the environment it was launched with, so a tool
        // installed after that says "missing" while being on the machine.
        if (OperatingSystem.IsWindows())
        {
          // Either variable may be null, and concatenation treats null as empty. The stray
          // separator that leaves is an empty entry, which FindOnPath skips.
          string combined = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine)
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
          string onRegistryPath = FindOnPath(combined, executableName);
          if (onRegistryPath != null)
            return new ExecutableStatus { NeedsRestart = true, Path = onRegistryPath };
        }

        // Neither Usable nor NeedsRestart: the tool is on no PATH this code can see.
        return new ExecutableStatus();
      }

      // Linked, so either the caller's token or the Timeout bound stops the run.
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
      timeout.CancelAfter(Timeout);

      try
      {
        CliCommandResult result = await CliCommand.RunAsync(path, new[] { "--version" }, timeout.Token).ConfigureAwait(false);
        string version = parseVersion(result.Stdout);

        // It needs both exit code 0 and a recognised version. A tool that exits 0 with unexpected
        // output is still reported as unusable.
        if (result.ExitCode == 0 && version != null)
          return new ExecutableStatus { Usable = true, Path = path, Version = version };

        // The message prefers stderr, then stdout, then fixed text, so it is never blank.
        return new ExecutableStatus
        {
          Path = path,
          Error = UiText.Say(
            $"'{path} --version' ha risposto con codice {result.ExitCode}: {FirstLine(result.Stderr) ?? FirstLine(result.Stdout) ?? "nessuna uscita"}",
            $"'{path} --version' answered with code {result.ExitCode}: {FirstLine(result.Stderr) ?? FirstLine(result.Stdout) ?? "no output"}")
        };
      }
      catch (OperationCanceledException) when (!ct.IsCancellationRequested)
      {
        // Only the Timeout cancellation lands here. A cancellation by the caller's own token
        // propagates to the caller.
        return new ExecutableStatus
        {
          Path = path,
          Error = UiText.Say(
            $"'{path} --version' non ha risposto entro {Timeout.TotalSeconds:0} secondi.",
            $"'{path} --version' did not answer within {Timeout.TotalSeconds:0} seconds.")
        };
      }
    }

    static string FirstLine(string text)
    {
      // Trimming before the split keeps a leading blank line from hiding the text. The second Trim
      // removes the \r of Windows line ends.
      string line = (text ?? string.Empty).Trim().Split('\n')[0].Trim();
      return line.Length == 0 ? null : line;
    }
  }
}
