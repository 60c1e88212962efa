/*
 * Holds a compatibility mode name and GitHub options, both with defaults.
 */
using System.Collections.Generic;

namespace MdExplorer.Features.Configuration.Models;

/// <summary>
/// Compatibility-mode settings.
/// </summary>
public class CompatibilityConfig
{
    /// <summary>
    /// Mode names listed here; Mode defaults to the first one.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes =
        new[] { "mdexplorer", "github", "commonmark" };

    public string Mode { get; set; } = "mdexplorer";
    public GitHubCompatibilityOptions GitHubOptions { get; set; } = new();
}
