using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MdExplorer.Features;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.KnowledgeGraph;

namespace MdExplorer.Services.Telegram;

/// <summary>
/// Il telecomando Telegram della PROPRIA installazione: ascolta getUpdates dal bot
/// personale dell'utente e risponde ai comandi leggeri.
/// <para>
/// Una sola installazione ascolta per bot: chi prende il bot è in <c>listening</c>, gli
/// altri restano <c>standby</c>; il passaggio (<i>riprendi il controllo</i>) è una
/// scrittura in <c>UserDB.Setting</c>.
/// </para>
/// </summary>
public sealed class TelegramRemoteService : BackgroundService
{
    const int LongPollSeconds = 25;

    readonly TelegramSettingsStore _store;
    readonly IPasswordProtector _protector;
    readonly TelegramBotApi _api;
    readonly ILogger<TelegramRemoteService> _logger;

    readonly object _lock = new();
    string? _token;
    string? _botUsername;
    long _ownerId;
    string? _ownerName;
    bool _enabled;
    string? _role;
    string? _installationName;
    string? _lastError;
    CancellationTokenSource? _listenCts;
    CancellationToken _stopping;

    const int RetrySeconds = 10;

    public TelegramRemoteService(
        TelegramSettingsStore store,
        IPasswordProtector protector,
        TelegramBotApi api,
        ILogger<TelegramRemoteService> logger)
    {
        _store = store;
        _protector = protector;
        _api = api;
        _logger = logger;
    }

    /// <summary>Nome di questa installazione: default = nome del PC, modificabile.
    /// Se non si riesce a leggerlo dal DB utente è il nome del PC.</summary>
    public string InstallationName => _installationName ?? Environment.MachineName;

    /// <summary>Il Telegram ID che comanda (0 = niente bot collegato).</summary>
    public long OwnerId
    {
        get { lock (_lock) return _ownerId; }
    }

    /// <summary>
    /// Lo stato del telecomando, assemblato qui: Impostazioni e overlay lo leggono
    /// invece di ricostruirlo a modo loro.
    /// </summary>
    public TelegramRemoteStatus Status
    {
        get
        {
            lock (_lock)
            {
                // Built in one lock so state, names and error are read together.
                return new TelegramRemoteStatus(State(), InstallationName, _botUsername, _ownerName, _lastError);
            }
        }
    }

