using MdExplorer.Utilities;

namespace MdExplorer.Service.Models;

public partial class DevelopmentConfig
{
    /// <summary>The project's Redmine server and the Redmine projects MDE reads and writes.</summary>
    public RedmineConfig? Redmine { get; set; }
}

/// <summary>The <c>redmine</c> section: the server's address, its projects (identifier or id) and the
/// text formatting the server uses. The API key is not here: each user keeps their own.</summary>
public class RedmineConfig
{
    /// <summary>The formats Redmine writes text in.</summary>
    public static IReadOnlyList<string> TextFormats { get; } = ["markdown", "textile"];

    public string? BaseUrl { get; set; }
    public List<string>? Projects { get; set; }
    public string? TextFormatting { get; set; }
}

/// <summary>Reads and writes the <c>redmine</c> section of a project's <c>.development.yml</c>, leaving
/// the other sections as they are.</summary>
public static class RedmineConfigFile
{
    /// <summary>The section, null when the file or the section is missing; a file that is not the
    /// model's YAML throws InvalidOperationException.</summary>
    public static RedmineConfig? Read(string projectPath)
    {
        var file = DevelopmentConfigFile.PathIn(projectPath);
        return File.Exists(file) ? DevelopmentConfigFile.Config(file).Redmine : null;
    }

    /// <summary>Sets the section (null takes it out) and writes the file through MdeRepoWriter.</summary>
    public static void Write(string projectPath, RedmineConfig? config)
    {
        var file = DevelopmentConfigFile.PathIn(projectPath);
        if (!File.Exists(file) && config == null) return;
        var all = File.Exists(file) ? DevelopmentConfigFile.Config(file) : new DevelopmentConfig();
        all.Redmine = config;
        MdeRepoWriter.WriteDevelopmentConfig(file, all, new MdeWhy("aggiornate le impostazioni di Redmine", "Redmine settings updated"));
    }
}
