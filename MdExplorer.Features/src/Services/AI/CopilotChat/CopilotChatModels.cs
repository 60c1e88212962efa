namespace MdExplorer.Features.Services.AI.CopilotChat;

using MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// Tools is optional and stays null when omitted.
/// </summary>
public sealed record CopilotMcpServer (string Command, IReadOnlyList<string> Args, IReadOnlyDictionary<string,string> Env, IReadOnlyList<string>? Tools = null);

/// <summary>
/// A single quota record.
/// </summary>
public sealed class CopilotQuotaBucket
{
	public string? Type { get; set; }
	public long Entitlement { get; set; }
	public long Used { get; set; }
	public double RemainingPercent { get; set; }
	public bool Unlimited { get; set; }
	public DateTimeOffset? ResetDate { get; set; }
}

public sealed class CopilotUsageSnapshot
{
	public string? QuotaType { get; set; }
	public bool QuotaUnlimited { get; set; }
	public double? QuotaUsedPercent { get; set; }
	public long? QuotaUsed { get; set; }
	public long? QuotaEntitlement { get; set; }
	public DateTimeOffset? QuotaResetDate { get; set; }
	public DateTimeOffset? QuotaAsOf { get; set; }

	/// <summary>Current context-window fill (tokens used in the active session context).</summary>
	public long? ContextTokens { get; set; }
	public long? ContextLimit { get; set; }
	public int? ContextPercent { get; set; }
}

/// <summary>
/// Kind-tagged streamed chunk for a persistent Copilot session — same shape as
/// <c>CopilotAcpChunk</c>, plus an optional tool record.
/// </summary>
public readonly struct CopilotChatChunk
{
	/// <summary>
	/// Leaves Record null. A default-constructed chunk also has null Kind and Text, despite their
	/// non-nullable types.
	/// </summary>
	public CopilotChatChunk (string kind, string text)
	{
		this.Kind = kind;
		this.Text = text;
		this.Record = null;
	}

	/// <summary>
	/// These strings equal the CopilotAcpChunk constants of the same names, so a kind can be copied
	/// between the two chunk types unchanged. Only KindTool has no counterpart there.
	/// </summary>
	public const string KindMessage = "message";
	public const string KindThinking = "thinking";
	public const string KindTool = "tool";

	public string Kind { get; }
	public string Text { get; }

	/// <summary>
	/// Tool record carried by the chunk; <c>null</c> when the chunk was built without one.
	/// </summary>
	public ChatToolRecord? Record { get; }

	public CopilotChatChunk (string kind, string text, ChatToolRecord? record)
	{
		this.Kind = kind;
		this.Text = text;
		this.Record = record;
	}
}
