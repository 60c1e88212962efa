namespace MdExplorer.Services.Templates;

/// <summary>The template showcase: what a template repository is, and the decks to show for it.</summary>
public interface ITemplateShowcase
{
    Task<TemplateShowcaseEntry> DescribeAsync(string url, string language, CancellationToken ct = default);
    string? FileOf(string key, string path);
    string StandInDeck(string key, string language);
    string EmptyProjectDeck(string language);
    string AgentCityDeck(string language);
}

/// <summary>A project made from a template repository, and the methods added to it later.</summary>
public interface IProjectTemplateCreator
{
    Task<TemplateCreateOutcome> CreateAsync(TemplateCreateRequest request, CancellationToken ct = default);
    Task<TemplateAddOutcome> AddMethodAsync(TemplateAddRequest request, CancellationToken ct = default);
}

/// <summary>The theory of a template the project already has.</summary>
public interface IProjectTemplateTheory
{
    Task<TemplateAddOutcome> AddTheoryAsync(TemplateTheoryRequest request, CancellationToken ct = default);
}

/// <summary>The new versions of a project's templates: listed, applied, or the template left behind.</summary>
public interface IProjectTemplateUpdates
{
    Task<IReadOnlyList<TemplateUpdateInfo>> UpdatesAsync(string projectPath, bool fetch, string mdeVersion, CancellationToken ct = default);
    Task<TemplateUpdateOutcome> UpdateAsync(TemplateUpdateRequest request, CancellationToken ct = default);
    Task<string> DetachAsync(string projectPath, string id, CancellationToken ct = default);
}

/// <summary>The agent city turned on in a project that exists.</summary>
public interface IProjectAgentCity
{
    Task<IReadOnlyList<string>> EnableAgentCityAsync(string projectPath, string language, bool withGuide, CancellationToken ct = default);
}
