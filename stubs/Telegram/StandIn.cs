// Stand-in server for the outside HTTP services that the service's Telegram features call (README, "Stand-ins"):
// - the Telegram Bot API, POST /bot{token}/{method}: getUpdates (long poll with offset and allowed_updates; the older
//   of two polls of one bot ends with 409), sendMessage, deleteWebhook and createChatInviteLink;
// - the pairing manager (the service's Telegram:ManagerUrl): POST /pairings, GET and DELETE /pairings/{code}. When the
//   user opens the pairing link it makes the bot and hands its token sealed with the request's RSA key (OAEP-SHA256);
// - GitHub's GET /repos/{owner}/{repo}, 200 for the public repositories it holds, else 404.
// State is in memory. Under /test/ a test (or curl) acts for Telegram's users and reads what the bots sent:
//   POST /test/pairings/{code}/start {id, firstName, username}   the user opens the pairing link
//   POST /test/bots/{username}/messages {fromId, text}            the user writes to the bot in private
//   POST /test/bots/{username}/channels {title, fromId, canPostMessages, canInviteUsers}   the bot made channel admin
//   GET  /test/chats/{chatId}/messages                            what the bots sent to a chat
//   POST /test/github/repos {fullName, private}                   a repository on GitHub
using System.Text.Json.Nodes;

namespace TelegramStandIn;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new TelegramState(builder.Configuration["ManagerBot"] ?? "MdeManagerBot",
            TimeSpan.FromMinutes(builder.Configuration.GetValue("PairingMinutes", 10)));
        var app = builder.Build();

        app.MapPost("/bot{token}/{method}", async (string token, string method, HttpRequest request, CancellationToken aborted) =>
        {
            var p = await ReadAsync(request);
            var bot = state.BotByToken(token);
            if (bot is null) return Fail(401, "Unauthorized");
            var (code, result) = method switch
            {
                "getUpdates" => await state.GetUpdatesAsync(bot, p, aborted),
                "sendMessage" => state.SendMessage(bot, p),
                "deleteWebhook" => state.DeleteWebhook(bot, p),
                "createChatInviteLink" => state.CreateChatInviteLink(bot, p),
                _ => (404, (JsonNode?)"Not Found"),
            };
            return code == 200
                ? Results.Json(new JsonObject { ["ok"] = true, ["result"] = result })
                : Fail(code, result!.GetValue<string>());
        });

        app.MapPost("/pairings", async (HttpRequest request) => Answer(state.OpenPairing(await ReadAsync(request))));
        app.MapGet("/pairings/{code}", (string code, HttpRequest request) =>
            Answer(state.PairingState(code, request.Headers["X-Pairing-Secret"])));
        app.MapDelete("/pairings/{code}", (string code, HttpRequest request) =>
            Answer(state.DropPairing(code, request.Headers["X-Pairing-Secret"])));

        app.MapGet("/repos/{owner}/{repo}", (string owner, string repo) => Answer(state.Repository(owner, repo)));

        app.MapPost("/test/pairings/{code}/start", async (string code, HttpRequest request) =>
            Answer(state.StartPairing(code, await ReadAsync(request))));
        app.MapPost("/test/bots/{username}/messages", async (string username, HttpRequest request) =>
            Answer(state.UserMessage(username, await ReadAsync(request))));
        app.MapPost("/test/bots/{username}/channels", async (string username, HttpRequest request) =>
            Answer(state.MadeChannelAdmin(username, await ReadAsync(request))));
        app.MapGet("/test/chats/{chatId:long}/messages", (long chatId) => Answer(state.SentTo(chatId)));
        app.MapPost("/test/github/repos", async (HttpRequest request) => Answer(state.AddRepository(await ReadAsync(request))));
        return app;
    }

    static async Task<JsonObject> ReadAsync(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? [] : JsonNode.Parse(text) as JsonObject ?? [];
    }

    static IResult Fail(int code, string description) =>
        Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description }, statusCode: code);

    /// The manager's, GitHub's and the test routes' answers: the JSON itself, or {error} / {message} with the status.
    static IResult Answer((int Code, JsonNode? Body) answer) => Results.Json(answer.Body, statusCode: answer.Code);
}
