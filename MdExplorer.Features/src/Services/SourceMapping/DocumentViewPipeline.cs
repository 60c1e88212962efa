using Markdig;
using Markdig.Extensions.JiraLinks;
using Markdig.Syntax;

namespace MdExplorer.Features.Services.SourceMapping;

/// <summary>The pipeline MdExplorer renders documents with, including diagrams and the precise source locations
/// this engine exists for.</summary>
public static class DocumentViewPipeline
{
    /// <summary>
    /// A blank or whitespace-only Jira URL leaves Jira links out of the pipeline instead of
    /// failing.
    /// </summary>
    public static MarkdownPipeline Build(string jiraUrl = null)
    {
        var builder = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseDiagrams()
            .UsePipeTables()
            .UsePreciseSourceLocation()
            .UseBootstrap();
        if (!string.IsNullOrWhiteSpace(jiraUrl))
            builder.UseJiraLinks(new JiraLinkOptions(jiraUrl));
        return builder.UseEmojiAndSmiley(true).UseYamlFrontMatter().UseGenericAttributes().Build();
    }
}
