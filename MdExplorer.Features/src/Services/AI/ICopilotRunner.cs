using System.Collections.Generic;

namespace MdExplorer.Features.Services.AI;

/// <summary>
/// Per-invocation knobs for the Copilot CLI runner.
/// </summary>
public sealed class CopilotInvocation
{
	/// <param name="workingDirectory">
	/// Optional override for the process working directory. When null, the runner
	/// uses the host process cwd.
	/// </param>
	/// <param name="environmentOverrides">
	/// Optional environment-variable overrides applied on top of the inherited
	/// environment. Null or empty keeps the host env verbatim.
	/// </param>
	/// <param name="sessionId">Copilot session id to resume. Null = fresh session.</param>
	/// <param name="deniedTools">Tools to deny in the AI session. Null = no denies.</param>
	/// <param name="allowedTools">Tools to explicitly allow. Null = none.</param>
	/// <param name="disabledMcpServers">MCP server names to disable. Null = none.</param>
	public CopilotInvocation(
		string? workingDirectory,
		IReadOnlyDictionary<string, string>? environmentOverrides = null,
		string? sessionId = null,
		IReadOnlyList<string>? deniedTools = null,
		IReadOnlyList<string>? allowedTools = null,
		IReadOnlyList<string>? disabledMcpServers = null)
	{
		// The collections are stored exactly as passed, with no copy, so later changes made
		// through the caller's own mutable dictionary or list still show up here.
		WorkingDirectory = workingDirectory;
		EnvironmentOverrides = environmentOverrides;
		SessionId = sessionId;
		DeniedTools = deniedTools;
		AllowedTools = allowedTools;
		DisabledMcpServers = disabledMcpServers;
	}

	/// <summary>
	/// Each property is get-only and set once in the constructor; only the referenced collections
	/// can change afterwards.
	/// </summary>
	public string? WorkingDirectory { get; }

	public IReadOnlyDictionary<string, string>? EnvironmentOverrides { get; }

	public string? SessionId { get; }

	public IReadOnlyList<string>? DeniedTools { get; }

	public IReadOnlyList<string>? AllowedTools { get; }

	public IReadOnlyList<string>? DisabledMcpServers { get; }

	/// <summary>Convenience: no working-dir + no env overrides override (uses defaults).</summary>
	public static readonly CopilotInvocation None = new(null, null);
}

/// <summary>
/// Outcome of one run. The constructor checks nothing: text, exit code and error are stored
/// unchanged.
/// </summary>
public sealed class CopilotRunResult
{
	public CopilotRunResult(string text, int exitCode, string error)
	{
		Text = text;
		ExitCode = exitCode;
		Error = error;
	}

	public string Text { get; }

	public int ExitCode { get; }

	public string Error { get; }
}
