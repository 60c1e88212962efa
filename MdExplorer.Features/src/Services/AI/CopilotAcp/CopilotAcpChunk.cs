/*
 * Immutable value pairing a text fragment with a kind tag, so streamed output can keep message
 * text apart from thinking text.
 */
namespace MdExplorer.Features.Services.AI.CopilotAcp;

using Newtonsoft.Json;
using System.Linq.Expressions;
using MdExplorer.Features.Services.AI.CopilotAcp;
using MdExplorer.Features.Services.AI.CopilotChat;

public readonly struct CopilotAcpChunk
{
	/// <summary>
	/// The kind is stored as given and is not checked against the constants below.
	/// </summary>
	public CopilotAcpChunk (string kind, string text)
	{
		this.Kind = kind;
		this.Text = text;
	}

	public const string KindMessage = "message";
	public const string KindThinking = "thinking";

	public string Kind { get; }
	public string Text { get; }
}
