/*
 * Runs a background pass, one per SignalR connection, over the images of one Markdown document,
 * and streams each step to that client as a "documentTidyProgress" event. RunAsync registers a
 * linked cancellation source under the connection id and refuses a second run for the same id.
 * Cancel signals that source, and RunInternalAsync's finally block removes and disposes it.
 * RunInternalAsync reads the document, lists its pending images and picks the project's engine. It
 * then hands each image in turn to a DocumentImageTidier, counts the outcomes and sends phases
 * such as started, looking, thinking, comment and done. Thinking lines are chained so that they
 * reach the client in the order they were produced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MdExplorer.Abstractions.DB;
using MdExplorer.Features.Commands;
using MdExplorer.Features.Diagrams;
using MdExplorer.Features.Services.Ocr;
using MdExplorer.Features.Utilities;
using MdExplorer.Hubs;
using MdExplorer.Service;
using MdExplorer.Services.LlmSessions;
using MdExplorer.Services.MarkActions;
using static MdExplorer.Features.Services.UiText;
using MdExplorer.Utilities;

namespace MdExplorer.Services.MarkActions
{
    /// <summary>
    /// Mark looks at the images of a document one by one in the background and reports over
    /// SignalR what it is doing with each of them.
    ///
    /// The engine is a LlmSessions.OneShotReadOnlySession: it sees the document's project folder
    /// and can read the images, and is told it must not write anything.
    /// </summary>
    public class DocumentTidyJobService : IDocumentTidyJobService
    {
        /// <summary>
        /// Event name the client listens on; every payload carries a "phase" field that tells the
        /// stages apart.
        /// </summary>
        private const string ProgressEvent = "documentTidyProgress";
        /// <summary>
        /// Prompt names are resolved per project by MdeAssetResolver and loaded through
        /// LoadPromptBody on each run.
        /// </summary>
        private const string PromptName = "mde-doc-tidy";
        private const string RedrawPromptName = "mde-doc-tidy-redraw";

        private readonly ILogger<DocumentTidyJobService> _logger;
        private readonly IHubContext<MonitorMDHub> _hubContext;
        private readonly OneShotReadOnlySession _llm;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly PlantumlServer _plantuml;

        /// <summary>
        /// One entry per connection id while a job runs. RunAsync adds it, the finally block of
        /// RunInternalAsync removes it, and Cancel looks it up, so a connection has at most one job
        /// at a time.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new ConcurrentDictionary<string, CancellationTokenSource>();

        public DocumentTidyJobService(
            ILogger<DocumentTidyJobService> logger,
            IHubContext<MonitorMDHub> hubContext,
            OneShotReadOnlySession llm,
            IServiceScopeFactory scopeFactory,
            PlantumlServer plantuml)
        {
            _logger = logger;
            _hubContext = hubContext;
            _llm = llm;
            _scopeFactory = scopeFactory;
            _plantuml = plantuml;
        }

        /// <summary>
        /// Validates the request, claims the connection's slot and returns the job task. If a
        /// second call arrives for a connection whose job is still running, TryAdd fails, the new
        /// source is disposed and the call throws, while the first job carries on.
        /// </summary>
        public Task RunAsync(string connectionId, string documentFullPath, string projectPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(connectionId))
            {
                throw new ArgumentException("connectionId is required", nameof(connectionId));
            }

            // Linked so that either the caller's token or a later Cancel call stops the job.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            if (!_running.TryAdd(connectionId, cts))
            {
                cts.Dispose();
                throw new InvalidOperationException(Say(
                    "Mark sta già sistemando un documento per questa sessione.",
                    "Mark is already tidying a document for this session."));
            }

            return RunInternalAsync(connectionId, documentFullPath, projectPath, cts);
        }

        /// <summary>
        /// Does nothing for a blank or unknown id. ObjectDisposedException is swallowed because the
        /// job's finally block may dispose the source between the lookup and Cancel.
        /// </summary>
        public void Cancel(string connectionId)
        {
            if (!string.IsNullOrWhiteSpace(connectionId) && _running.TryGetValue(connectionId, out var cts))
            {
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Every exit path, including "nothing" and "no-engine", passes through the finally block,
        /// so the connection's slot is always freed.
        /// </summary>
        private async Task RunInternalAsync(string connectionId, string documentFullPath, string projectPath, CancellationTokenSource cts)
        {
            var ct = cts.Token;
            var documentName = Path.GetFileName(documentFullPath);
            var described = 0;
            var transcribed = 0;
            var captioned = 0;
            var redrawn = 0;
            var toCheck = 0;
            var skipped = 0;
            var failed = 0;

            try
            {
                // A null from RelativeOrNull is treated like a missing file: the exception lands
                // in the general catch and the client gets the "error" phase.
                if (PathContainment.RelativeOrNull(projectPath, documentFullPath) == null || !File.Exists(documentFullPath))
                {
                    throw new FileNotFoundException(Say("Il documento non c'è: " + documentFullPath, "The document does not exist: " + documentFullPath));
                }

                var documentText = await File.ReadAllTextAsync(documentFullPath, ct);
                var pending = DocumentImageTidier.PendingImages(documentText);
                // Images counted here are not tidied; their number appears only in the closing
                // "done" text and its alreadyCaptioned field.
                var skippedAtBirth = DocumentImageTidy.InlineWithAlternativeText(documentText);

                if (pending.Count == 0)
                {
                    await SendAsync(connectionId, new { phase = "nothing", document = documentName });
                    return;
                }

                MarkAgentEngine engine;
                string model;

                // The scope lives only for the settings lookup and is disposed before the
                // long-running image work begins.
                using (var scope = _scopeFactory.CreateScope())
                {
                    (engine, model) = ProjectsManager.ProjectEngine(scope.ServiceProvider.GetService<IUserSettingsDB>(), projectPath);
                }

                // A non-null reason means the engine cannot be used; the client is told and the
                // job ends without counting as an error.
                var whyNot = ReadOnlyEngineSessions.WhyNot(engine);

                if (whyNot != null)
                {
                    await SendAsync(connectionId, new { phase = "no-engine", document = documentName, detail = whyNot });
                    _logger.LogInformation("[DocumentTidy] {Document}: {Why}", documentName, whyNot);
                    return;
                }

                var thinkingLock = new object();
                // The tail of a chain of sends. Each new line is continued after the previous
                // send, whatever that send's outcome, and Unwrap makes the chain wait for the send
                // itself, so lines arrive in order even when callbacks fire quickly.
                var thinkingSends = Task.CompletedTask; // in order: back to the front end in this order

                void OnStage(string line)
                {
                    lock (thinkingLock)
                    {
                        thinkingSends = thinkingSends.ContinueWith(
                            _ => SendAsync(connectionId, new { phase = "thinking", text = line }),
                            CancellationToken.None,
                            TaskContinuationOptions.None,
                            TaskScheduler.Default).Unwrap();
                    }
                }

                // Returns the current tail of the chain; awaiting it means every line queued so
                // far has been sent.
                Task DrainThinking()
                {
                    lock (thinkingLock) { return thinkingSends; }
                }

                // Generator handed to the tidier. Thinking events are buffered in ThinkingLines,
                // and any other event first flushes that buffer and then goes out itself, so the
                // order is kept. The finally block flushes leftover reasoning even when the call
                // fails.
                async Task<string> GenerateAsync(string prompt)
                {
                    var reasoning = new ThinkingLines(OnStage);

                    try
                    {
                        return await _llm.AskAsync(projectPath, engine, model, prompt, "document-tidy",
                            "le immagini del documento si guardano soltanto: nel documento scrive MdExplorer", ct, mirrorToMarkView: false,
                            onEvent: (kind, text) =>
                            {
                                if (kind == "thinking")
                                {
                                    reasoning.Add(text);
                                }
                                else
                                {
                                    reasoning.Flush();
                                    OnStage(text);
                                }
                            });
                    }
                    finally
                    {
                        reasoning.Flush();
                    }
                }

                // Both prompts are read here, inside the try, so a missing prompt file ends in the
                // "error" phase. Setting OnStage lets the tidier's own stage lines join the same
                // ordered chain.
                var tidier = new DocumentImageTidier(documentFullPath, projectPath,
                    LoadPromptBody(projectPath, PromptName), LoadPromptBody(projectPath, RedrawPromptName), GenerateAsync, new PlantumlBlockVerifier(_plantuml.CheckAsync))
                {
                    OnStage = OnStage
                };

                // The wording switches on the count: exactly one image gets the singular text,
                // otherwise the count is spelled out.
                await SendAsync(connectionId, new
                {
                    phase = "started",
                    document = documentName,
                    total = pending.Count,
                    provider = ReadOnlyEngineSessions.Label(engine, model),
                    text = pending.Count == 1
                        ? Say("Ho convertito " + documentName + ". C'è un'immagine: la guardo e ti dico.", "I converted " + documentName + ". There is one image: I'll look at it and tell you.")
                        : Say($"Ho convertito " + documentName + ". Ci sono " + pending.Count + " immagini: le guardo una a una e ti dico.", $"I converted " + documentName + ". There are " + pending.Count + " images: I'll look at them one by one and tell you.")
                });

                for (var index = 0; index < pending.Count; index++)
                {
                    // Cancellation is checked before each image, so a Cancel call takes effect by
                    // the next image at the latest, unless the tidier's own call honours the token
                    // sooner.
                    ct.ThrowIfCancellationRequested();

                    var image = pending[index];
                    var number = index + 1;
                    var titleIt = $"Immagine {number} di {pending.Count}";
                    var title = Say(titleIt, $"Image {number} of {pending.Count}");

                    await SendAsync(connectionId, new { phase = "looking", index = number, total = pending.Count, image });

                    string action;
                    string comment;

                    // Cancellation is rethrown to the outer handler, which sends "cancelled". Any
                    // other failure marks only this image as failed, and the loop moves on.
                    try
                    {
                        (action, comment) = await tidier.TidyAsync(image, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception exc)
                    {
                        _logger.LogWarning(exc, "[DocumentTidy] {Document}: immagine {Image} non sistemata", documentName, image);
                        action = "failed";
                        comment = Say("non sono riuscito a sistemarla: " + exc.Message, "I could not tidy it: " + exc.Message);
                    }

                    // Each image increments exactly one counter. Any action string not listed,
                    // including "failed", falls into the failed count.
                    switch (action)
                    {
                        case "plantuml": redrawn++; break;
                        case "plantuml-to-check": toCheck++; break;
                        case "described": described++; break;
                        case "transcribed": transcribed++; break;
                        case "captioned": captioned++; break;
                        case "skipped": skipped++; break;
                        default: failed++; break;
                    }

                    // The thinking lines still on their way go out before the comment on the image.
                    try
                    {
                        // A failed thinking send is only logged at debug level, so it never stops
                        // the image loop.
                        await DrainThinking();
                    }
                    catch (Exception exc)
                    {
                        _logger.LogDebug(exc, "[DocumentTidy] una riga di pensiero non è partita");
                    }

                    _logger.LogInformation("[DocumentTidy] {Document}: {Image} -> {Action}: {Comment}", documentName, image, action, comment);
                    await SendAsync(connectionId, new { phase = "comment", index = number, total = pending.Count, image, action, text = title + ": " + comment });
                }

                await SendAsync(connectionId, new
                {
                    phase = "done",
                    document = documentName,
                    redrawn,
                    toCheck,
                    described,
                    transcribed,
                    captioned,
                    skipped,
                    failed,
                    alreadyCaptioned = skippedAtBirth,
                    text = Summary(redrawn, toCheck, described, transcribed, captioned, skipped, failed)
                               + (skippedAtBirth == 0 ? string.Empty : Say($" Altre " + skippedAtBirth + " stanno in mezzo al testo e hanno già il loro testo alternativo: non le ho guardate.", $" Another " + skippedAtBirth + " sit inside the text and already have their alternative text: I did not look at them."))
                });

                _logger.LogInformation("[DocumentTidy] {Document}: ridisegnate {R}, ridisegnate da controllare {K}, descritte {D}, trascritte {T}, con testo alternativo {C}, lasciate {S}, non riuscite {F}",
                    documentName, redrawn, toCheck, described, transcribed, captioned, skipped, failed);
            }
            catch (OperationCanceledException)
            {
                await SendAsync(connectionId, new { phase = "cancelled", document = documentName });
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, "[DocumentTidy] {Document} non sistemato", documentName);
                await SendAsync(connectionId, new { phase = "error", document = documentName, message = exc.Message });
            }
            finally
            {
                // Frees the slot first so that a new RunAsync for this connection can start, then
                // disposes the source.
                _running.TryRemove(connectionId, out _);
                cts.Dispose();
            }
        }

        /// <summary>
        /// Counts of zero are left out. Since every pending image adds to one counter and this runs
        /// only when there is at least one image, the list is never empty here.
        /// </summary>
        private static string Summary(int redrawn, int toCheck, int described, int transcribed, int captioned, int skipped, int failed)
        {
            var parts = new List<string>();

            if (redrawn > 0) parts.Add(Say($"{redrawn} ridisegnate in PlantUML", $"{redrawn} redrawn in PlantUML"));
            if (toCheck > 0) parts.Add(Say($"{toCheck} ridisegnate dalla descrizione, da controllare", $"{toCheck} redrawn from the description, to be checked"));
            if (described > 0) parts.Add(Say($"{described} descritte", $"{described} described"));
            if (transcribed > 0) parts.Add(Say($"{transcribed} trascritte", $"{transcribed} transcribed"));
            if (captioned > 0) parts.Add(Say($"{captioned} con il testo alternativo", $"{captioned} given an alternative text"));
            if (skipped > 0) parts.Add(Say($"{skipped} lasciate com'erano", $"{skipped} left as they were"));
            if (failed > 0) parts.Add(Say($"{failed} non riuscite", $"{failed} not done"));

            return Say("Ho finito con le immagini: ", "I am done with the images: ") + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Drops a leading front-matter block delimited by "---" lines and every HTML comment, even
        /// one spanning several lines, then trims. For example, "---\ntitle: x\n---\nHi &lt;!-- n
        /// --&gt; there" becomes "Hi  there". If the file is missing, ReadAllText throws.
        /// </summary>
        private static string LoadPromptBody(string projectPath, string name)
        {
            var raw = File.ReadAllText(MdeAssetResolver.PromptFullPath(projectPath, name));
            var frontmatter = System.Text.RegularExpressions.Regex.Match(raw, @"^---[ \t]*\r?\n.*?\r?\n---[ \t]*\r?\n", System.Text.RegularExpressions.RegexOptions.Singleline);

            if (frontmatter.Success && frontmatter.Index == 0)
            {
                raw = raw.Substring(frontmatter.Length);
            }

            return System.Text.RegularExpressions.Regex.Replace(raw, @"<!--.*?-->", string.Empty, System.Text.RegularExpressions.RegexOptions.Singleline).Trim();
        }

        /// <summary>
        /// Sends only to the connection that started the job, never to other clients.
        /// </summary>
        private Task SendAsync(string connectionId, object payload)
        {
            return _hubContext.Clients.Client(connectionId).SendAsync(ProgressEvent, payload);
        }
    }
}
