using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Templates;
using MdExplorer.Service.Models;
using MdExplorer.Utilities;
using System.Text.Json;

namespace MdExplorer.Services.Telegram;

/// <summary>State of the project channel — derived, never stored (§2). Only <see cref="State"/> is
/// status; the rest is guidance (§2.4).</summary>
public sealed record ProjectBotStatus(
    string State,
    string? BotUsername,
    string? ChannelTitle,
    string Subscription,
    string SetupState,
    string? ChannelLink,
    bool NotPublished,
    string? Error);

/// <summary>What the machine knows about a wired project, checked before the name is reserved.</summary>
public sealed record ProjectBotPreflight(bool PublicRepository, string? Origin);
