// The stand-in's memory (see StandIn.cs): Telegram's users, bots, chats, queued updates and sent messages, the
// manager's pairings, and GitHub's repositories. One lock guards it all.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramStandIn;

sealed class TelegramState(string managerBot, TimeSpan pairingLife)
{
    internal sealed class Bot
    {
        public long Id;
        public string Username = "", Name = "", Token = "", Kind = "";
        public long OwnerId;
        public long NextUpdateId = 1;
        public readonly List<(long Id, string Kind, JsonObject Json)> Updates = [];
        /// Chats the bot is in, by id: the chat's JSON and, for a channel, the bot's membership there.
        public readonly Dictionary<long, (JsonObject Chat, JsonObject? Member)> Chats = [];
        public TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource? Poll;
        public JsonObject User() => new() { ["id"] = Id, ["is_bot"] = true, ["first_name"] = Name, ["username"] = Username };
    }

    sealed class Pairing
    {
        public string Code = "", Secret = "", Action = "", Name = "", State = "waiting-start";
        public RSA Key = null!;
        public DateTimeOffset ExpiresAt;
        public JsonObject? User;
        public Bot? Bot;
        public bool Recovered;
    }

    readonly object _gate = new();
    readonly Dictionary<long, Bot> _bots = [];
    readonly Dictionary<long, JsonObject> _users = [];
    readonly Dictionary<string, Pairing> _pairings = [];
    readonly List<(long ChatId, string Bot, long MessageId, string Text)> _sent = [];
    readonly Dictionary<string, bool> _repositories = new(StringComparer.OrdinalIgnoreCase);
    long _nextBotId = 7_000_000_001, _nextChannelId = -1_001_000_000_001, _nextMessageId = 1;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    // ---- Bot API ----

    public Bot? BotByToken(string token)
    {
        lock (_gate) return _bots.Values.FirstOrDefault(b => b.Token == token);
    }

    public async Task<(int, JsonNode?)> GetUpdatesAsync(Bot b, JsonObject p, CancellationToken aborted)
    {
        var offset = p["offset"]?.GetValue<long>() ?? 0;
        var deadline = DateTimeOffset.UtcNow.AddSeconds(p["timeout"]?.GetValue<int>() ?? 0);
        // The list holds for this call only, and a missing or empty list lets every kind through.
        // Telegram instead keeps the last list it was given and uses it when a later call leaves
        // allowed_updates out.
        var allowed = p["allowed_updates"]?.AsArray().Select(x => x!.GetValue<string>()).ToHashSet();
        // Telegram answers one poll per bot: a newer poll ends the one still waiting.
        var mine = new CancellationTokenSource();
        lock (_gate) { b.Poll?.Cancel(); b.Poll = mine; }
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(aborted, mine.Token);
        try
        {
            while (true)
            {
                Task changed;
                lock (_gate)
                {
                    // An offset confirms every update before it.
                    b.Updates.RemoveAll(u => u.Id < offset);
                    // At most 100 updates are returned whatever limit asks for, whereas Telegram
                    // honours limit from 1 to 100.
                    var ready = b.Updates.Where(u => allowed is not { Count: > 0 } || allowed.Contains(u.Kind)).Take(100)
                        .Select(u => u.Json.DeepClone()).ToArray();
                    if (ready.Length > 0 || DateTimeOffset.UtcNow >= deadline) return (200, new JsonArray(ready));
                    changed = b.Changed.Task;
                }
                try { await changed.WaitAsync(deadline - DateTimeOffset.UtcNow, wait.Token); }
                catch (TimeoutException) { }
            }
        }
        catch (OperationCanceledException) when (mine.IsCancellationRequested)
        {
            return (409, "Conflict: terminated by other getUpdates request; make sure that only one bot instance is running");
        }
        finally
        {
            lock (_gate) if (b.Poll == mine) b.Poll = null;
        }
    }

