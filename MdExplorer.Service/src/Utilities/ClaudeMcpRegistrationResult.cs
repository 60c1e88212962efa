/*
 * Holds the outcome of a Claude MCP registration together with a message.
 */
namespace MdExplorer.Utilities;

/// <summary>
/// As a positional record, two results are equal when both Outcome and Message match.
/// </summary>
public sealed record ClaudeMcpRegistrationResult(ClaudeMcpRegistrationOutcome Outcome, string Message);
