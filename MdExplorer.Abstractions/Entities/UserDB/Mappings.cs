/*
 * Holds the NHibernate by-code mappings for the user database entities, one class per entity,
 * which UserSettingsDatabase finds by their Map suffix and namespace. Every id is a Guid that
 * NHibernate's GuidComb generator fills in on save, so callers set no key. The lengths set here go
 * into the column definitions of the generated schema, and properties without one keep
 * NHibernate's default string length.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace MdExplorer.Abstractions.Entities.UserDB;

public class SettingMap : ClassMapping<Setting>
{
    public SettingMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        Property(x => x.Name);
        Property(x => x.Description);
        Property(x => x.ValueInt);
        Property(x => x.ValueString, m => m.Length(100000));
        Property(x => x.ValueDateTime);
    }
}

public class ProjectMap : ClassMapping<Project>
{
    public ProjectMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        Property(x => x.Name);
        Property(x => x.Path);
    }
}

public class ProjectRedmineSettingsMap : ClassMapping<ProjectRedmineSettings>
{
    public ProjectRedmineSettingsMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        // The Project reference is stored as a ProjectId column holding the project's Id; as a
        // many-to-one with no uniqueness set, several rows may point to the same project.
        ManyToOne(x => x.Project, m => m.Column("ProjectId"));
        Property(x => x.Enabled);
        Property(x => x.ApiKeyEncrypted, m => m.Length(10000));
        Property(x => x.LastTestedAt);
        Property(x => x.LastTestSuccess);
    }
}

public class CodeRootBindingMap : ClassMapping<CodeRootBinding>
{
    public CodeRootBindingMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        // The project is named by its path string rather than by a Project row id, so nothing in
        // the schema ties these rows to the Project table.
        Property(x => x.ProjectPath);
        Property(x => x.Alias);
        Property(x => x.LocalPath);
        Property(x => x.BoundAt);
    }
}

public class ChatThreadMap : ClassMapping<ChatThread>
{
    public ChatThreadMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        Property(x => x.ProjectPath);
        Property(x => x.FilePath);
        Property(x => x.Engine);
        Property(x => x.ModelId);
        Property(x => x.EngineSessionId);
        Property(x => x.Title);
        Property(x => x.Detail, m => m.Length(100000));
        Property(x => x.StartedAt);
        Property(x => x.LastActivityAt);
    }
}

public class ChatThreadPointMap : ClassMapping<ChatThreadPoint>
{
    public ChatThreadPointMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        // ThreadId is mapped as a plain Guid column, not a reference, so the generated schema has
        // no foreign key from points to ChatThread rows; ChatLearning maps its ThreadId the same
        // way.
        Property(x => x.ThreadId);
        Property(x => x.ProjectPath);
        Property(x => x.Point);
        Property(x => x.Branch);
        Property(x => x.HeadSha);
        Property(x => x.At);
    }
}

public class ChatLearningMap : ClassMapping<ChatLearning>
{
    public ChatLearningMap()
    {
        Id(x => x.Id, m => m.Generator(Generators.GuidComb));
        Property(x => x.ThreadId);
        Property(x => x.ProjectPath);
        Property(x => x.Action);
        Property(x => x.Skill);
        Property(x => x.Why, m => m.Length(100000));
        Property(x => x.Evidence, m => m.Length(100000));
        Property(x => x.Content, m => m.Length(1000000));
        Property(x => x.TargetPath);
        Property(x => x.Outcome);
        Property(x => x.CreatedAt);
        Property(x => x.DecidedAt);
        Property(x => x.WrittenVersion);
    }
}