    public (int, JsonNode?) SendMessage(Bot b, JsonObject p)
    {
        var text = p["text"]?.GetValue<string>();
        // Text of any length is accepted and parse_mode is ignored, so the text is stored and
        // echoed exactly as sent. Telegram refuses text over 4096 characters or markup it cannot
        // parse, and returns the text without its markup.
        if (string.IsNullOrEmpty(text)) return (400, "Bad Request: message text is empty");
        lock (_gate)
        {
            if (Chat(b, p, "can_post_messages") is { } refused) return refused;
            var chat = b.Chats[ChatId(p)].Chat;
            var id = _nextMessageId++;
            _sent.Add((ChatId(p), b.Username, id, text));
            var message = new JsonObject { ["message_id"] = id, ["date"] = Now, ["chat"] = chat.DeepClone(), ["text"] = text };
            if (chat["type"]!.GetValue<string>() == "channel") message["sender_chat"] = chat.DeepClone();
            else message["from"] = b.User();
            return (200, message);
        }
    }

    public (int, JsonNode?) DeleteWebhook(Bot b, JsonObject p)
    {
        if (p["drop_pending_updates"]?.GetValue<bool>() == true)
            lock (_gate) b.Updates.Clear();
        return (200, true);
    }

    public (int, JsonNode?) CreateChatInviteLink(Bot b, JsonObject p)
    {
        lock (_gate)
        {
            if (Chat(b, p, "can_invite_users") is { } refused) return refused;
            var link = new JsonObject
            {
                ["invite_link"] = "https://t.me/+" + Random(16), ["creator"] = b.User(), ["creates_join_request"] = false,
                ["is_primary"] = false, ["is_revoked"] = false,
            };
            // A creates_join_request sent by the caller is ignored here and the link always
            // reports false, whereas Telegram sets it as asked.
            foreach (var key in new[] { "name", "expire_date", "member_limit" })
                if (p[key] is { } value) link[key] = value.DeepClone();
            return (200, link);
        }
    }

    /// Null when the bot may act in the chat of chat_id with the given admin right (in a channel), else the refusal.
    static (int, JsonNode?)? Chat(Bot b, JsonObject p, string right)
    {
        if (!b.Chats.TryGetValue(ChatId(p), out var chat)) return (400, "Bad Request: chat not found");
        if (chat.Chat["type"]!.GetValue<string>() != "channel") return right == "can_invite_users"
            ? (400, "Bad Request: not enough rights to manage chat invite link") : null;
        if (chat.Member?["status"]?.GetValue<string>() != "administrator")
            return (403, "Forbidden: bot is not a member of the channel chat");
        return chat.Member[right]?.GetValue<bool>() == true ? null : (400, "Bad Request: need administrator rights in the channel chat");
    }

    static long ChatId(JsonObject p) =>
        p["chat_id"] is JsonValue v && (v.TryGetValue<long>(out var id) || long.TryParse(v.ToString(), out id)) ? id : 0;

    void Queue(Bot b, string kind, JsonObject payload)
    {
        var id = b.NextUpdateId++;
        b.Updates.Add((id, kind, new JsonObject { ["update_id"] = id, [kind] = payload }));
        var changed = b.Changed;
        b.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
    }

    // ---- the pairing manager ----

