using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Telegram;

/// The Telegram stand-in (stubs/Telegram) in the test process, started before the service so that the service's
/// Bot API, pairing manager and GitHub calls reach it; with the helpers that act for Telegram's users.
static class TelegramStandInHost
{
    public static HttpClient Http { get; private set; } = null!;
    static Microsoft.AspNetCore.Builder.WebApplication _app = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        _app = TelegramStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        _app.StartAsync().GetAwaiter().GetResult();
        var url = _app.Urls.First();
        Http = new HttpClient { BaseAddress = new Uri(url) };
        ServiceFixture.Environment["Telegram__ManagerUrl"] = url;
        ServiceFixture.Environment["OutsideHosts__api.telegram.org"] = url;
        ServiceFixture.Environment["OutsideHosts__api.github.com"] = url;
    }

    public static async Task<JsonElement> PostAsync(string path, object body)
    {
        var response = await Http.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// The texts the bots sent to a chat, once one of them contains the expected text (or after 15 s).
    public static async Task<List<string>> SentToAsync(long chatId, string? expected = null)
    {
        for (var i = 0; ; i++)
        {
            var sent = (await Http.GetFromJsonAsync<JsonElement>($"/test/chats/{chatId}/messages"))
                .EnumerateArray().Select(m => m.GetProperty("text").GetString()!).ToList();
            if (expected == null || sent.Any(t => t.Contains(expected)) || i == 150) return sent;
            await Task.Delay(100);
        }
    }
}
