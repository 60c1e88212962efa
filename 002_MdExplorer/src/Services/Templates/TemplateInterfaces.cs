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
