/*
 * Checks that git is installed and answers, by passing the platform's executable name and a
 * version parser to the shared executable probe.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Utilities
{
  public static class GitProbe
  {
    /// <summary>
    /// Multiline lets ^ match any line start; "git version 2.47.3.windows.2" captures 2.47.3,
    /// because only dot-separated digit groups are taken.
    /// </summary>
    static readonly Regex VersionLine = new Regex(
      @"^git version\s+(\d+(?:\.\d+)+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    public static string ExecutableName => OperatingSystem.IsWindows() ? "git.exe" : "git";

    public static Task<ExecutableStatus> ProbeAsync(CancellationToken ct) =>
      ExecutableProbe.ProbeAsync(ExecutableName, ParseVersion, ct);

    /// <summary>The first line of <c>git --version</c> is "git version 2.47.3.windows.2" (or ".vfs.0...", macOS's clipped build, etc.).</summary>
    public static string ParseVersion(string stdout)
    {
      var match = VersionLine.Match(stdout ?? string.Empty);
      return match.Success ? match.Groups[1].Value : null;
    }
  }
}
