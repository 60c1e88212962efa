/*
 * Pairs a commit prompt's text with its ChatPoints count, as one immutable record.
 */
namespace MdExplorer.Services;

public record CommitPromptBuild(string Prompt, int ChatPoints);
