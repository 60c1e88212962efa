using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MdExplorer.Service.Models;
using MdExplorer.Utilities;
using System.Text.Json;

namespace MdExplorer.Services.Telegram;

/// <summary>State of the project channel — derived, never stored (§2). Only <see cref="State"/> is
/// status; the rest is guidance (§2.4).</summary>
public sealed class ProjectBotStatus(
    string state,
    string? botUsername = null,
    string? channelTitle = null,
    long? channelId = null,
    string? channelLink = null,
    bool notPublished = false,
    string? error = null)
{
    public string State { get; } = state;
    public string? BotUsername { get; } = botUsername;
    public string? ChannelTitle { get; } = channelTitle;
    public long? ChannelId { get; } = channelId;
    public string? ChannelLink { get; } = channelLink;
    public bool NotPublished { get; } = notPublished;
    public string? Error { get; } = error;
}

/// <summary>The values of <see cref="ProjectBotStatus.State"/>.</summary>
public static class ProjectBotState
{
    public const string Ready = "ready";
    public const string AwaitingChannel = "awaiting-channel";
    public const string NotCreated = "not-created";
}

/// <summary>What the machine knows about a wired project, checked before the name is reserved.</summary>
public sealed record ProjectBotPreflight(bool PublicRepository, string? Origin);
