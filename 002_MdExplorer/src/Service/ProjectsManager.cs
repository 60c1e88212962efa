using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;

namespace MdExplorer.Service;

/// <summary>
/// What the program knows of its projects and of the programs it starts for them.
/// </summary>
public static class ProjectsManager
{
    private const string McpGroupsSetting = "McpGroups";

    /// <summary>The MCP tool groups turned on for a project, comma-separated (the MCP server's
    /// <c>--groups</c>); null when none is on.</summary>
    public static string? McpGroupsArgument(IUserSettingsDB db, string projectPath)
        => FindGroups(db, projectPath)?.ValueString;

    /// <summary>Turns a group of MCP tools on for the project. Gives the new groups argument, or
    /// null when the group was already on.</summary>
    public static string? TurnOnMcpGroup(IUserSettingsDB db, string projectPath, string group)
    {
        db.BeginTransaction();
        try
        {
            var row = FindGroups(db, projectPath);
            var groups = (row?.ValueString ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (groups.Contains(group, StringComparer.Ordinal))
            {
                db.Commit();
                return null;
            }
            groups.Add(group);
            row ??= new Setting { Name = GroupsName(projectPath), Description = projectPath };
            row.ValueString = string.Join(",", groups);
            db.GetDal<Setting>().Save(row);
            db.Commit();
            return row.ValueString;
        }
        catch
        {
            db.Rollback();
            throw;
        }
    }

    /// <summary>Writes the MCP server with the project's groups into the agents' configuration.</summary>
    public static void RefreshMcpRegistration(string projectPath, string mcpGroupsArgument)
        => throw new InvalidOperationException(UiText.Say(
            $"Registrazione MCP di {projectPath} ({mcpGroupsArgument}) non disponibile: manca la configurazione di Codex.",
            $"MCP registration of {projectPath} ({mcpGroupsArgument}) is not available: the Codex setup is missing."));

    private static string GroupsName(string projectPath)
        => McpGroupsSetting + ":" + Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar);

    private static Setting? FindGroups(IUserSettingsDB db, string projectPath)
    {
        var name = GroupsName(projectPath);
        return db.GetDal<Setting>().GetList().Where(s => s.Name == name).ToList().FirstOrDefault();
    }
}
