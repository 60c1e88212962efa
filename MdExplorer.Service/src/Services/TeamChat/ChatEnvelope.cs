using System.Text.Json;
using MdExplorer.Features.Federation;
using MdExplorer.Features.Services;
using MdExplorer.Hubs;

namespace MdExplorer.Services.TeamChat;

/// <summary>
/// Chiusura dei dati di una CONVERSAZIONE alla partenza e apertura al ritorno.
///
/// La chiusura passa per <see cref="FederationCrypto"/>, con il segreto e l'id
/// della stanza: il testo e il mittente di un messaggio, e il nome e l'email di
/// chi partecipa, viaggiano dentro un unico cifrato.
/// </summary>
public static class ChatEnvelope
{
    /// <summary>Ciò che legge il gestore a cui il messaggio non si lascia aprire.</summary>
    public static string Unreadable => UiText.Say(
        "🔒 Messaggio non leggibile: è stato scritto con un altro segreto del progetto.",
        "🔒 Unreadable message: it was written with a different project secret.");

    /// <summary>
    /// Il messaggio alla partenza: testo, nome ed email del mittente chiusi in
    /// un unico cifrato.
    /// </summary>
    public static string Seal(ChatRoomKey key, ChatMessageDto message)
    {
        var body = FederationCrypto.EncryptChat(key.RoomSecret, key.RoomId, JsonSerializer.Serialize(new Sealed
        {
            Content = message.Content,
            SenderName = message.SenderName,
            SenderEmail = message.SenderEmail,
        }, Json));

        return body;
    }

    /// <summary>
    /// Mutates and returns the same instance.
    /// </summary>
    public static ChatMessageDto Open(ChatRoomKey key, ChatMessageDto message)
    {
        // Null, or content that is not an envelope, is returned unchanged, so plain messages pass
        // through.
        if (message is null || !FederationCrypto.IsChatEnvelope(message.Content)) return message!;
        try
        {
            // A missing key is thrown inside the try so that it ends in the same "unreadable"
            // placeholder as a wrong secret, not in an error for the caller.
            if (key is null)
                throw new FederationCryptoException(UiText.Say("nessuna chiave per la stanza", "no key for the room"));

            var sealed_ = JsonSerializer.Deserialize<Sealed>(
                FederationCrypto.DecryptChat(key.RoomSecret, key.RoomId, message.Content), Json);
            // A payload that deserializes to null gives empty strings, not the unreadable notice.
            message.Content = sealed_?.Content ?? "";
            message.SenderName = sealed_?.SenderName ?? "";
            message.SenderEmail = sealed_?.SenderEmail ?? "";
            return message;
        }
        catch (Exception ex) when (ex is FederationCryptoException or JsonException)
        {
            // Only crypto and JSON failures land here; any other exception reaches the caller.
            message.Content = Unreadable;
            message.SenderName = "?";
            message.SenderEmail = "";
            return message;
        }
    }

    /// <summary>
    /// Seal and Open must share these camelCase options, or payloads sealed earlier no longer map
    /// onto the fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private sealed class Sealed
    {
        public string? Content { get; set; }
        public string? SenderName { get; set; }
        public string? SenderEmail { get; set; }
    }

    /// <summary>
    /// Il mittente alla partenza: al posto dell'email il suo pseudonimo nella
    /// stanza, al posto del nome il cifrato di id, nome ed email; l'id resta vuoto.
    /// </summary>
    public static (string UserEmail, string UserName, string UserId) SealUser(
        ChatRoomKey key, ChatUserInfo user)
        => (
            UserEmail: FederationCrypto.ChatPseudonym(key.RoomSecret, key.RoomId, user.UserEmail),
            UserName: FederationCrypto.EncryptChat(key.RoomSecret, key.RoomId,
                JsonSerializer.Serialize(new SealedUser
                {
                    UserId = user.UserId,
                    UserName = user.UserName,
                    UserEmail = user.UserEmail,
                }, Json)),
            UserId: ""
        );

    public static ChatUserInfo OpenUser(ChatRoomKey key, ChatUserInfo user)
    {
        if (user is null || !FederationCrypto.IsChatEnvelope(user.UserName)) return user!;
        try
        {
            if (key is null)
                throw new FederationCryptoException(UiText.Say("nessuna chiave per la stanza", "no key for the room"));

            var s = JsonSerializer.Deserialize<SealedUser>(
                FederationCrypto.DecryptChat(key.RoomSecret, key.RoomId, user.UserName), Json);
            // When the sealed payload has no id, the incoming UserId is kept, while name and email
            // become empty.
            user.UserId = s?.UserId ?? user.UserId;
            user.UserName = s?.UserName ?? "";
            user.UserEmail = s?.UserEmail ?? "";
            return user;
        }
        catch (Exception ex) when (ex is FederationCryptoException or JsonException)
        {
            // On failure the UserId is left as received; only name and email are replaced.
            user.UserName = "?";
            user.UserEmail = "";
            return user;
        }
    }

    private sealed class SealedUser
    {
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public string? UserEmail { get; set; }
    }
}
