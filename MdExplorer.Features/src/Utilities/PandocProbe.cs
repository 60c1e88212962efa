/*
 * Checks that pandoc is installed and answers, by passing the platform's executable name and a
 * version parser to the shared executable probe.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Utilities
{
  public static class PandocProbe
  {
    static readonly Regex VersionLine = new Regex(
      @"^pandoc(?:\.exe)?\s+(\d+(?:\.\d+)+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);

    public static string ExecutableName => OperatingSystem.IsWindows() ? "pandoc.exe" : "pandoc";

    public static string FindOnPath(string pathValue, string executableName) => ExecutableProbe.FindOnPath(pathValue, executableName);

    public static Task<ExecutableStatus> ProbeAsync(CancellationToken ct) =>
      ExecutableProbe.ProbeAsync(ExecutableName, ParseVersion, ct);

    /// <summary>The first line of <c>pandoc --version</c> is "pandoc 3.9.0.2".</summary>
    public static string ParseVersion(string stdout)
    {
      var match = VersionLine.Match(stdout ?? string.Empty);
      return match.Success ? match.Groups[1].Value : null;
    }
  }
}
