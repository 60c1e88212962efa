using Microsoft.AspNetCore.Mvc;
using MdExplorer.Services.Telegram;

namespace MdExplorer.Service.Controllers.Telegram;

/// <summary>
/// Remote control Telegram: stato + pairing guidato + kill switch. Lo stato non
/// contiene mai segreti (solo flag + @username pubblico), come config.get.
/// </summary>
[Route("api/telegram")]
[ApiController]
public class TelegramController : ControllerBase
{
    private readonly TelegramRemoteService _remote;
    private readonly TelegramPairingService _pairing;
    private readonly ProjectBotService _projectBot;

    public TelegramController(
        TelegramRemoteService remote,
        TelegramPairingService pairing,
        ProjectBotService projectBot)
    {
        _remote = remote;
        _pairing = pairing;
        _projectBot = projectBot;
    }

    [HttpGet("status")]
    public IActionResult GetStatus() => Ok(_remote.Status);

    /// <summary>
    /// Avvia o supera il pairing guidato: genera nonce + deep link. Body
    /// `{ "action": "newInstallation" }` per il doppio bot.
    /// </summary>
    [HttpPost("pairing")]
    public Task<IActionResult> StartPairing([FromBody] PairingRequest request, CancellationToken ct) =>
        Run(async () => Ok(await _pairing.StartAsync(request?.Action ?? "connect", request?.ProjectPath, ct)));

    /// <summary>Stato del pairing: waiting / confirmed / none.</summary>
    [HttpGet("pairing")]
    public Task<IActionResult> PollPairing(CancellationToken ct) =>
        Run(async () => Ok(await _pairing.PollAsync(ct) ?? (object)new { stage = "none" }));

    /// <summary>SVG del QR del deep link in pairing (solo contenuto pubblico).</summary>
    [HttpGet("pairing/qr")]
    public IActionResult PairingQr()
    {
        var link = _pairing.CurrentLink;
        // With no pairing in progress there is no link to encode, so this returns 404 rather than
        // an empty image.
        if (link == null)
            return NotFound();

        // The QR data object is disposable, hence the using. ECC level M is used, and
        // GetGraphic(6) draws each module 6 units wide.
        using var qrData = new QRCoder.QRCodeGenerator().CreateQrCode(link, QRCoder.QRCodeGenerator.ECCLevel.M);
        var svg = new QRCoder.SvgQRCode(qrData).GetGraphic(6);
        return Content(svg, "image/svg+xml");
    }

    [HttpPost("pairing/confirm")]
    public Task<IActionResult> ConfirmPairing(CancellationToken ct) =>
        Run(async () =>
        {
            await _pairing.ConfirmAsync(ct);
            // Responds with the refreshed remote status rather than a pairing stage.
            return Ok(_remote.Status);
        });

    [HttpDelete("pairing")]
    public Task<IActionResult> CancelPairing(CancellationToken ct) =>
        Run(async () =>
        {
            await _pairing.CancelAsync(ct);
            return Ok(new { stage = "none" });
        });

    /// <summary>Kill switch: mostra/nasconde il pannello + connessione.</summary>
    [HttpPost("enabled")]
    public Task<IActionResult> SetEnabled([FromBody] EnabledRequest request, CancellationToken ct) =>
        Run(async () =>
        {
            await _remote.SetEnabledAsync(request.Enabled, ct);
            return Ok(_remote.Status);
        });

    [HttpPost("take-control")]
    public Task<IActionResult> TakeControl(CancellationToken ct) =>
        Run(async () =>
        {
            await _remote.TakeControlAsync(ct);
            return Ok(_remote.Status);
        });

    [HttpPost("disconnect")]
    public Task<IActionResult> Disconnect(CancellationToken ct) =>
        Run(async () =>
        {
            await _remote.DisconnectAsync(ct);
            return Ok(_remote.Status);
        });

    /// <summary>Override effimero del nome installazione per questa sessione.</summary>
    [HttpPut("installation-name")]
    public Task<IActionResult> SetInstallationName([FromBody] NameRequest request) =>
        Run(() =>
        {
            _remote.SetInstallationName(request?.Name);
            // A synchronous call wrapped in a completed task so that it still goes through Run's
            // error mapping.
            return Task.FromResult<IActionResult>(Ok(_remote.Status));
        });

    // --- Telegram Bot per progetto ---

    /// <summary>Stato del bot del progetto.</summary>
    [HttpGet("project")]
    public Task<IActionResult> ProjectStatus([FromQuery] string path, CancellationToken ct) =>
        Run(async () => Ok(await _projectBot.StatusAsync(path, ct)));

    /// <summary>
    /// Verifica tecnica del bot del progetto.
    /// </summary>
    [HttpGet("project/preflight")]
    public Task<IActionResult> ProjectPreflight([FromQuery] string path, CancellationToken ct) =>
        Run(async () => Ok(await _projectBot.PreflightAsync(path, ct)));

    /// <summary>Il client non aspetta più il QR: annulla la scansione in sospeso.</summary>
    [HttpDelete("project/setup")]
    public IActionResult CancelProjectSetup([FromQuery] string path)
    {
        // Not routed through Run, so an exception here is not turned into a 400.
        _projectBot.CancelSetup(path);
        return Ok(new { stage = "none" });
    }

    /// <summary>
    /// Prepara l'invito del progetto e restituisce il deep link.
    /// </summary>
    [HttpPost("project/invite")]
    public Task<IActionResult> ProjectInvite([FromBody] ProjectRequest request, CancellationToken ct) =>
        Run(async () => Ok(new { deepLink = await _projectBot.InviteAsync(request?.ProjectPath, ct) }));

    /// <summary>Prova il bot già configurato del progetto.</summary>
    [HttpPost("project/test")]
    public Task<IActionResult> ProjectTest([FromBody] ProjectRequest request, CancellationToken ct) =>
        Run(async () =>
        {
            await _projectBot.SendTestAsync(request?.ProjectPath, ct);
            return Ok(new { ok = true });
        });

    /// <summary>
    /// QR generico del link. Accetta solo link Telegram.
    /// </summary>
    [HttpGet("qr")]
    public IActionResult Qr([FromQuery] string text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith("https://t.me/", StringComparison.Ordinal)
            || text.Length > 512)
            return BadRequest(new { error = "solo link https://t.me/" });

        // Uses the same encoding as the pairing QR: ECC level M, 6 units per module.
        using var qrData = new QRCoder.QRCodeGenerator().CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        var svg = new QRCoder.SvgQRCode(qrData).GetGraphic(6);
        return Content(svg, "image/svg+xml");
    }

    /// <summary>
    /// Only these four exception types become a 400 with the message as the body. Any other
    /// exception propagates past this wrapper.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task<IActionResult>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception e) when (
            e is InvalidOperationException || e is ArgumentException
            || e is TelegramApiException || e is HttpRequestException)
        {
            return BadRequest(new { error = e.Message });
        }
    }

    /// <summary>
    /// A missing body or property arrives as null despite the non-nullable types. StartPairing
    /// falls back to "connect" when Action is absent.
    /// </summary>
    public sealed record PairingRequest(string Action, string ProjectPath);
    public sealed record ProjectRequest(string ProjectPath);
    public sealed record EnabledRequest(bool Enabled);
    public sealed record NameRequest(string Name);
}
