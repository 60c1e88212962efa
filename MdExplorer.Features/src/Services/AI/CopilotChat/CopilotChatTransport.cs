namespace MdExplorer.Features.Services.AI.CopilotChat;

/// <summary>The transports a Copilot chat session is built on: the CLI's ACP mode or the SDK.</summary>
public enum CopilotChatTransport
{
	Acp,
	Sdk
}
