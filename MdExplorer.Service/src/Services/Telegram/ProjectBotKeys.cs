namespace MdExplorer.Services.Telegram;

/// <summary>
/// The project bot's keys, kept in the project's <c>.mde-keys.yml</c>.
/// </summary>
public sealed record ProjectBotKeys(string Token, string BotUsername, long ChannelId, string? ChannelTitle);
