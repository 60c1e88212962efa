/*
 * Exercises the project-bot endpoints under /api/telegram together with the in-process Telegram
 * test server from TelegramStandInHost, whose /test routes act for the user, the channel and
 * GitHub. One test takes a git project with a pushed origin through preflight, a project pairing,
 * one refused and one accepted channel, the commit of .mde-keys.yml, an invite link and a test
 * post, then checks that preflight refuses a second bot. The other checks the SVG QR endpoints.
 * StatusOnceAsync polls the project status until a condition holds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Services.Git;
using MdExplorer.Tests.Service;
using static MdExplorer.Tests.Telegram.TelegramStandInHost;

namespace MdExplorer.Tests.Telegram;

/// The project bot (api/telegram/project*, ProjectBotService) and the QR images of api/telegram.
[Collection("service")]
public class TelegramProjectBotTests(ServiceFixture service)
{
    static readonly NativeGitRunner Git = new();

    /// <summary>
    /// Fails the test with the command's Describe text whenever git does not report Ok.
    /// </summary>
    static async Task GitAsync(string folder, params string[] args)
    {
        var run = await Git.RunAsync(folder, args);
        Assert.True(run.Ok, run.Describe());
    }

    async Task<JsonElement> GetAsync(string path) => await service.Http.GetFromJsonAsync<JsonElement>("/api/telegram/" + path);

    async Task<JsonElement> PostAsync(string path, object body)
    {
        var response = await service.Http.PostAsJsonAsync("/api/telegram/" + path, body);
        // The response body becomes the failure message, so a refused call shows the service's
        // error text.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    async Task<JsonElement> StatusOnceAsync(string path, Func<JsonElement, bool> done)
    {
        // The delay sits in the loop's increment, so the first read happens at once. The loop
        // returns the first status that satisfies done, or else the 151st read (after about 15 s
        // of delays) whatever it holds, leaving the caller's assertion to fail.
        for (var i = 0; ; i++, await Task.Delay(100))
        {
            var status = await GetAsync("project?path=" + Uri.EscapeDataString(path));
            if (done(status) || i == 150) return status;
        }
    }

    [Fact]
    public async Task ProjectBotIsMadeWrittenCommittedAndPostsToItsChannel()
    {
        // A git project whose origin (a local bare repository) names a public GitHub repository.
        var owner = "team" + Guid.NewGuid().ToString("N")[..6];
        // The bare origin lives under github.com/<owner>/notes.git, and the test server is told
        // that owner/notes is a public repository, which preflight must then report. The random
        // six-hex-digit owner keeps names from clashing between runs.
        var origin = Path.Combine(Directory.CreateTempSubdirectory("mde-origin").FullName, "github.com", owner, "notes.git");
        Directory.CreateDirectory(origin);
        await GitAsync(origin, "init", "--bare", "-b", "main");
        var project = await service.NewProjectAsync(git: true, fill: p => File.WriteAllText(Path.Combine(p, "a.md"), "# a"));
        // A local identity lets git make commits in this repository.
        await GitAsync(project.Path, "config", "user.name", "Ann");
        await GitAsync(project.Path, "config", "user.email", "ann@example.org");
        await GitAsync(project.Path, "remote", "add", "origin", origin);
        await GitAsync(project.Path, "push", "-u", "origin", "main");
        await TelegramStandInHost.PostAsync("/test/github/repos", new { fullName = owner + "/notes" });

        var preflight = await GetAsync("project/preflight?path=" + Uri.EscapeDataString(project.Path));
        Assert.True(preflight.GetProperty("publicRepository").GetBoolean());
        Assert.Equal(origin, preflight.GetProperty("origin").GetString());

        // The project's bot comes from the manager through a "project" pairing, then waits for its channel.
        var pairing = await PostAsync("pairing", new { action = "project", projectPath = project.Path });
        // The pairing code is the text after start= in the returned link; starting it on the test
        // server as user 601 acts for the user opening that link.
        await TelegramStandInHost.PostAsync($"/test/pairings/{pairing.GetProperty("link").GetString()!.Split("start=")[1]}/start", new { id = 601, firstName = "Ann" });
        var bot = (await GetAsync("pairing")).GetProperty("botUsername").GetString()!;
        await PostAsync("pairing/confirm", new { });
        // After confirm the project waits for a channel. The expected channel link asks Telegram
        // to add the bot as an admin with post and invite rights.
        var waiting = await GetAsync("project?path=" + Uri.EscapeDataString(project.Path));
        Assert.Equal("awaiting-channel", waiting.GetProperty("state").GetString());
        Assert.Equal($"https://t.me/{bot}?startchannel&admin=post_messages+invite_users", waiting.GetProperty("channelLink").GetString());

        // An admin without the right to invite is not enough: the setup says so and goes on waiting.
        await TelegramStandInHost.PostAsync($"/test/bots/{bot}/channels", new { fromId = 601, title = "Muted", canInviteUsers = false });
        // StatusOnceAsync stops once the error field holds a string rather than null; that error
        // must name the missing invite right.
        var refused = await StatusOnceAsync(project.Path, s => s.GetProperty("error").ValueKind == JsonValueKind.String);
        Assert.Contains("«Invite users»", refused.GetProperty("error").GetString());
        var channel = (await TelegramStandInHost.PostAsync($"/test/bots/{bot}/channels", new { fromId = 601, title = "Notes" })).GetProperty("chatId").GetInt64();

        // The second channel omits canInviteUsers and is accepted. Its chat id must be the one the
        // status reports and the one written into .mde-keys.yml.
        var ready = await StatusOnceAsync(project.Path, s => s.GetProperty("state").GetString() == "ready");
        Assert.Equal("ready", ready.GetProperty("state").GetString());
        Assert.Equal(channel, ready.GetProperty("channelId").GetInt64());
        Assert.True(ready.GetProperty("notPublished").GetBoolean());
        Assert.Contains($"channelId: {channel}", File.ReadAllText(Path.Combine(project.Path, ".mde-keys.yml")));
        // Only the last commit touching .mde-keys.yml is read, and its subject must equal the
        // service's fixed commit message.
        var log = await Git.RunAsync(project.Path, ["log", "-1", "--format=%s", "--", ".mde-keys.yml"]);
        Assert.Equal("chore(mde): bot Telegram del progetto in .mde-keys.yml", log.Stdout.Trim());

        var invite = await PostAsync("project/invite", new { projectPath = project.Path });
        Assert.StartsWith("https://t.me/+", invite.GetProperty("deepLink").GetString());
        await PostAsync("project/test", new { projectPath = project.Path });
        // Waits for the test message; the same list must also hold the introductory notice sent to
        // the channel.
        var sent = await SentToAsync(channel, "Test from");
        Assert.Contains(sent, t => t.StartsWith("This channel receives the notices of project"));
        Assert.Contains(sent, t => t.StartsWith("Test from «"));

        // Once a bot exists, preflight on the same path returns 400 with an error saying so.
        var again = await service.Http.GetAsync("/api/telegram/project/preflight?path=" + Uri.EscapeDataString(project.Path));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("The project already has a Telegram bot.", (await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task QrImagesAreDrawnForThePairingLinkAndTelegramLinksOnly()
    {
        // A plain pairing must exist for its QR to be drawn; after DELETE the same QR route
        // answers 404.
        await PostAsync("pairing", new { });
        var pairingQr = await service.Http.GetAsync("/api/telegram/pairing/qr");
        Assert.Equal("image/svg+xml", pairingQr.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("<svg", await pairingQr.Content.ReadAsStringAsync());
        Assert.True((await service.Http.DeleteAsync("/api/telegram/pairing")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync("/api/telegram/pairing/qr")).StatusCode);

        var qr = await service.Http.GetAsync("/api/telegram/qr?text=" + Uri.EscapeDataString("https://t.me/+abc"));
        Assert.Equal("image/svg+xml", qr.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("<svg", await qr.Content.ReadAsStringAsync());
        // The free-text QR route draws the Telegram invite-link form but answers 400 for any other
        // host.
        var other = await service.Http.GetAsync("/api/telegram/qr?text=" + Uri.EscapeDataString("https://example.org/x"));
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
    }
}
