namespace MdExplorer.Features.Configuration.Models;

/// <summary>
/// Behavioural toggles for GitHub mode.
/// </summary>
public class GitHubCompatibilityOptions
{
    /// <summary>
    /// By default, interactive content is stripped and emoji are kept, but images are not embedded.
    /// </summary>
    public bool StripInteractive { get; set; } = true;
    public bool PreserveEmoji { get; set; } = true;
    public bool EmbedImages { get; set; } = false;
}
