using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Service.Models;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Utilities;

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

    /// <summary>Turns the "code" group of MCP tools on for the project (see <see cref="TurnOnMcpGroup"/>).</summary>
    public static string? TurnOnCodeMcpGroup(IUserSettingsDB db, string projectPath)
        => TurnOnMcpGroup(db, projectPath, "code");

    /// <summary>The engine that writes the project's code descriptions, the model chosen for them (null: the
    /// engine's default) and the model of the project's own tab (null: none chosen). A project with no engine
    /// is an <see cref="InvalidOperationException"/>.</summary>
    public static (MarkAgentEngine Engine, string? Model, string? TabModel) CodeDescriptionChoice(IUserSettingsDB db, string projectPath)
    {
        var engine = MarkAgentEngines.Of(projectPath) ?? throw new InvalidOperationException(MdExplorer.Features.Services.UiText.Say(
            "Il progetto non ha un motore: sceglilo nel .development.yml (harness: target).",
            "The project has no engine: choose it in .development.yml (harness: target)."));
        return (engine, Find(db, CodeDescriptionModelName(projectPath))?.ValueString, null);
    }

    /// <summary>The engine and the model (null: the engine's default) that write the project's code descriptions.</summary>
    public static (MarkAgentEngine Engine, string? Model) CodeDescriptionEngine(IUserSettingsDB db, string projectPath)
    {
        var (engine, model, _) = CodeDescriptionChoice(db, projectPath);
        return (engine, model);
    }

    /// <summary>The project's engine and the model of its own tab (null: the engine's default). A project with no
    /// engine is an <see cref="InvalidOperationException"/>.</summary>
    public static (MarkAgentEngine Engine, string? Model) ProjectEngine(IUserSettingsDB db, string projectPath)
    {
        var (engine, _, tabModel) = CodeDescriptionChoice(db, projectPath);
        return (engine, tabModel);
    }

    /// <summary>Saves the model of the project's code descriptions; a blank one removes the choice.</summary>
    public static void SaveCodeDescriptionModel(IUserSettingsDB db, string projectPath, string? model)
    {
        db.BeginTransaction();
        try
        {
            var name = CodeDescriptionModelName(projectPath);
            var row = Find(db, name);
            if (string.IsNullOrWhiteSpace(model))
            {
                if (row != null) db.GetDal<Setting>().Delete(row);
            }
            else
            {
                row ??= new Setting { Name = name, Description = projectPath };
                row.ValueString = model.Trim();
                db.GetDal<Setting>().Save(row);
            }
            db.Commit();
        }
        catch
        {
            db.Rollback();
            throw;
        }
    }

    private static string CodeDescriptionModelName(string projectPath)
        => "CodeDescriptionModel:" + Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar);

    private static Setting? Find(IUserSettingsDB db, string name)
        => db.GetDal<Setting>().GetList().Where(s => s.Name == name).ToList().FirstOrDefault();

    /// <summary>Writes the MCP server with the project's groups into the user's Codex configuration.</summary>
    public static void RefreshMcpRegistration(string projectPath, string mcpGroupsArgument)
        => CodexMcp.RegisterInstallationForUser(mcpGroupsArgument);

    private static string GroupsName(string projectPath)
        => McpGroupsSetting + ":" + Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar);

    private static Setting? FindGroups(IUserSettingsDB db, string projectPath)
    {
        var name = GroupsName(projectPath);
        return db.GetDal<Setting>().GetList().Where(s => s.Name == name).ToList().FirstOrDefault();
    }

    private static string McpExecutableName => OperatingSystem.IsWindows() ? "MdExplorer.Mcp.exe" : "MdExplorer.Mcp";

    /// <summary>
    /// The MCP server's executable, in the <c>mcp</c> folder of the installation (the MCP project builds
    /// into the service's output there). Null when it is not there.
    /// </summary>
    public static string? ResolveMcpExecutable(string baseDirectory)
    {
        var installed = Path.Combine(baseDirectory, "mcp", McpExecutableName);
        return File.Exists(installed) ? installed : null;
    }

    /// <summary>The entries MDE keeps out of a project's repository: the folder of what it makes for this machine.</summary>
    private static readonly string[] GitignoreEntries = [".md/"];

    /// <summary>Adds MDE's entries that the project's <c>.gitignore</c> lacks, making the file when there is none.</summary>
    public static void EnsureGitignoreEntries(string projectPath)
    {
        var file = Path.Combine(projectPath, ".gitignore");
        var text = File.Exists(file) ? File.ReadAllText(file) : "";
        var lines = text.Split('\n').Select(l => l.Trim()).ToHashSet();
        var missing = GitignoreEntries.Where(e => !lines.Contains(e)).ToList();
        if (missing.Count == 0 && File.Exists(file)) return;
        File.WriteAllText(file, text + (text.Length == 0 || text.EndsWith('\n') ? "" : "\n") + string.Concat(missing.Select(e => e + "\n")));
    }

    /// <summary>
    /// Readies a project just checked out from its template: MDE's <c>.gitignore</c> entries, and in
    /// <c>.development.yml</c> the engine asked for, else the one the template names, else none.
    /// <c>EngineChosen</c> says the engine was asked for.
    /// </summary>
    public static (HarnessTarget Harness, bool EngineChosen) PrepareTemplateProject(string projectPath, HarnessTarget? requested)
    {
        EnsureGitignoreEntries(projectPath);
        var file = DevelopmentConfigFile.PathIn(projectPath);
        var config = File.Exists(file) ? DevelopmentConfigFile.Config(file) : new DevelopmentConfig();
        var harness = requested ?? HarnessSettings.Read(projectPath) ?? HarnessTarget.None;
        (config.Harness ??= new()).Target = HarnessSettings.IdOf(harness);
        MdeRepoWriter.WriteDevelopmentConfig(file, config, new MdeWhy("il motore del progetto", "the project's engine"));
        return (harness, requested is not null);
    }

    /// <summary>Whether the project's code graph goes into Fuseki on this machine (its per-project load setting).</summary>
    public static bool IsFusekiEnabled(IServiceProvider services, string projectPath)
        => ActivatorUtilities.GetServiceOrCreateInstance<CodeGraphAutoScanPreference>(services).IsLoadEnabled(projectPath);
}
