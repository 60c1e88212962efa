/*
 * Sets up and uses one Telegram bot per project, keeping its token and channel in .mde-keys.yml at
 * the project root. PreflightAsync refuses when a bot is already in the local file or in the
 * origin's copy of it. AcceptTokenAsync then records a single shared Setup under _lock and starts
 * WaitForChannelAsync in the background. That long-poll loop waits until the bot becomes a channel
 * administrator with posting and invite rights, then SaveAsync checks the origin again, writes and
 * commits the file and greets the channel. StatusAsync reports the stage, and InviteAsync,
 * SendTestAsync and NotifyAsync act through the saved keys.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MdExplorer.Features.Services;
using MdExplorer.Services.Git;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MdExplorer.Services.Telegram;

/// <summary>
/// Il bot «di progetto»: gli avvisi del repository in un canale Telegram.
/// Prende il token uscito da <c>@BotFather</c>, aspetta che il bot venga fatto amministratore di un
/// canale, scrive token e canale in <c>.mde-keys.yml</c> e, se il progetto è un repository, lo committa.
/// </summary>
public sealed class ProjectBotService
{
    /// <summary>
    /// Commit message for SaveAsync's commit, which is limited by pathspec to .mde-keys.yml.
    /// </summary>
    private const string CommitMessage = "chore(mde): bot Telegram del progetto in .mde-keys.yml";
    /// <summary>Il tempo datoci per aggiungere il bot al canale; scaduto resta l'username per ricollegarlo.</summary>
    private static readonly TimeSpan ChannelWait = TimeSpan.FromMinutes(30);
    private static readonly Regex GitHubRepo = new(@"github\.com[:/]([^/]+)/([^/]+?)(?:\.git)?/?$", RegexOptions.IgnoreCase);

    private readonly TelegramBotApi _api;
    private readonly INativeGitRunner _git;
    private readonly IServiceScopeFactory _scopes;
    private readonly IHttpClientFactory _http;
    private readonly TelegramRemoteService _remote;
    private readonly ILogger<ProjectBotService> _logger;
    /// <summary>
    /// Guards every read and write of _setup, since the background loop and the request methods
    /// touch it from different threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// One pending setup for the whole service, whatever the project; a new AcceptTokenAsync
    /// cancels and replaces it, and SaveAsync or CancelSetup clears it.
    /// </summary>
    private Setup? _setup;

    public ProjectBotService(
        TelegramBotApi api,
        INativeGitRunner git,
        IServiceScopeFactory scopes,
        IHttpClientFactory http,
        TelegramRemoteService remote,
        ILogger<ProjectBotService> logger)
    {
        _api = api;
        _git = git;
        _scopes = scopes;
        _http = http;
        _remote = remote;
        _logger = logger;
    }

    // ---- stato per la finestra ----

    public async Task<ProjectBotStatus> StatusAsync(string projectRoot, CancellationToken ct)
    {
        // RequireRoot normalises the path, so the SamePath comparison below matches the root
        // stored in Setup.
        var root = RequireRoot(projectRoot);
        var keys = ProjectKeysFile.ReadProjectBot(root);
        if (keys is not null)
        {
            // A bot that is written but not yet pushed stays Ready; the flag only adds a warning
            // for the window.
            var pending = await NotPublishedAsync(root, ct);
            return new ProjectBotStatus(ProjectBotState.Ready, keys.BotUsername, keys.ChannelTitle,
                keys.ChannelId, $"https://t.me/{keys.BotUsername}", pending,
                pending
                    ? UiText.Say(
                        "Il file .mde-keys.yml non è ancora pubblicato: gli altri non hanno il bot del progetto.",
                        "The .mde-keys.yml file is not published yet: the others do not have the project bot.")
                    : null);
        }

        lock (_lock)
        {
            // The pending setup is reported only for its own root; its Error carries the rights or
            // timeout message, while State is not consulted here.
            if (_setup is { } s && SamePath(s.Root, root))
                return new ProjectBotStatus(ProjectBotState.AwaitingChannel, botUsername: s.BotUsername,
                    error: s.Error, channelLink: ChannelLink(s.BotUsername));
        }

        return new ProjectBotStatus(ProjectBotState.NotCreated);
    }

    /// <summary>
    /// Se il bot si può creare qui: nessuno già nel progetto né sull'origin.
    /// Torna anche se l'origin è un repository GitHub pubblico, per l'avviso alla creazione.
    /// </summary>
    public async Task<ProjectBotPreflight> PreflightAsync(string projectRoot, CancellationToken ct)
    {
        var root = RequireRoot(projectRoot);
        if (ProjectKeysFile.ReadProjectBot(root) is not null)
            throw new InvalidOperationException(UiText.Say(
                "Il progetto ha già un bot Telegram.", "The project already has a Telegram bot."));

        // Throws when the origin cannot be fetched or already carries a bot, so the check for a
        // bot made elsewhere happens before the user creates a new one.
        await RequireNoneOnOriginAsync(root, ct);
        var origin = await OriginUrlAsync(root, ct);
        // A missing origin gives a null URL, which IsPublicGitHubAsync turns into false.
        return new ProjectBotPreflight(await IsPublicGitHubAsync(origin, ct), origin);
    }

    // ---- la danza ----

    /// <summary>
    /// Il token uscito da BotFather: toglie l'eventuale webhook e resta in ascolto del canale
    /// in cui il bot viene fatto amministratore.
    /// </summary>
    public async Task AcceptTokenAsync(string projectRoot, string token, string botUsername, CancellationToken ct)
    {
        var root = RequireRoot(projectRoot);
        // Telegram refuses getUpdates while a webhook is set; dropping pending updates keeps old
        // membership events from being read as the new channel.
        await _api.CallAsync(token, "deleteWebhook", new { drop_pending_updates = true }, ct);

        // The source cancels itself after ChannelWait, and that cancellation is what ends the
        // polling loop on timeout.
        var setup = new Setup(root, token, botUsername, "waiting-channel", new CancellationTokenSource(ChannelWait));
        lock (_lock)
        {
            // Whatever setup was pending, for any project, is cancelled so two loops never poll at
            // once.
            _setup?.Cts.Cancel();
            _setup = setup;
        }
        // Not awaited; the loop reports its outcome through Fail or SaveAsync rather than to this
        // caller.
        _ = Task.Run(() => WaitForChannelAsync(setup));
    }

    public void CancelSetup(string projectRoot)
    {
        lock (_lock)
        {
            // A setup for another root is left alone; after clearing, IsCurrent is false, so the
            // cancelled loop records no timeout error.
            if (_setup is not { } s || !SamePath(s.Root, projectRoot)) return;
            s.Cts.Cancel();
            _setup = null;
        }
    }

    /// <summary>Un link d'invito nuovo (scade in un giorno, usabile da una persona).</summary>
    public async Task<string> InviteAsync(string projectRoot, CancellationToken ct)
    {
        var keys = RequireKeys(projectRoot);
        // The owner's name is preferred, and the installation name is used when none is set.
        var name = _remote.Status.OwnerName ?? _remote.InstallationName;
        try
        {
            var result = await _api.CallAsync(keys.Token, "createChatInviteLink", new
            {
                chat_id = keys.ChannelId,
                member_limit = 1,
                expire_date = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds(),
                name = $"MDE {name}"[..Math.Min(32, $"MDE {name}".Length)]
            }, ct);
            return result["invite_link"]!.GetValue<string>();
        }
        catch (TelegramApiException ex) when (ex.ErrorCode == 401) { throw new InvalidOperationException(TokenChanged()); }
    }

    public async Task SendTestAsync(string projectRoot, CancellationToken ct)
    {
        var keys = RequireKeys(projectRoot);
        try
        {
            await _api.SendMessageAsync(keys.Token, keys.ChannelId,
                UiText.Say($"Prova da «{_remote.InstallationName}»: gli avvisi del progetto arrivano qui.",
                    $"Test from «{_remote.InstallationName}»: project notices arrive here."),
                ct);
        }
        catch (TelegramApiException ex) when (ex.ErrorCode == 401) { throw new InvalidOperationException(TokenChanged()); }
    }

    /// <summary>
    /// Un avviso al canale del progetto. <b>Non fa fallire</b> l'operazione che lo chiama:
    /// un file illeggibile o un invio non riuscito finiscono nel log.
    /// </summary>
    public async Task NotifyAsync(string projectRoot, string text, CancellationToken ct)
    {
        ProjectBotKeys? keys;
        // A file that cannot be read is only logged, so the caller's operation still completes.
        try { keys = ProjectKeysFile.ReadProjectBot(projectRoot); }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning("[Telegram] avviso di progetto non mandato: {Why}", ex.Message);
            return;
        }
        // A project without a bot gets no notice and no log entry.
        if (keys is null) return;

        try { await _api.SendMessageAsync(keys.Token, keys.ChannelId, text, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                "[Telegram] avviso di progetto non consegnato a @{Bot}: {Why}",
                keys.BotUsername,
                ex is TelegramApiException { ErrorCode: 401 } ? TokenChanged() : ex.Message);
        }
    }

    // ---- il lavoro dopo: ascoltare, scrivere, registrare ----

    private async Task WaitForChannelAsync(Setup setup)
    {
        long offset = 0;
        try
        {
            while (!setup.Cts.Token.IsCancellationRequested)
            {
                // Long poll of up to 25 seconds that asks only for changes to the bot's own
                // membership.
                var updates = await _api.CallAsync(
                    setup.Token,
                    "getUpdates",
                    new { offset, timeout = 25, allowed_updates = new[] { "my_chat_member" } },
                    setup.Cts.Token);
                foreach (var update in updates.AsArray())
                {
                    // Acknowledges each update as it is read: after update 500 the next request
                    // sends offset 501, and Telegram stops returning updates up to 500.
                    offset = update!["update_id"]!.GetValue<long>() + 1;
                    var membership = update["my_chat_member"];
                    var chat = membership?["chat"];
                    var after = membership?["new_chat_member"];
                    // Groups, private chats and non-administrator statuses are skipped.
                    if (chat?["type"]?.GetValue<string>() != "channel" ||
                        after?["status"]?.GetValue<string>() != "administrator") continue;
                    // The missing rights are shown while the loop keeps running, so granting them
                    // produces a new membership update that is then accepted.
                    if (after["can_post_messages"]?.GetValue<bool>() != true ||
                        after["can_invite_users"]?.GetValue<bool>() != true)
                    {
                        Fail(setup, UiText.Say(
                            "Il bot è amministratore del canale ma senza i permessi «Pubblica messaggi» e «Invita utenti»: dàglieli e riprova.",
                            "The bot is a channel administrator without the «Post messages» and «Invite users» rights: grant them and try again."), true);
                        continue;
                    }
                    // Success ends the loop; any exception thrown by SaveAsync falls into the
                    // catch blocks below.
                    await SaveAsync(setup,
                        new ProjectBotKeys(setup.Token, setup.BotUsername, chat["id"]!.GetValue<long>(),
                            chat["title"]?.GetValue<string>()),
                        setup.Cts.Token);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the timeout or from replacement; only a setup that is still
            // current records the timeout message.
            if (IsCurrent(setup))
                Fail(setup, UiText.Say(
                    "Tempo scaduto: nessun canale ricevuto. Ricomincia da «Crea il bot di progetto».",
                    "Time is up: no channel received. Start again from «Create the project bot»."), false);
        }
        catch (Exception ex)
        {
            // Fetch failures, a bot found on the origin and API errors all become the setup's
            // error and mark it failed.
            _logger.LogError(ex, "[Telegram] creazione del bot di progetto");
            Fail(setup, ex.Message, false);
        }
    }

    private async Task SaveAsync(Setup setup, ProjectBotKeys keys, CancellationToken ct)
    {
        // Roba sull'origin intanto che si creava: non si scrive né si committa.
        await RequireNoneOnOriginAsync(setup.Root, ct);

        // The file is written even when the folder is not a Git repository.
        ProjectKeysFile.WriteProjectBot(setup.Root, keys);
        if (await IsRepositoryAsync(setup.Root, ct))
        {
            var add = await _git.RunAsync(setup.Root, ["add", "--", ".mde-keys.yml"], ct);
            // The commit runs only if the add succeeded; the pathspec commits just this file and
            // leaves other staged changes out.
            var commit = add.Ok
                ? await _git.RunAsync(setup.Root, ["commit", "-m", CommitMessage, "--", ".mde-keys.yml"], ct)
                : add;
            // A failed add or commit is only logged; the written file stays and StatusAsync later
            // shows it as unpublished.
            if (!commit.Ok)
                _logger.LogWarning("[Telegram] {File} scritto ma non committato: {Why}", ".mde-keys.yml", commit.Describe());
        }

        // The first post to the channel shows at once that posting works.
        await _api.SendMessageAsync(keys.Token, keys.ChannelId,
            UiText.Say(
                $"Questo canale riceve gli avvisi del progetto «{Path.GetFileName(setup.Root)}»: commit pubblicati e scaricamenti con conflitti.",
                $"This channel receives the notices of project «{Path.GetFileName(setup.Root)}»: pushed commits and pulls with conflicts."),
            ct);

        // A setup that was replaced meanwhile is not cleared, so the newer one stays visible.
        lock (_lock) { if (ReferenceEquals(_setup, setup)) _setup = null; }
        _logger.LogInformation("[Telegram] bot di progetto @{Bot} nel canale «{Channel}»", keys.BotUsername, keys.ChannelTitle);
    }

    private void Fail(Setup setup, string error, bool keepWaiting)
    {
        lock (_lock)
        {
            // A stale setup cannot overwrite the state of the current one.
            if (!ReferenceEquals(_setup, setup)) return;
            setup.Error = error;
            // With keepWaiting the state stays "waiting-channel" and only the error text changes.
            if (!keepWaiting) setup.State = "failed";
        }
    }

    private bool IsCurrent(Setup setup)
    {
        lock (_lock) return ReferenceEquals(_setup, setup);
    }

    /// <summary>
    /// Deep link that asks Telegram to add the bot to a channel, requesting the same two rights
    /// checked in WaitForChannelAsync.
    /// </summary>
    private static string ChannelLink(string botUsername) =>
        $"https://t.me/{botUsername}?startchannel&admin=post_messages+invite_users";

    private async Task RequireNoneOnOriginAsync(string root, CancellationToken ct)
    {
        // Without a repository or an origin there is nothing remote to check, and the method
        // returns early.
        bool repo = await IsRepositoryAsync(root, ct);
        if (repo && await OriginUrlAsync(root, ct) is not null)
        {
            // Lo storico dell'origin che ancora non ho.
            using (var scope = _scopes.CreateScope())
            {
                // The transport is resolved from its own scope, which is disposed once the fetch
                // ends.
                var fetch = await scope.ServiceProvider.GetRequiredService<INativeGitTransport>().FetchAsync(root, "origin", ct);
                if (!fetch.Ok)
                    throw new InvalidOperationException(UiText.Say(
                        $"Non riesco a leggere l'origin per controllare che il progetto non abbia già un bot: {fetch.Error}",
                        $"I cannot read the origin to check that the project has no bot yet: {fetch.Error}"));
            }
        }

        else return;

        var upstream = await _git.RunAsync(root, ["rev-parse", "--abbrev-ref", "--symbolic-full-name", "@{u}"], ct);
        // Uses the branch's upstream, such as "origin/main", and falls back to "origin/HEAD" when
        // none is configured.
        var reference = upstream.Ok ? upstream.Stdout.Trim() : "origin/HEAD";
        var remote = await _git.RunAsync(root, ["show", $"{reference}:.mde-keys.yml"], ct);
        // A failed show, including the case where the file is missing on that ref, means the
        // origin has no bot.
        if (!remote.Ok) return;
        if (ProjectKeysFile.ParseProjectBot(remote.Stdout, $"{reference}:.mde-keys.yml") is not null)
            throw new InvalidOperationException(UiText.Say(
                "Sull'origin il progetto ha già un bot Telegram: scarica gli aggiornamenti e usa quello.",
                "On the origin the project already has a Telegram bot: pull the updates and use that one."));
    }

    /// <summary>
    /// Il file non è tracciato da Git o ha commit non ancora pubblicati sull'upstream:
    /// gli altri non hanno ancora il bot.
    /// </summary>
    private async Task<bool> NotPublishedAsync(string root, CancellationToken ct)
    {
        // Outside a repository there is nothing to publish, so no warning is shown.
        if (!await IsRepositoryAsync(root, ct)) return false;
        // --error-unmatch fails for an untracked file, so an uncommitted keys file counts as
        // unpublished.
        if ((await _git.RunAsync(root, ["ls-files", "--error-unmatch", "--", ".mde-keys.yml"], ct)).Ok is false) return true;
        // Lists commits touching the file that the upstream lacks; without an upstream the command
        // fails and the result is false.
        var unpushed = await _git.RunAsync(root, ["log", "--oneline", "@{u}..HEAD", "--", ".mde-keys.yml"], ct);
        return unpushed.Ok && !string.IsNullOrWhiteSpace(unpushed.Stdout);
    }

    private async Task<bool> IsRepositoryAsync(string root, CancellationToken ct) =>
        (await _git.RunAsync(root, ["rev-parse", "--is-inside-work-tree"], ct)).Ok;

    private async Task<string?> OriginUrlAsync(string root, CancellationToken ct)
    {
        var result = await _git.RunAsync(root, ["remote", "get-url", "origin"], ct);
        return result.Ok ? result.Stdout.Trim() : null;
    }

    /// <summary>
    /// Repository GitHub leggibile senza autenticazione: a noi basta sapere se è pubblico.
    /// </summary>
    private async Task<bool> IsPublicGitHubAsync(string? origin, CancellationToken ct)
    {
        // Non-GitHub or unparsable origins count as not public.
        if (origin is null || GitHubRepo.Match(origin) is not { Success: true } m) return false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"https://api.github.com/repos/{m.Groups[1].Value}/{m.Groups[2].Value}");
            request.Headers.Add("User-Agent", "MDE-bot-project");
            using var response = await _http.CreateClient().SendAsync(request, ct);
            // Only a 200 from the unauthenticated request counts as public; any other status, or
            // any exception, gives false.
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[Telegram] visibilità del repository non leggibile da GitHub");
            return false;
        }
    }

    private static ProjectBotKeys RequireKeys(string projectRoot) =>
        ProjectKeysFile.ReadProjectBot(RequireRoot(projectRoot))
        ?? throw new InvalidOperationException(UiText.Say("Il progetto non ha un bot Telegram.", "The project has no Telegram bot."));

    private static string RequireRoot(string projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
            throw new ArgumentException(UiText.Say("Cartella del progetto inesistente.", "Project folder does not exist."));
        // Full path without trailing separators, so "/home/u/proj/" becomes "/home/u/proj".
        return Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string TokenChanged() => UiText.Say(
        "Telegram rifiuta il token del bot di progetto: probabilmente è stato rigenerato. Scarica gli aggiornamenti del progetto.",
        "Telegram rejects the project bot token: it was probably regenerated. Pull the project updates.");

    /// <summary>
    /// State and Error are changed only inside _lock; the other values stay fixed for the whole
    /// setup.
    /// </summary>
    private sealed class Setup(string root, string token, string botUsername, string state, CancellationTokenSource cts)
    {
        public string Root { get; } = root;
        public string Token { get; } = token;
        public string BotUsername { get; } = botUsername;
        public string State { get; set; } = state;
        public string? Error { get; set; }
        public CancellationTokenSource Cts { get; } = cts;
    }
}
