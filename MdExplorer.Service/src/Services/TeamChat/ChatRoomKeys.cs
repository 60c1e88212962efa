using System.Collections.Concurrent;
using MdExplorer.Features.Federation;
using MdExplorer.Services.Models;

namespace MdExplorer.Services.TeamChat;

/// <summary>Chiave di una stanza TeamChat cifrata.</summary>
public sealed class ChatRoomKey
{
    public string RoomId { get; init; } = null!;
    public string ProjectPath { get; init; } = null!;
    /// <summary>
    /// JoinToken is recomputed from this secret and RoomId on every read.
    /// </summary>
    public string RoomSecret { get; init; } = null!;

    /// <summary>Il token d'ingresso della stanza, derivato dal segreto e dall'id.</summary>
    public string JoinToken => FederationCrypto.DeriveJoinToken(RoomSecret, RoomId);
}

/// <summary>
/// Le chiavi in RAM, per stanza: finché una stanza non è registrata qui, i suoi
/// messaggi restano illeggibili su questa installazione.
/// </summary>
public sealed class ChatRoomKeys : IChatRoomKeys
{
    /// <summary>
    /// Keys live only in memory, so after a restart every room needs Register again.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChatRoomKey> _keys = new();

    public void Register(string roomId, string projectPath, string roomSecret)
        => _keys[roomId] = new ChatRoomKey { RoomId = roomId, ProjectPath = projectPath, RoomSecret = roomSecret };

    public ChatRoomKey? Find(string? roomId)
        => roomId is not null && _keys.TryGetValue(roomId, out var k) ? k : null;
}