    string State()
    {
        // Order matters: no token outranks "off", and any role other than "standby" counts as
        // listening.
        if (_token is null) return "not-connected";
        if (!_enabled) return "off";
        return _role == "standby" ? "standby" : "listening";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stored before LoadAndReconcile, so the first listener is linked to the host token.
        _stopping = stoppingToken;
        // Il DB utente può partire in ritardo rispetto a noi: un token già salvato non
        // va perso perché il telecomando si è avviato per primo. Si ritenta finché il
        // DB non risponde, senza mai bloccare l'host.
        var attempt = 1;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                LoadAndReconcile();
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Telegram] impostazioni non leggibili dal DB utente (tentativo {Attempt}), riprovo tra {Seconds} s",
                    attempt, RetrySeconds);
                // Keeps the DB error visible in Status while retries continue.
                lock (_lock) _lastError = ex.Message;
            }
            // Cancelling during the wait ends the service without another attempt.
            try { await Task.Delay(TimeSpan.FromSeconds(RetrySeconds), stoppingToken); }
            catch (OperationCanceledException) { return; }
            attempt++;
        }
    }

    /// <summary>
    /// Runs only after the store read succeeds, so a DB failure leaves the fields as they were and
    /// ExecuteAsync retries. Everything after the read happens under one lock, so Status never
    /// shows a half-loaded mix.
    /// </summary>
    void LoadAndReconcile()
    {
        IReadOnlyDictionary<string, string> values = _store.ReadAll();
        lock (_lock)
        {
            _lastError = null;
            _installationName = values.GetValueOrDefault(TelegramSettingsStore.InstallationName);
            if (values.GetValueOrDefault(TelegramSettingsStore.TokenProtected) is { } sealedToken)
            {
                // If decryption fails, _token keeps its previous value, which is null at startup,
                // and State() reports "not-connected".
                try { _token = _protector.Unprotect(sealedToken); }
                catch (Exception ex)
                {
                    _lastError = UiText.Say(
                        "Il token del bot salvato non si riesce a decifrare su questo computer: ricollega il bot da Impostazioni → Telegram.",
                        "The saved bot token cannot be decrypted on this computer: reconnect the bot from Settings → Telegram.");
                    _logger.LogError(ex, "[Telegram] token non decifrabile");
                }
            }
            _botUsername = values.GetValueOrDefault(TelegramSettingsStore.BotUsername);
            // A missing or non-numeric owner becomes 0, meaning no owner.
            _ownerId = long.TryParse(values.GetValueOrDefault(TelegramSettingsStore.OwnerId), out var oid) ? oid : 0;
            _ownerName = values.GetValueOrDefault(TelegramSettingsStore.OwnerName);
            // Only the exact value "1" turns the remote control on.
            _enabled = values.GetValueOrDefault(TelegramSettingsStore.Enabled) == "1";
            _role = values.GetValueOrDefault(TelegramSettingsStore.Role) ?? "listening"; // niente ruolo → unica installazione
            Reconcile();
        }
    }

    /// <summary>
    /// Collega il bot di questa installazione: il salvataggio e il listener nello stesso
    /// passo, così «collegato» non resta mai una promessa. Attiva l'ascolto su QUESTA
    /// installazione e annuncia al proprietario su quale PC sta rispondendo.
    /// </summary>
    public async Task ConnectAsync(string token, long botId, string botUsername, long ownerId, string ownerName, CancellationToken ct)
    {
        // The DB write comes first: if it throws, memory and the listener stay unchanged.
        _store.Write(new Dictionary<string, string?>
        {
            [TelegramSettingsStore.TokenProtected] = _protector.Protect(token),
            [TelegramSettingsStore.BotId] = botId.ToString(),
            [TelegramSettingsStore.BotUsername] = botUsername,
            [TelegramSettingsStore.OwnerId] = ownerId.ToString(),
            [TelegramSettingsStore.OwnerName] = ownerName,
            [TelegramSettingsStore.Enabled] = "1",
            [TelegramSettingsStore.Role] = "listening",
        });
        lock (_lock)
        {
            _token = token;
            _botUsername = botUsername;
            _ownerId = ownerId;
            _ownerName = ownerName;
            _enabled = true;
            _role = "listening";
            _lastError = null;
            Reconcile();
        }
        // Announced after Reconcile, so AnnounceAsync reads the new token and owner.
        await AnnounceAsync(UiText.Say(
            $"Collegato: ora ti risponde «{InstallationName}».",
            $"Connected: «{InstallationName}» answers you now."), ct);
    }

    /// <summary>Accende/spegne il telecomando di QUESTA installazione dal toggle in
    /// Impostazioni; il ruolo si riallinea a <c>listening</c>.</summary>
    public async Task SetEnabledAsync(bool enabled, CancellationToken ct)
    {
        RequireBot();
        bool wasListening;
        // Read before the change: switching off announces only if it was listening, and switching
        // on announces only if it was not.
        lock (_lock) wasListening = State() == "listening";
        // Spegnendo, il proprietario viene avvisato finché il bot ascolta ancora.
        if (!enabled && wasListening)
            await AnnounceAsync(UiText.Say(
                $"Telecomando spento su «{InstallationName}».",
                $"Remote control switched off on «{InstallationName}»."), ct);
        // Role null deletes the row; on reload a missing role defaults to "listening".
        _store.Write(new Dictionary<string, string?>
        {
            [TelegramSettingsStore.Enabled] = enabled ? "1" : "0",
            [TelegramSettingsStore.Role] = enabled ? "listening" : null,
        });
        lock (_lock)
        {
            _enabled = enabled;
            // Enabling also clears a previous "standby", which is how TakeControlAsync reclaims
            // the bot.
            _role = "listening";
            _lastError = null;
            Reconcile();
        }
        // L'annuncio del collegamento vale anche qui: chi riaccende sa quale
        // installazione gli risponde.
        if (enabled && !wasListening)
            await AnnounceAsync(UiText.Say(
                $"Ora ti risponde «{InstallationName}».",
                $"«{InstallationName}» answers you now."), ct);
    }

    /// <summary>Si prende il bot: l'altra installazione scenderà in standby al primo
    /// <c>409</c>.</summary>
    public Task TakeControlAsync(CancellationToken ct) => SetEnabledAsync(true, ct);

    /// <summary>«Disconnetti»: scarica il token e il proprietario da questa
    /// installazione e spegne l'ascolto, avvisando prima il proprietario.</summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        // Prima il collegamento lascia l'ascolto: l'annuncio del telecomando spento
        // avrebbe trovato token e proprietario già a vuoto.
        await SetEnabledAsync(false, ct);
        // Poi si scarica il bot.
        _store.Write(new Dictionary<string, string?>
        {
                    [TelegramSettingsStore.TokenProtected] = null,
                    [TelegramSettingsStore.BotId] = null,
                    [TelegramSettingsStore.BotUsername] = null,
                    [TelegramSettingsStore.OwnerId] = null,
                    [TelegramSettingsStore.OwnerName] = null,
                    [TelegramSettingsStore.Enabled] = null,
                    [TelegramSettingsStore.Role] = null,
        });
        lock (_lock)
        {
            // The store is cleared before memory; Reconcile then cancels any listener still
            // registered.
            _token = null;
            _botUsername = null;
            _ownerId = 0;
            _ownerName = null;
            _enabled = false;
            Reconcile();
        }
    }

    /// <summary>Nome di questa installazione, per i propri messaggi: default = nome
    /// del PC, ma si può cambiarlo se il PC ha un nome poco parlante.</summary>
    public void SetInstallationName(string name)
    {
        name = name?.Trim();
        // The length is checked after trimming; null fails here too.
        if (string.IsNullOrEmpty(name) || name.Length > 64)
            throw new ArgumentException(UiText.Say("Il nome dell'installazione va da 1 a 64 caratteri.", "The installation name must be 1 to 64 characters."));
        // Written to the DB before memory, so a failed write leaves the old name in use.
        _store.Write(TelegramSettingsStore.InstallationName, name);
        lock (_lock) _installationName = name;
    }

    void RequireBot()
    {
        lock (_lock)
        {
            if (_token is null)
                throw new InvalidOperationException(UiText.Say("Nessun bot Telegram collegato a questa installazione: prima «Collega».", "No Telegram bot connected to this installation: «Connect» first."));
        }
    }

    /// <summary>Chiamatore già dentro il lock.</summary>
    void Reconcile()
    {
        // Every state change goes through here. The old listener is always cancelled first, so at
        // most one ListenAsync loop per instance keeps polling.
        _listenCts?.Cancel();
        _listenCts = null;
        if (State() != "listening" || _stopping.IsCancellationRequested) return;
        // Linking to the host token means host shutdown also ends the poll loop.
        _listenCts = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
        // Token and cancellation token are captured now, so the loop keeps the token it started
        // with even if _token changes later.
        var token = _token!;
        var ct = _listenCts.Token;
        _ = Task.Run(() => ListenAsync(token, ct));
    }

    async Task ListenAsync(string token, CancellationToken ct)
    {
        // Offset 0 asks Telegram for the oldest update not yet confirmed.
        long offset = 0;
        _logger.LogInformation("[Telegram] in ascolto su @{Bot}", _botUsername);
        while (!ct.IsCancellationRequested)
        {
            JsonNode? updates;
            try
            {
                updates = await _api.CallAsync(token, "getUpdates", new
                {
                    offset,
                    timeout = LongPollSeconds,
                    allowed_updates = new[] { "message" },
                }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (TelegramApiException api) when (api.ErrorCode == 409)
            {
                // Un'altra installazione ascolta lo stesso bot: questa passa in standby.
                _logger.LogInformation("[Telegram] un'altra installazione ascolta @{Bot}: passo in attesa", _botUsername);
                // Persisted so that after a restart State() reads "standby" and this installation
                // does not start listening again on its own.
                _store.Write(TelegramSettingsStore.Role, "standby");
                lock (_lock)
                {
                    _role = "standby";
                    // Clears the field only if it still belongs to this loop, so a newer listener
                    // started by Reconcile is not dropped.
                    if (_listenCts?.Token == ct) _listenCts = null;
                }
                break;
            }
            catch (TelegramApiException api) when (api.ErrorCode == 401)
            {
                _logger.LogWarning("[Telegram] token rifiutato da Telegram (401)");
                lock (_lock)
                {
                    _lastError = UiText.Say(
                        "Telegram rifiuta il token del bot (rigenerato altrove o bot cancellato): ricollega il bot da Impostazioni → Telegram.",
                        "Telegram rejects the bot token (regenerated elsewhere or bot deleted): reconnect the bot from Settings → Telegram.");
                    if (_listenCts?.Token == ct) _listenCts = null;
                }
                break;
            }
            catch (Exception ex)
            {
                // Any other failure keeps the loop alive: the error is shown in Status and polling
                // retries every RetrySeconds.
                lock (_lock) _lastError = UiText.Say($"Telegram non risponde: {ex.Message}", $"Telegram is not answering: {ex.Message}");
                try { await Task.Delay(TimeSpan.FromSeconds(RetrySeconds), ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            // A successful poll clears the error left by an earlier failed poll.
            lock (_lock) _lastError = null;

            foreach (var update in updates!.AsArray())
            {
                // The offset is set before handling. Telegram then never returns this update
                // again, even if HandleAsync fails; update_id 1000 gives offset 1001.
                offset = update!["update_id"]!.GetValue<long>() + 1;
                try { await HandleAsync(token, update["message"], ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // offset - 1 is the update_id that failed; one bad message does not stop the
                    // loop.
                    _logger.LogError(ex, "[Telegram] update {Id}", offset - 1);
                }
            }
        }
    }

    async Task HandleAsync(string token, JsonNode? message, CancellationToken ct)
    {
        if (message is null) return;
        // Solo il proprietario in chat privata: il bot può anche finire in un gruppo.
        var fromId = message["from"]?["id"]?.GetValue<long>();
        var chatType = message["chat"]?["type"]?.GetValue<string>();
        // A message without "from" gives null, which never equals the owner, so it is ignored.
        if (fromId != _ownerId || chatType != "private") return;

        // Non-text messages become "" and get the default reply.
        var text = message["text"]?.GetValue<string>()?.Trim() ?? "";

        string reply = text switch
        {
            "/start" => UiText.Say(
                $"Sono MdExplorer su «{InstallationName}». Il telecomando è acceso.",
                $"I am MdExplorer on «{InstallationName}». Remote control is on."),
            "/stato" or "/status" => UiText.Say($"«{InstallationName}» è in ascolto.", $"«{InstallationName}» is listening."),
            // Il dialogo non è di questa fase: niente pappagallo, una risposta onesta.
            _ => UiText.Say($"Ricevuto da «{InstallationName}». Il dialogo con Mark arriva nella prossima fase.",
                            $"Received by «{InstallationName}». The dialogue with Mark comes in the next phase."),
        };
        await _api.SendMessageAsync(token, _ownerId, reply, ct);
    }

    /// <summary>Messaggio di servizio del telecomando (spegnimento/disconnessione):
    /// non deve mai far saltare l'azione che lo accompagna.</summary>
    async Task AnnounceAsync(string text, CancellationToken ct)
    {
        string? token;
        long ownerId;
        lock (_lock) { token = _token; ownerId = _ownerId; }
        // Without a token or owner the notice is skipped silently.
        if (token is null || ownerId == 0) return;
        // Cancellation still propagates; any other send failure is only logged and shown, and the
        // action goes on.
        try { await _api.SendMessageAsync(token, ownerId, text, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "[Telegram] avviso non consegnato");
            lock (_lock) _lastError = UiText.Say($"Avviso su Telegram non consegnato: {ex.Message}", $"Telegram notice not delivered: {ex.Message}");
        }
    }
}
