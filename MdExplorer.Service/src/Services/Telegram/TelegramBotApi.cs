/*
 * Sends a JSON POST to the Telegram Bot API for a given token and method, through the named
 * HttpClient from the factory, and unwraps the reply envelope. When ok is true it returns the
 * result node. Otherwise it throws TelegramApiException carrying the method, the reply's error
 * code and its description.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MdExplorer.Services.Telegram;

/// <summary>
/// Chiamate dirette alla Bot API di Telegram (api.telegram.org).
/// </summary>
public sealed class TelegramBotApi
{
    public const string HttpClientName = "Telegram";

    private readonly IHttpClientFactory _httpClientFactory;

    public TelegramBotApi(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>Una chiamata alla Bot API: ok + result oppure error_code + description.</summary>
    public async Task<JsonNode?> CallAsync(string token, string method, object? parameters, CancellationToken ct)
    {
        var client = _httpClientFactory.CreateClient(HttpClientName);
        // A null parameters object is serialized as an empty object, so the body is always at
        // least {}.
        using var content = new StringContent(JsonSerializer.Serialize(parameters ?? new { }), Encoding.UTF8, "application/json");
        using var response = await client.PostAsync($"https://api.telegram.org/bot{token}/{method}", content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        JsonNode? payload;
        try { payload = JsonNode.Parse(body); }
        catch (JsonException) { throw new TelegramApiException(method, (int)response.StatusCode, "risposta non JSON"); }
        // A missing or false ok counts as failure, and so does a body that is the JSON literal
        // null. The error code falls back to the HTTP status when the body has no error_code.
        if (payload?["ok"]?.GetValue<bool>() != true)
            throw new TelegramApiException(method, payload?["error_code"]?.GetValue<int>() ?? (int)response.StatusCode,
                payload?["description"]?.GetValue<string>());
        return payload?["result"];
    }

    public Task SendMessageAsync(string token, long chatId, string text, CancellationToken ct)
        => CallAsync(token, "sendMessage", new { chat_id = chatId, text }, ct);
}
