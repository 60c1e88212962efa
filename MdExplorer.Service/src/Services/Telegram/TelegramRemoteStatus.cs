/*
 * Immutable snapshot of the remote Telegram link: state, installation and bot names, owner and
 * last error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MdExplorer.Features.Services;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.Telegram;

public sealed record TelegramRemoteStatus(
    string State,
    string? InstallationName,
    string? BotUsername,
    string? OwnerName,
    string? LastError);
