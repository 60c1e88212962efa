/*
 * Serves the api/redmine endpoints that let a project keep Redmine settings, test a connection,
 * and read, create or update issues and download their attachments. Settings live in two places:
 * the enabled flag, the encrypted API key and the last test result sit in the user settings
 * database, while the address, the project list and the text format are read and written by
 * RedmineConfigFile in the project's folder. Each issue operation first calls Context, which loads
 * both, checks them and yields either an error result to return at once or a connection carrying
 * the decrypted key. The remote call then runs inside Run, which turns a RedmineApiException into
 * a 400 and any other exception into a logged 500. Writes also pass EnsureWritable, so only
 * Redmine projects listed in the folder's configuration are changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.KnowledgeGraph;
using MdExplorer.Features.Services.Redmine;
using MdExplorer.Service.Models;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Utilities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Service.Controllers.Redmine;

/// <summary>
/// The Redmine integration: per-project settings, a connection test, and the issue
/// operations, each run with the caller's own key against the address the project's
/// folder configures.
/// </summary>
[ApiController]
[Route("api/redmine")]
public class RedmineController : ControllerBase
{
    /// <summary>
    /// SaveSettings and TestConnection treat this exact value, like an empty one, as meaning the
    /// stored key, so a key typed with this value would never be stored.
    /// </summary>
    private const string KeyMask = "********";
    /// <summary>
    /// Every read or write through it here is bracketed by BeginTransaction and Commit, including
    /// the read-only lookups in Load.
    /// </summary>
    private readonly IUserSettingsDB _userSettingsDB;
    /// <summary>
    /// Protect is used when SaveSettings stores a key; Unprotect is used in Context and
    /// TestConnection to get the key back for each remote call.
    /// </summary>
    private readonly IPasswordProtector _passwordProtector;
    private readonly IRedmineClient _client;
    private readonly ILogger<RedmineController> _logger;

    // The text formats the settings accept.
    private static readonly IReadOnlyList<string> TextFormats = RedmineConfig.TextFormats;

    public RedmineController(IUserSettingsDB userSettingsDB, IPasswordProtector passwordProtector, IRedmineClient client, ILogger<RedmineController> logger)
    {
        _userSettingsDB = userSettingsDB;
        _passwordProtector = passwordProtector;
        _client = client;
        _logger = logger;
    }

    // ------------------------------------------------------ the settings panel

    /// <summary>Everything the settings panel fills in; the key is kept encrypted in the
    /// settings database and never in the YAML.</summary>
    public class SettingsRequest
    {
        public bool Enabled { get; set; }
        public string? BaseUrl { get; set; }
        /// <summary>
        /// Blank entries are dropped and the rest trimmed and de-duplicated before they are written
        /// to the folder's configuration.
        /// </summary>
        public List<string>? Projects { get; set; }
        /// <summary>
        /// Trimmed and lower-cased, then checked against TextFormats; blank means no format, which
        /// blocks later writes that carry text.
        /// </summary>
        public string? TextFormatting { get; set; }
        /// <summary>The mask or an empty value keeps what is stored.</summary>
        public string? ApiKey { get; set; }
    }

    /// <summary>
    /// Without a ProjectId only the address and key in the request are used, and no test result is
    /// recorded.
    /// </summary>
    public class TestConnectionRequest
    {
        public Guid? ProjectId { get; set; }
        public string? BaseUrl { get; set; }
        public string? ApiKey { get; set; }
    }

    /// <summary>
    /// Merges the database row with the folder's configuration; the key itself is never returned,
    /// only whether one is stored (hasKey). With no settings row, enabled is false and both test
    /// fields are null.
    /// </summary>
    [HttpGet("settings/{projectId}")]
    public IActionResult GetSettings(Guid projectId)
    {
        var (project, s) = Load(projectId);
        if (project == null)
        {
            return NotFound(new { error = $"Project {projectId} not found" });
        }
        try
        {
            // A null from Read gives an empty config, so each field falls back to an empty string
            // or list; an InvalidOperationException from Read becomes a 400 carrying its message.
            var cfg = RedmineConfigFile.Read(project.Path) ?? new RedmineConfig();
            return Ok(new
            {
                projectId,
                enabled = s?.Enabled ?? false,
                hasKey = !string.IsNullOrEmpty(s?.ApiKeyEncrypted),
                baseUrl = cfg.BaseUrl ?? string.Empty,
                projects = cfg.Projects ?? new List<string>(),
                textFormatting = cfg.TextFormatting ?? string.Empty,
                lastTestedAt = s?.LastTestedAt,
                lastTestSuccess = s?.LastTestSuccess,
            });
        }
        catch (InvalidOperationException e)
        {
            return BadRequest(new { error = e.Message });
        }
    }

    /// <summary>
    /// Both checks below run before any database work, so a bad format or address leaves the stored
    /// settings and the folder's configuration unchanged.
    /// </summary>
    [HttpPut("settings/{projectId}")]
    public IActionResult SaveSettings(Guid projectId, [FromBody] SettingsRequest? req)
    {
        if (req == null)
        {
            return BadRequest(new { error = "body required" });
        }
        // For example " Markdown " becomes "markdown"; a blank value becomes null and is not
        // checked.
        var format = string.IsNullOrWhiteSpace(req.TextFormatting) ? null : req.TextFormatting.Trim().ToLowerInvariant();
        if (format != null && !TextFormats.Contains(format))
        {
            return BadRequest(new { error = UiText.Say($"Formato del testo «{req.TextFormatting}» sconosciuto: markdown o textile.", $"Unknown text formatting «{req.TextFormatting}»: markdown or textile.") });
        }
        var baseUrl = string.IsNullOrWhiteSpace(req.BaseUrl) ? null : req.BaseUrl.Trim().TrimEnd('/');
        if (baseUrl != null && !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
        {
            return BadRequest(new { error = UiText.Say($"«{baseUrl}» non è un indirizzo valido.", $"«{baseUrl}» is not a valid address.") });
        }

        try
        {
            _userSettingsDB.BeginTransaction();
            var project = _userSettingsDB.GetDal<Project>().GetList().FirstOrDefault(p => p.Id == projectId);
            // The transaction is committed even on a miss, so it is closed before the 404 is
            // returned.
            if (project == null)
            {
                _userSettingsDB.Commit();
                return NotFound(new { error = $"Project {projectId} not found" });
            }
            var dal = _userSettingsDB.GetDal<ProjectRedmineSettings>();
            // Updates the existing row for the project or creates a new one linked to it; Enabled
            // is always overwritten with the request's value.
            var entity = dal.GetList().FirstOrDefault(s => s.Project.Id == projectId) ?? new ProjectRedmineSettings { Project = project };
            entity.Enabled = req.Enabled;
            // The mask or an empty value keeps the stored key; only a typed value alters it.
            if (!string.IsNullOrEmpty(req.ApiKey) && req.ApiKey != KeyMask)
            {
                entity.ApiKeyEncrypted = _passwordProtector.Protect(req.ApiKey.Trim());
            }
            dal.Save(entity);
            _userSettingsDB.Commit();

            // For example [" core ", "", "core", "web"] gives ["core", "web"]; Distinct is
            // case-sensitive, so "Core" and "core" would both stay.
            var list = (req.Projects ?? new List<string>()).Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct().ToList();
            var path = project.Path;
            // The database row is already committed at this point, so an exception from Write is
            // reported as 400 or 500 without undoing it. When the address, list and format are all
            // empty, null is passed instead of an empty config.
            RedmineConfigFile.Write(path, baseUrl != null || list.Count > 0 || format != null
                ? new RedmineConfig { BaseUrl = baseUrl, Projects = list, TextFormatting = format }
                : null);
            return Ok(new { success = true });
        }
        catch (InvalidOperationException e)
        {
            return BadRequest(new { error = e.Message });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[RedmineController] SaveSettings failed for {ProjectId}", projectId);
            return StatusCode(500, new { error = e.Message });
        }
    }

    /// <summary>
    /// Always answers 200 once the body is present; success and error tell the outcome, and
    /// latencyMs measures the verification call alone.
    /// </summary>
    [HttpPost("test-connection")]
    public async Task<IActionResult> TestConnection([FromBody] TestConnectionRequest? req)
    {
        // The panel sends what it has on screen; an empty address means the one in
        // `.development.yml`, an empty key or the mask means the stored key.
        if (req == null)
        {
            return BadRequest(new { error = "body required" });
        }
        var baseUrl = req.BaseUrl?.Trim();
        var apiKey = req.ApiKey?.Trim();
        // Only with a ProjectId are the stored address and key consulted; an address or key typed
        // on screen takes precedence over them.
        if (req.ProjectId != null)
        {
            var (project, s) = Load(req.ProjectId.Value);
            try
            {
                if (string.IsNullOrEmpty(baseUrl) && project != null)
                {
                    baseUrl = RedmineConfigFile.Read(project.Path)?.BaseUrl;
                }
            }
            catch (InvalidOperationException e)
            {
                // A configuration read failure is reported in the same shape as a failed test, and
                // it is not recorded by RememberTest because the method returns here.
                return Ok(new { success = false, error = e.Message });
            }
            if (string.IsNullOrEmpty(apiKey) || apiKey == KeyMask)
            {
                if (!string.IsNullOrEmpty(s?.ApiKeyEncrypted))
                {
                    apiKey = _passwordProtector.Unprotect(s.ApiKeyEncrypted);
                }
            }
        }

        // The stopwatch spans only VerifyAsync, so the database lookups above are not counted in
        // latencyMs.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        RedmineUser? user = null;
        string? error = null;
        try
        {
            user = await _client.VerifyAsync(new RedmineConnection { BaseUrl = baseUrl, ApiKey = apiKey });
        }
        catch (RedmineApiException e)
        {
            // A RedmineApiException becomes the reported error; user stays null, so success is
            // false and the test is recorded as failed.
            error = e.Message;
        }
        sw.Stop();

        if (req.ProjectId != null)
        {
            // Records the outcome even when the project lookup found no settings row; RememberTest
            // then finds nothing and saves nothing.
            RememberTest(req.ProjectId.Value, user != null);
        }
        // Only the user's name and login are passed back, and the answer is 200 whether the test
        // succeeded or not.
        return Ok(new { success = user != null, error, user = user == null ? null : new { user.Name, user.Login }, latencyMs = sw.ElapsedMilliseconds });
    }

    // --------------------------------------------------------- the operations

    [HttpGet("issues")]
    public async Task<IActionResult> Issues([FromQuery] Guid projectId, [FromQuery] bool assignedToMe = false, [FromQuery] string? status = null, [FromQuery] string? tracker = null, [FromQuery] string? text = null, [FromQuery] string? projects = null, [FromQuery] int limit = 25)
    {
        // Context's error result (404 or 400) is returned unchanged; no call reaches Redmine
        // before it succeeds.
        var ctx = Context(projectId);
        if (ctx.Error != null)
        {
            return ctx.Error;
        }
        // By default the search covers the projects the folder's configuration lists; the
        // panel may name the projects to search instead.
        var scope = !string.IsNullOrWhiteSpace(projects)
            ? projects.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : ctx.Config.Projects ?? new List<string>();
        // A projects query such as "core, web," gives ["core", "web"]; without one the
        // configuration's list is searched, or an empty list when there is none. The response
        // echoes the scope, so the panel sees which projects were searched.
        return await Run(async () =>
        {
            var list = await _client.SearchIssuesAsync(ctx.Connection, new RedmineIssueQuery
            {
                Projects = scope,
                AssignedToMe = assignedToMe,
                Status = status,
                Tracker = tracker,
                Text = text,
                Limit = limit,
            });
            return new { projects = scope, count = list.Count, issues = list };
        });
    }

    [HttpGet("issue/{id:int}")]
    public async Task<IActionResult> Issue(int id, [FromQuery] Guid projectId)
    {
        var ctx = Context(projectId);
        if (ctx.Error != null)
        {
            return ctx.Error;
        }
        return await Run(async () =>
        {
            // The flag rides along so the panel can, on an edit, hold back values the raw
            // text cannot carry rather than write them back garbled.
            var configured = ctx.Config.TextFormatting;
            // The int route constraint means a non-numeric id never reaches this call.
            var detail = await _client.GetIssueAsync(ctx.Connection, id);
            return new { textFormatting = configured, issue = detail };
        });
    }

    /// <summary>
    /// Read-only: writable is only reported here, and nothing is refused when the project is not
    /// listed.
    /// </summary>
    [HttpGet("project-options")]
    public async Task<IActionResult> ProjectOptions([FromQuery] Guid projectId, [FromQuery] string project)
    {
        var ctx = Context(projectId);
        if (ctx.Error != null)
        {
            return ctx.Error;
        }
        return await Run(async () =>
        {
            // project is passed as given; Writable accepts either its identifier or its numeric id
            // against the configured list.
            var options = await _client.ProjectOptionsAsync(ctx.Connection, project);
            // `writable` says whether the folder's configuration lists this project.
            return new { textFormatting = ctx.Config.TextFormatting, writable = Writable(ctx.Config, options), options };
        });
    }

    /// <summary>The panel downloads an attachment the issue detail listed; the server
    /// fetches the caller's own file and keeps it in the project's
    /// <c>.md/redmine-attachments</c> folder, beside the notes that may link to it.</summary>
    public class DownloadRequest
    {
        public Guid ProjectId { get; set; }
    }

    [HttpPost("issue/{id:int}/attachment/{attachmentId:int}/download")]
    public async Task<IActionResult> DownloadAttachment(int id, int attachmentId, [FromBody] DownloadRequest? req)
    {
        if (req == null)
        {
            return BadRequest(new { error = "body required" });
        }
        var ctx = Context(req.ProjectId);
        if (ctx.Error != null)
        {
            return ctx.Error;
        }
        // The file is written under the project's folder, so a path missing on this machine is
        // refused before Redmine is called.
        if (string.IsNullOrWhiteSpace(ctx.ProjectPath) || !Directory.Exists(ctx.ProjectPath))
        {
            return BadRequest(new { error = "The project folder is not available on this machine, so there is nowhere to save the attachment." });
        }
        try
        {
            // The attachment is looked up in a fresh issue detail, so only attachments the issue
            // lists can be downloaded; on a miss the 400 lists the ids and names that do exist.
            var detail = await _client.GetIssueAsync(ctx.Connection, id);
            var attachment = detail.Attachments.FirstOrDefault(a => a.Id == attachmentId);
            if (attachment == null)
            {
                return BadRequest(new { error = UiText.Say($"La issue #{id} non ha un allegato {attachmentId}.", $"Issue #{id} has no attachment {attachmentId}."),
                    attachments = detail.Attachments.Select(a => new { a.Id, a.FileName }) });
            }
            // For issue 42 this is <project>/.md/redmine-attachments/42; CreateDirectory also
            // builds any missing parent folders.
            var folder = Path.Combine(ctx.ProjectPath, ".md", "redmine-attachments", id.ToString());
            Directory.CreateDirectory(folder);
            // The server's name alone could repeat two attachments apart: the id keeps them
            // in the folder, the sanitly kept name keeps the file readable.
            var target = Path.Combine(folder, $"{attachment.Id}_{SafeFileName(attachment.FileName)}");
            // Attachment 7 named "report.pdf" is saved as 7_report.pdf; File.Create overwrites a
            // file left by an earlier download of the same attachment.
            long size;
            using (var file = System.IO.File.Create(target))
            {
                // RequestAborted cancels the download if the caller disconnects. The using block
                // closes the file before FileInfo reads its length below.
                size = await _client.DownloadAttachmentAsync(ctx.Connection, attachment, file, HttpContext.RequestAborted);
            }
            // A negative size from DownloadAttachmentAsync falls back to the length on disk.
            // relativePath uses forward slashes, for example
            // ".md/redmine-attachments/42/7_report.pdf".
            return Ok(new
            {
                attachmentId = attachment.Id.ToString(),
                fileName = attachment.FileName,
                mimeType = MimeTypeOf(attachment),
                size = size >= 0 ? size : new FileInfo(target).Length,
                path = target,
                relativePath = Path.GetRelativePath(ctx.ProjectPath, target).Replace('\\', '/'),
            });
        }
        catch (RedmineApiException e)
        {
            // Redmine refusals carry authFailure, write errors become a 400 with their message,
            // and anything else is logged and answered with a 500.
            return BadRequest(new { error = e.Message, authFailure = e.IsAuthFailure });
        }
        catch (IOException e)
        {
            return BadRequest(new { error = $"Cannot save the attachment: {e.Message}" });
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[RedmineController] attachment download failed");
            return StatusCode(500, new { error = e.Message });
        }
    }

    /// <summary>The server names attachments as the server has them; a path fragment or a
    /// colon is kept out before the name becomes a file on this machine.</summary>
    internal static string SafeFileName(string? name)
    {
        // Backslashes become slashes so GetFileName keeps only the last segment on any platform;
        // invalid characters, slashes and colons become underscores, then spaces and trailing dots
        // are trimmed. For example "../../report.pdf." gives "report.pdf", while null, "" or ".."
        // give "attachment".
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((Path.GetFileName((name ?? string.Empty).Trim().Replace('\\', '/')) ?? string.Empty)
            .Select(c => invalid.Contains(c) || c == '/' || c == '\\' || c == ':' ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrEmpty(safe) || safe == "." || safe == ".." ? "attachment" : safe;
    }

    /// <summary>The server's declared type when it gave one; otherwise guessed from the
    /// extension.</summary>
    internal static string MimeTypeOf(RedmineAttachment attachment)
    {
        // application/octet-stream counts as no declared type, so the extension is tried:
        // "shot.PNG" gives image/png because the extension is lower-cased, and "data.bin" keeps
        // application/octet-stream.
        if (!string.IsNullOrWhiteSpace(attachment.ContentType) && attachment.ContentType != "application/octet-stream")
        {
            return attachment.ContentType;
        }
        return Path.GetExtension(attachment.FileName ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => string.IsNullOrWhiteSpace(attachment.ContentType) ? "application/octet-stream" : attachment.ContentType,
        };
    }

    /// <summary>
    /// Steps run in order: body check, Context, text-format check, then inside Run the target
    /// project's options are fetched and checked by EnsureWritable before CreateIssueAsync, so a
    /// refused project sends nothing to Redmine.
    /// </summary>
    [HttpPost("issue")]
    public async Task<IActionResult> CreateIssue([FromBody] IssueRequest? req)
    {
        if (req?.Change == null)
        {
            return BadRequest(new { error = "change required" });
        }
        var ctx = Context(req.ProjectId);
        if (ctx.Error != null)
        {
            return ctx.Error;
        }
        // MDE writes text in the server's own format, which is set per project; only a
        // change that carries text needs it.
        if (req.Change.Description != null && ctx.Config.TextFormatting == null)
        {
            // Any non-null Description, even an empty one, needs the format; the text is written
            // in the server's own format and that format is set per project.
            return NoTextFormat();
        }
        return await Run(async () =>
        {
            // The options are fetched so both the project's identifier and its numeric id can be
            // compared with the configured list.
            var options = await _client.ProjectOptionsAsync(ctx.Connection, req.Change.Project!);
            EnsureWritable(ctx.Config, options);
            var configured = ctx.Config.TextFormatting;
            var created = await _client.CreateIssueAsync(ctx.Connection, req.Change);
            return new { textFormatting = configured, issue = created };
        });
    }

    [HttpPut("issue/{id:int}")]
    public async Task<IActionResult> UpdateIssue(int id, [FromBody] IssueRequest? req)
    {
        if (req?.Change == null)
        {
            return BadRequest(new { error = "change required" });
        }
        var ctx = Context(req.ProjectId);
        if (ctx.Error != null)
        {
            return ctx.Error;
        }
        // A description or a note is text and needs the format; the other fields take no text.
        if ((req.Change.Description != null || !string.IsNullOrWhiteSpace(req.Change.Notes))
            && ctx.Config.TextFormatting == null)
        {
            // An empty Description still counts as text, while Notes count only when they hold
            // non-whitespace characters.
            return NoTextFormat();
        }
        return await Run(async () =>
        {
            // Writability is judged by the project the issue is in now, looked up by its numeric
            // id, before UpdateIssueAsync is called.
            var current = await _client.GetIssueAsync(ctx.Connection, id);
            var options = await _client.ProjectOptionsAsync(ctx.Connection, current.Project.Id.ToString());
            EnsureWritable(ctx.Config, options);
            var configured = ctx.Config.TextFormatting;
            var updated = await _client.UpdateIssueAsync(ctx.Connection, id, req.Change);
            return new { textFormatting = configured, issue = updated };
        });
    }

    public class IssueRequest
    {
        public Guid ProjectId { get; set; }
        public RedmineIssueChange? Change { get; set; }
    }

    /// <summary>
    /// Either Error alone is set, or ProjectPath, Config and Connection are; callers check Error
    /// first, and the null! fields are meaningful only when it is null.
    /// </summary>
    private sealed class RedmineContext
    {
        public string? ProjectPath;
        public IActionResult? Error;
        public RedmineConnection Connection = null!;
        public RedmineConfig Config = null!;
    }

    /// <summary>
    /// Checks run in order: project missing gives 404; no settings row or disabled, no stored key,
    /// an unreadable configuration or no address each give 400. The key is decrypted anew on every
    /// call.
    /// </summary>
    private RedmineContext Context(Guid projectId)
    {
        RedmineContext Fail(string message) => new() { Error = BadRequest(new { error = message }) };

        var (project, settings) = Load(projectId);
        if (project == null)
        {
            return new RedmineContext { Error = NotFound(new { error = $"Project {projectId} not found" }) };
        }
        if (settings == null || !settings.Enabled)
        {
            return Fail(UiText.Say("Redmine è spento per questo progetto (Impostazioni del progetto → Redmine).", "Redmine is off for this project (Project settings → Redmine)."));
        }
        if (string.IsNullOrEmpty(settings.ApiKeyEncrypted))
        {
            return Fail(UiText.Say("Manca la chiave API di Redmine (Impostazioni del progetto → Redmine).", "The Redmine API key is missing (Project settings → Redmine)."));
        }
        RedmineConfig? cfg;
        try
        {
            cfg = RedmineConfigFile.Read(project.Path);
        }
        catch (InvalidOperationException e)
        {
            return Fail(e.Message);
        }
        // A null cfg, meaning no configuration was read, also lands here, which is why the later
        // cfg! uses hold.
        if (string.IsNullOrWhiteSpace(cfg?.BaseUrl))
        {
            return Fail(UiText.Say("Manca l'indirizzo di Redmine in .development.yml (Impostazioni del progetto → Redmine).", "The Redmine address is missing in .development.yml (Project settings → Redmine)."));
        }
        return new RedmineContext
        {
            ProjectPath = project.Path,
            Config = cfg!,
            Connection = new RedmineConnection
            {
                BaseUrl = cfg!.BaseUrl,
                ApiKey = _passwordProtector.Unprotect(settings.ApiKeyEncrypted),
            },
        };
    }

    /// <summary>
    /// Both lookups share one transaction; settings is null for a project whose Redmine settings
    /// were never saved.
    /// </summary>
    private (Project?, ProjectRedmineSettings?) Load(Guid projectId)
    {
        _userSettingsDB.BeginTransaction();
        var project = _userSettingsDB.GetDal<Project>().GetList().FirstOrDefault(p => p.Id == projectId);
        var settings = _userSettingsDB.GetDal<ProjectRedmineSettings>().GetList().FirstOrDefault(s => s.Project.Id == projectId);
        _userSettingsDB.Commit();
        return (project, settings);
    }

    /// <summary>Records when the connection was last tested and whether it worked; a
    /// failure to store it is only logged.</summary>
    private void RememberTest(Guid projectId, bool ok)
    {
        // With no settings row nothing is created, so a test run before the first save leaves no
        // record. The time is stored in UTC.
        try
        {
            _userSettingsDB.BeginTransaction();
            var dal = _userSettingsDB.GetDal<ProjectRedmineSettings>();
            var settings = dal.GetList().FirstOrDefault(s => s.Project.Id == projectId);
            if (settings != null)
            {
                settings.LastTestedAt = DateTime.UtcNow;
                settings.LastTestSuccess = ok;
                dal.Save(settings);
            }
            _userSettingsDB.Commit();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "[RedmineController] could not persist LastTested* for {ProjectId}", projectId);
        }
    }

    /// <summary>MDE writes only to the Redmine projects this project's folder lists, matched
    /// by identifier or by numeric id.</summary>
    private static bool Writable(RedmineConfig cfg, RedmineProjectOptions options) =>
        (cfg.Projects ?? new List<string>()).Any(p =>
            string.Equals(p, options.Identifier, StringComparison.OrdinalIgnoreCase) || p == options.Id.ToString());

    /// <summary>
    /// Writable compares the identifier ignoring case and the numeric id as an exact string: with a
    /// configured list ["Core", "12"], a project with identifier "core" and id 12 passes. On
    /// failure the throw happens inside Run, so the caller gets a 400 listing the configured
    /// projects, or "none" when there are none.
    /// </summary>
    private static void EnsureWritable(RedmineConfig cfg, RedmineProjectOptions options)
    {
        if (!Writable(cfg, options))
        {
            var inFolder = cfg.Projects?.Count > 0 ? string.Join(", ", cfg.Projects) : UiText.Say("nessuno", "none");
            throw new RedmineApiException(
                UiText.Say($"MDE scrive solo nei progetti Redmine di questo progetto ({inFolder}), e «{options.Identifier}» non c'è: aggiungilo in Impostazioni del progetto → Redmine se deve esserci. Non ho mandato niente a Redmine.",
                           $"MDE writes only to this project's Redmine projects ({inFolder}), and «{options.Identifier}» is not one: add it in Project settings → Redmine if it should be. Nothing was sent to Redmine."));
        }
    }

    /// <summary>
    /// Returned before any remote call, so a missing format stops a text-bearing write without
    /// contacting Redmine.
    /// </summary>
    private IActionResult NoTextFormat() => BadRequest(new
    {
        error = UiText.Say(
            "Prima di scrivere testo su Redmine scegli il formato del server (markdown o textile) in Impostazioni del progetto → Redmine: l'API non lo dice.",
            "Before writing text to Redmine choose the server's formatting (markdown or textile) in Project settings → Redmine: the API does not tell."),
    });

    /// <summary>The uniform answer: 200 with the operation result, 400 with the server's
    /// refusal, so the editor can show it instead of a bare HTTP 500.</summary>
    private async Task<IActionResult> Run<T>(Func<Task<T>> call)
    {
        try
        {
            // Whatever object the call builds is serialized as the 200 body.
            return Ok(await call());
        }
        catch (RedmineApiException e)
        {
            // authFailure is passed through from the exception alongside its message.
            return BadRequest(new { error = e.Message, authFailure = e.IsAuthFailure });
        }
        catch (Exception e)
        {
            // Unexpected exceptions are logged here, since the 500 body carries only the message.
            _logger.LogError(e, "[RedmineController] call failed");
            return StatusCode(500, new { error = e.Message });
        }
    }
}
