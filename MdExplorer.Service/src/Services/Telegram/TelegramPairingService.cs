/*
 * Runs one pairing at a time with an external manager service that hands over a Telegram bot
 * token. StartAsync creates an in-memory RSA-2048 key, posts its public half to the manager's
 * /pairings endpoint, and stores the returned code, poll secret, link and expiry in _pending.
 * PollAsync asks the manager for progress and, once the state is ready, decrypts the sealed token
 * with the private key. ConfirmAsync then passes the token to the project bot or to the remote
 * service, while CancelAsync asks the manager to delete the pairing. All four methods serialize on
 * one semaphore, and starting, confirming or cancelling disposes the previous key.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using MdExplorer.Features.Services;
using Microsoft.Extensions.Configuration;

namespace MdExplorer.Services.Telegram;

public sealed record TelegramPairingView(
    string State,            // waiting-start, ready, expired, failed
    string? Link,
    DateTimeOffset ExpiresAt,
    string? Error,
    long? TelegramUserId,
    string? TelegramUserName,
    string? BotUsername,
    bool Recovered,
    string Action);

/// <summary>
/// Abbinamento di MdExplorer a Telegram: il gestore fa da ponte HTTPS e chiude il token
/// cifrato a una chiave che MDE genera qui, in RAM, e non manda mai in chiaro.
/// </summary>
public sealed class TelegramPairingService
{
    /// <summary>
    /// State of the pairing in progress. Token and BotId stay unset until a poll sees ready, and
    /// Last holds the view returned by the most recent call.
    /// </summary>
    private sealed class Pending
    {
        public RSA Key = null!;
        public string Code = "";
        public string PollSecret = "";
        public string Link = "";
        public string Action = "";
        public string? ProjectRoot;
        public DateTimeOffset ExpiresAt;
        public TelegramPairingView Last = null!;
        public string? Token;
        public long BotId;
    }

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly TelegramRemoteService _remote;
    private readonly ProjectBotService _projectBot;
    /// <summary>
    /// Lets one caller at a time into Start, Poll, Confirm and Cancel, so _pending is not replaced
    /// or disposed while another call is using it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Pending? _pending;

    public TelegramPairingService(IHttpClientFactory httpClientFactory, IConfiguration configuration,
        TelegramRemoteService remote, ProjectBotService projectBot)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _remote = remote;
        _projectBot = projectBot;
    }

    /// <summary>Link dell'abbinamento in corso, se c'è.</summary>
    public string? CurrentLink
    {
        get
        {
            // Reads _pending once without the gate, so all checks see the same object even if
            // another call replaces it. The link is exposed only before the token arrives and
            // before expiry.
            var p = _pending;
            return p != null && p.Token == null && p.ExpiresAt > DateTimeOffset.UtcNow ? p.Link : null;
        }
    }

    private string ManagerUrl()
    {
        var url = _configuration["Telegram:ManagerUrl"];
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException(UiText.Say(
                "Manca Telegram:ManagerUrl nella configurazione di MDE: senza, non so a quale gestore chiedere il bot.",
                "Telegram:ManagerUrl is missing from the MDE configuration: without it I don't know which manager to ask for the bot."));
        return url.TrimEnd('/');
    }

    /// <param name="action">connect, regenerate oppure project.</param>
    public async Task<TelegramPairingView> StartAsync(string action, string projectRoot, CancellationToken ct)
    {
        if (action != "connect" && action != "regenerate" && action != "project")
            throw new ArgumentException(UiText.Say("Azione sconosciuta: connect, regenerate oppure project.", "Unknown action: connect, regenerate or project."));

        // The project preflight runs before the gate is taken, so a failing check leaves any
        // pairing in progress untouched.
        if (action == "project")
            await _projectBot.PreflightAsync(projectRoot, ct);

        await _gate.WaitAsync(ct);
        try
        {
            // Any earlier pairing is discarded locally and its key disposed, without contacting
            // the manager.
            Drop();
            var key = RSA.Create(2048);
            // Only the public key leaves the process, as SubjectPublicKeyInfo in Base64. The
            // project name is the last folder of the root, with trailing separators trimmed so
            // that a root ending in /docs/ still yields docs.
            var request = new
            {
                publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
                installationName = _remote.InstallationName,
                action,
                projectName = action == "project" ? Path.GetFileName(Path.GetFullPath(projectRoot).TrimEnd('/', '\\')) : null
            };
            var response = await Client().PostAsJsonAsync(ManagerUrl() + "/pairings", request, ct);
            var opening = await ReadAsync(response, ct);
            // This is assigned only after ReadAsync succeeds. If the request or a required field
            // fails, _pending stays null because Drop already ran; expiresAt is read as Unix
            // milliseconds.
            _pending = new Pending
            {
                Key = key,
                Code = opening["code"]!.GetValue<string>(),
                PollSecret = opening["pollSecret"]!.GetValue<string>(),
                Link = opening["link"]!.GetValue<string>(),
                Action = action,
                ProjectRoot = action == "project" ? projectRoot : null,
                ExpiresAt = DateTimeOffset.FromUnixTimeMilliseconds(opening["expiresAt"]!.GetValue<long>())
            };
            _pending.Last = new TelegramPairingView("waiting-start", _pending.Link, _pending.ExpiresAt, null, null, null, null, false, action);
            return _pending.Last;
        }
        finally { _gate.Release(); }
    }

    public async Task<TelegramPairingView?> PollAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_pending is null) return null;

            // Abbinamento già concluso (token in mano) o già fallito: il verdetto è definitivo.
            if (_pending.Token is not null || _pending.Last.State == "failed")
                return _pending.Last;

            // Expiry is checked locally before any request. An expired pairing keeps hitting this
            // check on later polls and returns expired without contacting the manager.
            if (_pending.Token is null && _pending.ExpiresAt < DateTimeOffset.UtcNow)
                return _pending.Last = _pending.Last with { State = "expired" };

            using var request = new HttpRequestMessage(HttpMethod.Get, ManagerUrl() + "/pairings/" + _pending.Code);
            // The poll secret issued by StartAsync travels in a header, while the code goes in the
            // URL.
            request.Headers.Add("X-Pairing-Secret", _pending.PollSecret);
            using var response = await Client().SendAsync(request, ct);
            var state = await ReadAsync(response, ct);
            var telegramUser = state["telegramUser"];
            var bot = state["bot"];
            var phase = state["state"]!.GetValue<string>();
            // The view is rebuilt from every reply, keeping the link, expiry and action recorded
            // at start.
            _pending.Last = new TelegramPairingView(
                phase, _pending.Link, _pending.ExpiresAt,
                state["error"]?.GetValue<string>(),
                telegramUser?["id"]?.GetValue<long>(),
                DisplayName(telegramUser),
                bot?["username"]?.GetValue<string>(),
                state["recovered"]?.GetValue<bool>() ?? false,
                _pending.Action);
            if (phase == "ready")
            {
                // The token arrives encrypted with the public key sent by StartAsync and is
                // decrypted with the private key using OAEP SHA-256. From then on, PollAsync
                // returns this view without asking the manager again.
                var sealed64 = Convert.FromBase64String(state["sealedToken"]!.GetValue<string>());
                _pending.Token = Encoding.UTF8.GetString(_pending.Key.Decrypt(sealed64, RSAEncryptionPadding.OaepSHA256));
                _pending.BotId = bot!["id"]!.GetValue<long>();
            }
            return _pending.Last;
        }
        finally { _gate.Release(); }
    }

    public async Task ConfirmAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var pending = _pending ?? throw new InvalidOperationException(UiText.Say(
                "Non c'è un bot pronto da confermare: l'abbinamento non è finito o è scaduto.",
                "There is no bot ready to confirm: the pairing has not finished or has expired."));
            // Confirmation requires a token already decrypted by PollAsync.
            if (pending.Token is null)
                throw new InvalidOperationException(UiText.Say(
                    "Non c'è un bot pronto da confermare: l'abbinamento non è finito o è scaduto.",
                    "There is no bot ready to confirm: the pairing has not finished or has expired."));
            // Project pairings go to the project bot. The others go to the remote service together
            // with the Telegram user id, which must have come in the ready reply.
            if (pending.Action == "project")
                await _projectBot.AcceptTokenAsync(pending.ProjectRoot!, pending.Token, pending.Last.BotUsername, ct);
            else
                await _remote.ConnectAsync(pending.Token, pending.BotId, pending.Last.BotUsername,
                    pending.Last.TelegramUserId!.Value, pending.Last.TelegramUserName, ct);
            // Drop runs only after the hand-off succeeds; if the hand-off throws, the pairing
            // stays in place and confirmation can be retried.
            Drop();
        }
        finally { _gate.Release(); }
    }

    public async Task CancelAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var pending = _pending;
            // The manager is asked to delete the pairing only while it is still open. A finished
            // or failed pairing is just dropped locally, and the delete response is disposed
            // unread.
            if (pending != null && pending.Token == null && pending.Last.State != "failed")
            {
                using var request = new HttpRequestMessage(HttpMethod.Delete, ManagerUrl() + "/pairings/" + pending.Code);
                request.Headers.Add("X-Pairing-Secret", pending.PollSecret);
                using var response = await Client().SendAsync(request, ct);
            }
            Drop();
        }
        finally { _gate.Release(); }
    }

    private void Drop()
    {
        // Releases the private key held for this pairing.
        _pending?.Key.Dispose();
        _pending = null;
    }

    private static string? DisplayName(JsonNode? user)
    {
        if (user is null) return null;
        var first = user["firstName"]?.GetValue<string>();
        var username = user["username"]?.GetValue<string>();
        // A user with firstName Sam and username sam gives "Sam (@sam)". Without a username, only
        // the first name is returned, which may be null.
        return string.IsNullOrEmpty(username) ? first : $"{first} (@{username})";
    }

    private HttpClient Client() => _httpClientFactory.CreateClient(TelegramBotApi.HttpClientName);

    private static async Task<JsonNode> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Takes ownership of the response and disposes it. Only a success status with a non-null
        // JSON body is returned; anything else throws with the body's error field or, failing
        // that, the status, e.g. HTTP 404, or HTTP 200 for a body of null.
        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            JsonNode? parsed = null;
            try { parsed = JsonNode.Parse(body); } catch (JsonException) { }
            if (response.IsSuccessStatusCode && parsed != null) return parsed;
            var message = parsed?["error"]?.GetValue<string>() ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException(UiText.Say(
                "Il gestore Telegram risponde: " + message,
                "The Telegram manager replies: " + message));
        }
    }
}
