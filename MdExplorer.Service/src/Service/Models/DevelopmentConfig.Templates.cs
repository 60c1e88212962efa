namespace MdExplorer.Service.Models;

/// <summary>The sections of <c>.development.yml</c> that templates and the agent city write.</summary>
public partial class DevelopmentConfig
{
    /// <summary>The templates the project was made from or took in, one row each, written by MDE.</summary>
    public List<ProjectTemplateConfig>? Templates { get; set; }

    public AgentCityConfig? AgentCity { get; set; }
}

/// <summary>A template of the project: where it comes from, in which language and version; a detached
/// template keeps the day it was left and gets no more updates.</summary>
public class ProjectTemplateConfig
{
    public string Id { get; set; }
    public string Url { get; set; }
    /// <summary>null for a method, else project or foundation.</summary>
    public string? Kind { get; set; }
    public string Language { get; set; }
    public bool? Example { get; set; }
    public bool? Theory { get; set; }
    public string Version { get; set; }
    public string? Detached { get; set; }
}

/// <summary>The agent city: on or off, its folder, the responsibilities document, the workflows and the
/// secret of the project's chat room.</summary>
public class AgentCityConfig
{
    public bool Enabled { get; set; }
    public string? Folder { get; set; }
    public string? OwnershipDoc { get; set; }
    public List<string>? WorkflowDocs { get; set; }
    public string? RoomSecret { get; set; }
}
