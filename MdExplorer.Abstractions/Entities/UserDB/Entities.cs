namespace MdExplorer.Abstractions.Entities.UserDB;

/// One named user setting.
public class Setting
{
    public virtual Guid Id { get; set; }
    public virtual string Name { get; set; }
    public virtual string Description { get; set; }
    public virtual int? ValueInt { get; set; }
    public virtual string ValueString { get; set; }
    public virtual DateTime? ValueDateTime { get; set; }
}

/// A registered project folder.
public class Project
{
    public virtual Guid Id { get; set; }
    public virtual string Name { get; set; }
    public virtual string Path { get; set; }
}

/// A project's Redmine switch and its encrypted API key.
public class ProjectRedmineSettings
{
    public virtual Guid Id { get; set; }
    public virtual Project Project { get; set; }
    public virtual bool Enabled { get; set; }
    public virtual string ApiKeyEncrypted { get; set; }
    public virtual DateTime? LastTestedAt { get; set; }
    public virtual bool? LastTestSuccess { get; set; }
}

/// Where a code root alias of a project lives on this machine.
public class CodeRootBinding
{
    public virtual Guid Id { get; set; }
    public virtual string ProjectPath { get; set; }
    public virtual string Alias { get; set; }
    public virtual string LocalPath { get; set; }
    public virtual DateTime BoundAt { get; set; }
}

/// One recorded chat; its events are in the file FilePath names.
public class ChatThread
{
    public virtual Guid Id { get; set; }
    public virtual string ProjectPath { get; set; }
    public virtual string FilePath { get; set; }
    public virtual string Engine { get; set; }
    public virtual string ModelId { get; set; }
    public virtual string EngineSessionId { get; set; }
    public virtual string Title { get; set; }
    public virtual string Detail { get; set; }
    public virtual DateTime StartedAt { get; set; }
    public virtual DateTime LastActivityAt { get; set; }
}

/// A point of a chat: where the repository stood at one of its turns.
public class ChatThreadPoint
{
    public virtual Guid Id { get; set; }
    public virtual Guid ThreadId { get; set; }
    public virtual string ProjectPath { get; set; }
    public virtual string Point { get; set; }
    public virtual string Branch { get; set; }
    public virtual string HeadSha { get; set; }
    public virtual DateTime At { get; set; }
}

/// A skill proposal learned from a chat, and what the user decided.
public class ChatLearning
{
    public virtual Guid Id { get; set; }
    public virtual Guid ThreadId { get; set; }
    public virtual string ProjectPath { get; set; }
    public virtual string Action { get; set; }
    public virtual string Skill { get; set; }
    public virtual string Why { get; set; }
    public virtual string Evidence { get; set; }
    public virtual string Content { get; set; }
    public virtual string TargetPath { get; set; }
    public virtual string Outcome { get; set; }
    public virtual DateTime CreatedAt { get; set; }
    public virtual DateTime? DecidedAt { get; set; }
    public virtual int? WrittenVersion { get; set; }
}

/// Named by the agent-run contracts only.
public class AgentMergeRequest { }

/// Named by the agent-run contracts only.
public class AgentMessage { }