    public (int, JsonNode?) OpenPairing(JsonObject p)
    {
        var action = p["action"]?.GetValue<string>();
        if (action is not ("connect" or "regenerate" or "project")) return ManagerError(400, "action must be connect, regenerate or project");
        var name = p[action == "project" ? "projectName" : "installationName"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(name)) return ManagerError(400, action == "project" ? "projectName is missing" : "installationName is missing");
        var key = RSA.Create();
        try { key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p["publicKey"]?.GetValue<string>() ?? ""), out _); }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            key.Dispose();
            return ManagerError(400, "publicKey is not a base64 RSA SubjectPublicKeyInfo");
        }
        var pairing = new Pairing
        {
            Code = Random(12), Secret = Random(32), Action = action, Name = name.Trim(), Key = key,
            ExpiresAt = DateTimeOffset.UtcNow + pairingLife,
        };
        lock (_gate) _pairings[pairing.Code] = pairing;
        return (200, new JsonObject
        {
            ["code"] = pairing.Code, ["pollSecret"] = pairing.Secret, ["link"] = $"https://t.me/{managerBot}?start={pairing.Code}",
            ["expiresAt"] = pairing.ExpiresAt.ToUnixTimeMilliseconds(),
        });
    }

    public (int, JsonNode?) PairingState(string code, string? secret)
    {
        lock (_gate)
        {
            if (Find(code, secret, out var pairing) is { } refused) return refused;
            if (pairing.State == "waiting-start" && pairing.ExpiresAt < DateTimeOffset.UtcNow) pairing.State = "expired";
            var view = new JsonObject { ["state"] = pairing.State, ["recovered"] = pairing.Recovered };
            if (pairing.User is { } user)
                view["telegramUser"] = new JsonObject { ["id"] = user["id"]!.DeepClone(), ["firstName"] = user["first_name"]?.DeepClone(), ["username"] = user["username"]?.DeepClone() };
            if (pairing.Bot is { } bot)
            {
                view["bot"] = new JsonObject { ["id"] = bot.Id, ["username"] = bot.Username };
                view["sealedToken"] = Convert.ToBase64String(pairing.Key.Encrypt(Encoding.UTF8.GetBytes(bot.Token), RSAEncryptionPadding.OaepSHA256));
            }
            return (200, view);
        }
    }

    public (int, JsonNode?) DropPairing(string code, string? secret)
    {
        lock (_gate)
        {
            if (Find(code, secret, out var pairing) is { } refused) return refused;
            _pairings.Remove(code);
            pairing.Key.Dispose();
            return (200, new JsonObject());
        }
    }

    (int, JsonNode?)? Find(string code, string? secret, out Pairing pairing)
    {
        if (!_pairings.TryGetValue(code, out pairing!)) return ManagerError(404, "unknown pairing");
        return pairing.Secret == secret ? null : ManagerError(403, "wrong pairing secret");
    }

    static (int, JsonNode?) ManagerError(int code, string error) => (code, new JsonObject { ["error"] = error });

    /// The user opens the pairing link and presses Start: the manager makes (or finds again) the user's bot.
    public (int, JsonNode?) StartPairing(string code, JsonObject p)
    {
        lock (_gate)
        {
            if (!_pairings.TryGetValue(code, out var pairing)) return ManagerError(404, "unknown pairing");
            if (pairing.State != "waiting-start" || pairing.ExpiresAt < DateTimeOffset.UtcNow)
                return ManagerError(409, "the pairing is not waiting for its start");
            var userId = p["id"]?.GetValue<long>() ?? 0;
            if (userId <= 0) return ManagerError(400, "id is missing");
            var user = _users[userId] = new JsonObject
            {
                ["id"] = userId, ["is_bot"] = false, ["first_name"] = p["firstName"]?.GetValue<string>() ?? "User",
                ["username"] = p["username"]?.GetValue<string>(),
            };
            var kind = pairing.Action == "project" ? "project" : "personal";
            var bot = kind == "personal" ? _bots.Values.FirstOrDefault(b => b.Kind == kind && b.OwnerId == userId && b.Name == pairing.Name) : null;
            pairing.Recovered = bot != null;
            if (bot == null)
            {
                bot = new Bot { Id = _nextBotId++, Name = pairing.Name, Kind = kind, OwnerId = userId, Username = FreeUsername(pairing.Name) };
                _bots[bot.Id] = bot;
            }
            // A new token for a new bot or when asked; the old one stops working.
            if (!pairing.Recovered || pairing.Action == "regenerate") bot.Token = $"{bot.Id}:{Random(35)}";
            // The owner made the bot, so the bot may write to the owner.
            bot.Chats[userId] = (PrivateChat(user), null);
            pairing.User = user;
            pairing.Bot = bot;
            pairing.State = "ready";
            return (200, new JsonObject { ["state"] = pairing.State, ["bot"] = new JsonObject { ["id"] = bot.Id, ["username"] = bot.Username } });
        }
    }

    string FreeUsername(string name)
    {
        var slug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        slug = slug.Length == 0 || !char.IsLetter(slug[0]) ? "mde_" + slug : slug;
        slug = slug[..Math.Min(20, slug.Length)];
        for (var n = 1; ; n++)
        {
            var username = (n == 1 ? slug : slug + n) + "_mde_bot";
            if (!_bots.Values.Any(b => string.Equals(b.Username, username, StringComparison.OrdinalIgnoreCase))) return username;
        }
    }

    static JsonObject PrivateChat(JsonObject user) => new()
    {
        ["id"] = user["id"]!.DeepClone(), ["type"] = "private", ["first_name"] = user["first_name"]?.DeepClone(),
        ["username"] = user["username"]?.DeepClone(),
    };

    // ---- what Telegram's users do (test routes) ----

    public (int, JsonNode?) UserMessage(string username, JsonObject p)
    {
        lock (_gate)
        {
            if (BotNamed(username) is not { } bot) return ManagerError(404, "unknown bot");
            if (User(p) is not { } user) return ManagerError(404, "unknown user");
            var chat = PrivateChat(user);
            bot.Chats[user["id"]!.GetValue<long>()] = (chat, null);
            Queue(bot, "message", new JsonObject
            {
                ["message_id"] = _nextMessageId++, ["from"] = user.DeepClone(), ["chat"] = chat.DeepClone(), ["date"] = Now,
                ["text"] = p["text"]?.GetValue<string>(),
            });
            return (200, new JsonObject());
        }
    }

    /// A user makes a channel and adds the bot to it as an administrator with the given rights.
    public (int, JsonNode?) MadeChannelAdmin(string username, JsonObject p)
    {
        lock (_gate)
        {
            if (BotNamed(username) is not { } bot) return ManagerError(404, "unknown bot");
            if (User(p) is not { } user) return ManagerError(404, "unknown user");
            var chat = new JsonObject { ["id"] = _nextChannelId--, ["title"] = p["title"]?.GetValue<string>() ?? "Channel", ["type"] = "channel" };
            var member = new JsonObject
            {
                ["user"] = bot.User(), ["status"] = "administrator", ["can_be_edited"] = false,
                ["can_post_messages"] = p["canPostMessages"]?.GetValue<bool>() ?? true,
                ["can_invite_users"] = p["canInviteUsers"]?.GetValue<bool>() ?? true,
            };
            bot.Chats[chat["id"]!.GetValue<long>()] = (chat, member);
            Queue(bot, "my_chat_member", new JsonObject
            {
                ["chat"] = chat.DeepClone(), ["from"] = user.DeepClone(), ["date"] = Now,
                ["old_chat_member"] = new JsonObject { ["user"] = bot.User(), ["status"] = "left" },
                ["new_chat_member"] = member.DeepClone(),
            });
            return (200, new JsonObject { ["chatId"] = chat["id"]!.DeepClone() });
        }
    }

    public (int, JsonNode?) SentTo(long chatId)
    {
        lock (_gate)
            return (200, new JsonArray(_sent.Where(m => m.ChatId == chatId)
                .Select(m => (JsonNode)new JsonObject { ["messageId"] = m.MessageId, ["bot"] = m.Bot, ["text"] = m.Text }).ToArray()));
    }

    Bot? BotNamed(string username) =>
        _bots.Values.FirstOrDefault(b => string.Equals(b.Username, username.TrimStart('@'), StringComparison.OrdinalIgnoreCase));

    JsonObject? User(JsonObject p) => _users.GetValueOrDefault(p["fromId"]?.GetValue<long>() ?? 0);

    // ---- GitHub ----

    public (int, JsonNode?) AddRepository(JsonObject p)
    {
        var name = p["fullName"]?.GetValue<string>();
        if (name?.Split('/') is not [{ Length: > 0 }, { Length: > 0 }]) return ManagerError(400, "fullName must be owner/name");
        lock (_gate) _repositories[name] = p["private"]?.GetValue<bool>() ?? false;
        return (200, new JsonObject());
    }

    /// Without credentials GitHub shows a private repository as missing.
    public (int, JsonNode?) Repository(string owner, string repo)
    {
        lock (_gate)
        {
            // The answer repeats the owner and name in the casing of the request, whereas GitHub
            // answers with the repository's own casing.
            var name = $"{owner}/{repo}";
            if (!_repositories.TryGetValue(name, out var isPrivate) || isPrivate)
                return (404, new JsonObject { ["message"] = "Not Found", ["status"] = "404" });
            return (200, new JsonObject
            {
                ["name"] = repo, ["full_name"] = name, ["private"] = false, ["visibility"] = "public",
                ["html_url"] = $"https://github.com/{name}", ["owner"] = new JsonObject { ["login"] = owner },
            });
        }
    }

    static string Random(int length)
    {
        const string letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(RandomNumberGenerator.GetItems<char>(letters, length));
    }
}
