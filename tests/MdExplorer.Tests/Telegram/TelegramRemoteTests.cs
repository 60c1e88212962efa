/*
 * Pairs a personal bot through /api/telegram and checks, through the Telegram test server, what
 * the bot sends to its owner. ConnectAsync walks the pairing from waiting-start through ready to
 * listening for a given owner id and returns the bot's username. CallAsync fails on any
 * non-success status. The tests cover status replies, switching off, disconnecting, and a second
 * installation that recovers the bot's token and polls the bot, which puts this one on standby
 * until take-control.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MdExplorer.Tests.Service;
using static MdExplorer.Tests.Telegram.TelegramStandInHost;

namespace MdExplorer.Tests.Telegram;

/// Api/telegram pairs a personal bot through the pairing manager and answers its owner from TelegramRemoteService.
[Collection("service")]
public class TelegramRemoteTests(ServiceFixture service)
{
    async Task<JsonElement> CallAsync(HttpMethod method, string path, object? body = null)
    {
        // A body is attached to every call, an empty JSON object when none is given, so GET
        // requests carry content too.
        var response = await service.Http.SendAsync(new HttpRequestMessage(method, "/api/telegram/" + path) { Content = JsonContent.Create(body ?? new { }) });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// Pairs and confirms the owner's bot; returns its username.
    async Task<string> ConnectAsync(long ownerId)
    {
        var pairing = await CallAsync(HttpMethod.Post, "pairing");
        Assert.Equal("waiting-start", pairing.GetProperty("state").GetString());
        // The code is the part of the link after start=. The test server's start route acts for
        // the owner with the given id and names, which the ready state shows as the first name
        // plus the @username.
        var code = pairing.GetProperty("link").GetString()!.Split("start=")[1];
        await PostAsync($"/test/pairings/{code}/start", new { id = ownerId, firstName = "Ann", username = "ann" });
        var ready = await CallAsync(HttpMethod.Get, "pairing");
        Assert.Equal("ready", ready.GetProperty("state").GetString());
        Assert.Equal("Ann (@ann)", ready.GetProperty("telegramUserName").GetString());
        var status = await CallAsync(HttpMethod.Post, "pairing/confirm");
        Assert.Equal("listening", status.GetProperty("state").GetString());
        return ready.GetProperty("botUsername").GetString()!;
    }

    [Fact]
    public async Task PairedBotAnswersItsOwnerUntilSwitchedOffAndDisconnected()
    {
        var bot = await ConnectAsync(ownerId: 501);
        Assert.Contains(await SentToAsync(501, "Connected"), t => t.StartsWith("Connected: «"));

        await PostAsync($"/test/bots/{bot}/messages", new { fromId = 501, text = "/status" });
        Assert.Contains(await SentToAsync(501, "is listening."), t => t.EndsWith("is listening."));

        // With remote control off, a /start from the owner must get no reply; the fixed two-second
        // wait gives any reply time to arrive before checking that none did.
        var off = await CallAsync(HttpMethod.Post, "enabled", new { enabled = false });
        Assert.Equal("off", off.GetProperty("state").GetString());
        await PostAsync($"/test/bots/{bot}/messages", new { fromId = 501, text = "/start" });
        await Task.Delay(2000);
        Assert.DoesNotContain(await SentToAsync(501), t => t.Contains("Remote control is on"));

        var disconnected = await CallAsync(HttpMethod.Post, "disconnect");
        Assert.Equal("not-connected", disconnected.GetProperty("state").GetString());
        // Disconnect sets the bot username to JSON null, and a confirm afterwards is refused with
        // 400 and a fixed error text.
        Assert.Equal(JsonValueKind.Null, disconnected.GetProperty("botUsername").ValueKind);

        var confirm = await service.Http.PostAsync("/api/telegram/pairing/confirm", null);
        Assert.Equal(HttpStatusCode.BadRequest, confirm.StatusCode);
        Assert.Equal("There is no bot ready to confirm: the pairing has not finished or has expired.",
            (await confirm.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task AnotherInstallationPollingTheBotPutsThisOneOnStandbyUntilItTakesControl()
    {
        await ConnectAsync(ownerId: 502);
        // A second installation of the same name pairs with the manager, which finds the owner's bot again.
        using var key = RSA.Create(2048);
        var name = (await CallAsync(HttpMethod.Get, "status")).GetProperty("installationName").GetString();
        var opened = await PostAsync("/pairings", new { publicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), installationName = name, action = "connect" });
        var code = opened.GetProperty("code").GetString()!;
        await PostAsync($"/test/pairings/{code}/start", new { id = 502, firstName = "Ann" });
        // Polling the pairing requires the pollSecret from the opening answer in the
        // X-Pairing-Secret header.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/pairings/" + code) { Headers = { { "X-Pairing-Secret", opened.GetProperty("pollSecret").GetString() } } };
        var ready = await (await Http.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(ready.GetProperty("recovered").GetBoolean());
        var token = Encoding.UTF8.GetString(key.Decrypt(Convert.FromBase64String(ready.GetProperty("sealedToken").GetString()!), RSAEncryptionPadding.OaepSHA256));

        // A getUpdates call with the recovered token polls the bot from outside this service. The
        // service's status is then read up to 50 times, 100 ms apart, until it reports standby.
        await PostAsync($"/bot{token}/getUpdates", new { timeout = 0 });
        var state = "";
        for (var i = 0; i < 50 && state != "standby"; i++, await Task.Delay(100))
            state = (await CallAsync(HttpMethod.Get, "status")).GetProperty("state").GetString()!;
        Assert.Equal("standby", state);

        // take-control returns this installation to listening, and the final disconnect leaves the
        // shared service without a bot.
        Assert.Equal("listening", (await CallAsync(HttpMethod.Post, "take-control")).GetProperty("state").GetString());
        await CallAsync(HttpMethod.Post, "disconnect");
    }
}
