namespace MdExplorer.Features.Services.AI.CopilotChat;

using System.Linq;

/// <summary>
/// A persistent, multi-turn Copilot conversation.
/// </summary>
public interface ICopilotChatSession : IAsyncDisposable
{
	/// <summary>
	/// Profile key the session was configured with; <c>null</c> by default.
	/// </summary>
	string? ProfileKey => null;

	/// <summary>
	/// Joined key of the extra external folders the session was configured with; <c>""</c> by
	/// default.
	/// </summary>
	string ExtraRootsKey => string.Empty;

	/// <summary>
	/// Joined key of a session's root set, one root per line. <c>null</c> yields the empty key.
	/// </summary>
	static string RootsKey (IReadOnlyList<string>? roots) =>
		roots is null ? string.Empty : string.Join ("\n", roots);

	/// <summary>
	/// Per-session web access switch. By default the setter is ignored and the value reads
	/// <c>false</c>.
	/// </summary>
	bool WebAccess { get => false; set { } }

	/// <summary>Which transport this session is built on.</summary>
	CopilotChatTransport Transport { get; }

	/// <summary>
	/// Copilot session id.
	/// </summary>
	string SessionId { get; }

	/// <summary>
	/// Working directory the session was created under.
	/// </summary>
	string WorkingDirectory { get; }

	/// <summary>
	/// Model the session was created with, or <c>null</c> when no model was requested.
	/// </summary>
	string? ModelId { get; }

	/// <summary>
	/// <c>true</c> while the underlying session is still usable.
	/// </summary>
	bool IsAlive { get; }

	/// <summary>
	/// UTC instant the session was last used.
	/// </summary>
	DateTime LastUsedUtc { get; }

	/// <summary>
	/// Model actually answering, as the transport reported it; <c>null</c> when unobserved.
	/// </summary>
	string? AnsweredModel { get; }

	/// <summary>
	/// <c>true</c> when the transport can switch the model on the live session without
	/// recreating it.
	/// </summary>
	bool CanSwitchModelLive { get; }

	/// <summary>
	/// Start the underlying session and assign a <see cref="SessionId"/>.
	/// </summary>
	Task StartAsync (CancellationToken ct = default);

	/// <summary>
	/// Switch the model on the live session to <paramref name="modelId"/>.
	/// </summary>
	Task SetModelAsync (string modelId, CancellationToken ct = default);

	/// <summary>
	/// Stream kind-tagged chunks for the assistant's reply to <paramref name="text"/>, advancing
	/// the session's internal turn state.
	/// </summary>
	IAsyncEnumerable<CopilotChatChunk> PromptAsync (string text, CancellationToken ct = default);

	/// <summary>
	/// Cancel the in-flight prompt turn, if any.
	/// </summary>
	Task CancelAsync (CancellationToken ct = default);

	/// <summary>
	/// Query current plan/quota and context usage.
	/// </summary>
	Task<CopilotUsageSnapshot> GetUsageAsync (CancellationToken ct = default);
}
