/*
 * Converts pdf, Word and Excel files to markdown in background jobs that are kept in memory by id,
 * and installs the OCR engine and model. Start checks the extension and the output path, registers
 * a job through NewJob and hands the work to Run, which marks the job done or failed. Pdfs go
 * through Pdf, which admits one OCR at a time. Word documents go through Word: their attached pdfs
 * either start at once as follow-up jobs or are parked in _waiting until StartAttachedPdfs brings
 * a model. StartInstall installs the engine and then downloads the model, reporting progress into
 * InstallState.
 */
using System.Collections.Concurrent;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.Copilot;
using MdExplorer.Features.Services.Ocr;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Service.Services.Ocr;

/// The conversions of documents into markdown, run in the background, and the install of the OCR
/// engine and model.
public interface IDocumentConversionJobs
{
    /// Starts converting the file; throws ArgumentException for a file it cannot take, and
    /// OcrNotReadyException when a pdf needs a model that is not there.
    DocumentConversionJob Start(DocumentConversionRequest request);

    /// <summary>
    /// Gives null for an unknown id. Nothing in this class removes a job, so a job can be found for
    /// as long as this object lives.
    /// </summary>
    DocumentConversionJob? Find(string id);

    /// Installs the engine and the OCR model in the background; InstallState tells how it goes.
    void StartInstall(string modelId);

    /// <summary>
    /// A new state object replaces this one on each install that starts, so a caller holding an
    /// older object keeps seeing the old install.
    /// </summary>
    OcrInstallState InstallState { get; }

    /// Converts the pdfs attached to the Word document of the job, each in a job of its own.
    object StartAttachedPdfs(string jobId, string? modelId);
}

public class DocumentConversionJobs(
    IModelDownloadService models,
    IOcrEngine engine,
    IPdfOcrService pdfOcr,
    ILogger<DocumentConversionJobs> logger) : IDocumentConversionJobs
{
    /// <summary>
    /// Jobs keyed by their id, which is 32 hex digits from Guid format "N".
    /// </summary>
    private readonly ConcurrentDictionary<string, DocumentConversionJob> _jobs = new();
    /// The attached pdfs of a Word job that wait for a model, by job id.
    private readonly ConcurrentDictionary<string, (List<PendingPdfAttachment> Pdfs, string ProjectPath)> _waiting = new();
    /// One OCR at a time: each runs its own engine process.
    private readonly SemaphoreSlim _ocr = new(1, 1);
    /// <summary>
    /// Guards the check and the replacement of InstallState together, so two concurrent
    /// StartInstall calls cannot both start an install.
    /// </summary>
    private readonly object _installLock = new();

    public OcrInstallState InstallState { get; private set; } = new();

    public DocumentConversionJob Start(DocumentConversionRequest request)
    {
        var source = request.SourceFullPath;
        // The extension is lowercased, so "Report.PDF" is accepted like "report.pdf".
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not (".pdf" or ".docx" or ".docm" or ".xlsx" or ".xlsm"))
            throw new ArgumentException(UiText.Say($"I file {extension} non si convertono in markdown: servono pdf, Word (.docx) o Excel (.xlsx).",
                $"{extension} files are not converted to markdown: pdf, Word (.docx) or Excel (.xlsx) are."));
        // By default the output sits beside the source: "docs/report.pdf" gives "docs/report.md".
        // An existing output throws before any job is recorded.
        var output = request.MdDocumentFullPath ?? Path.ChangeExtension(source, ".md");
        if (File.Exists(output))
            throw new ArgumentException(UiText.Say($"Esiste già {output}: non lo sovrascrivo.", $"{output} already exists: it will not be overwritten."));

        if (extension == ".pdf")
        {
            // Throws before the job exists, so a missing model reaches the caller at once and
            // leaves no failed job behind.
            Ready(request.ModelId);
            var pdfJob = NewJob(source, output, request.ProjectPath);
            // Returns at once. The job only turns "running" inside Pdf after the OCR semaphore is
            // taken, so a queued pdf keeps its first status while it waits.
            Run(pdfJob, () => Pdf(pdfJob, source, output, request.ModelId, null));
            return pdfJob;
        }

        var job = NewJob(source, output, request.ProjectPath);
        Run(job, () =>
        {
            // Word and Excel work runs synchronously inside Run's task and takes no OCR semaphore.
            job.Status = "running";
            // Needed when MdDocumentFullPath points into a folder that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            if (extension is ".xlsx" or ".xlsm")
                File.WriteAllText(output, ExcelToMarkdown.Convert(source, Path.GetFileNameWithoutExtension(source), job.Warnings));
            else
                Word(job, source, output, request);
            return Task.CompletedTask;
        });
        return job;
    }

    public DocumentConversionJob? Find(string id) => _jobs.GetValueOrDefault(id);

    public void StartInstall(string modelId)
    {
        // Both checks throw before the lock, so an invalid call never touches InstallState.
        var model = models.FindModel(modelId);
        if (model == null || model.Category != "ocr")
            throw new ArgumentException(UiText.Say($"«{modelId}» non è un modello OCR del catalogo.", $"\"{modelId}\" is not an OCR model of the catalog."));
        if (LlamaBackendService.PlatformAsset == null)
            throw new PlatformNotSupportedException(UiText.Say("Il motore OCR non c'è per questo sistema.", "The OCR engine is not available for this system."));

        OcrInstallState state;
        lock (_installLock)
        {
            // While an install is in its "engine" or "model" phase, a second call returns
            // silently. After "done" or "failed", a new install can start.
            if (InstallState.Phase is "engine" or "model") return;
            // The state is kept in a local, so the progress relay and the task write into this
            // install's object even if InstallState is later replaced.
            InstallState = state = new OcrInstallState { Phase = "engine", ModelId = modelId };
        }
        var progress = new Relay(p =>
        {
            state.BytesDownloaded = p.BytesDownloaded;
            state.TotalBytes = p.TotalBytes;
        });
        // Fire and forget with no cancellation. Failures go into state.Error and the "failed"
        // phase, not to the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                await engine.InstallAsync(progress, CancellationToken.None);
                // The same relay serves both phases, so the byte counters restart at zero and the
                // total becomes the model's catalog size.
                state.Phase = "model";
                state.BytesDownloaded = 0;
                state.TotalBytes = model.TotalSize;
                await models.DownloadModelAsync(modelId, progress, CancellationToken.None);
                state.Phase = "done";
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[OCR] installazione non riuscita");
                state.Error = ex.Message;
                state.Phase = "failed";
            }
        });
    }

    public object StartAttachedPdfs(string jobId, string? modelId)
    {
        var job = Find(jobId) ?? throw new ArgumentException(UiText.Say("Conversione sconosciuta.", "Unknown conversion."));
        // A job id with nothing parked is refused before any model is looked up.
        if (!_waiting.TryGetValue(jobId, out var waiting))
            throw new ArgumentException(UiText.Say("Questa conversione non ha pdf allegati che aspettano.", "This conversion has no attached pdfs waiting."));
        // The model named by the caller wins; otherwise the first installed OCR model is used, and
        // with none installed the call throws.
        modelId ??= InstalledOcrModel() ?? throw new OcrNotReadyException(UiText.Say(
            "Nessun modello OCR è scaricato: scaricalo dal passo «Conversione in markdown».",
            "No OCR model is downloaded: download it from the \"Convert to markdown\" step."));
        Ready(modelId);
        // Only one concurrent caller removes the entry and starts the follow-ups; the others
        // return the job as it is.
        if (!_waiting.TryRemove(jobId, out waiting)) return job;
        FollowUps(job, waiting.Pdfs, waiting.ProjectPath, modelId);
        return job;
    }

    /// Throws unless the model is an installed OCR model and the engine is there.
    private void Ready(string? modelId)
    {
        var model = modelId == null ? null : models.FindModel(modelId);
        if (model == null || model.Category != "ocr")
            throw new ArgumentException(UiText.Say($"«{modelId}» non è un modello OCR del catalogo.", $"\"{modelId}\" is not an OCR model of the catalog."));
        if (!model.IsInstalled || !engine.GetStatus().IsInstalled)
            throw new OcrNotReadyException(UiText.Say(
                $"Il modello OCR «{model.Name}» o il suo motore non sono installati: scaricali dal passo «Conversione in markdown».",
                $"The OCR model \"{model.Name}\" or its engine is not installed: download them from the \"Convert to markdown\" step."));
    }

    /// <summary>
    /// Blocks on the asynchronous model list through .Result.
    /// </summary>
    private string? InstalledOcrModel() =>
        models.GetAvailableModelsAsync().Result.FirstOrDefault(m => m.Category == "ocr" && m.IsInstalled)?.Id;

    private DocumentConversionJob NewJob(string source, string output, string projectPath)
    {
        var job = new DocumentConversionJob
        {
            Id = Guid.NewGuid().ToString("N"),
            FileName = Path.GetFileName(source),
            OutputRelativePath = Relative(projectPath, output)
        };
        // Registered before any work starts, so Find sees the job as soon as Start returns.
        _jobs[job.Id] = job;
        return job;
    }

    /// <summary>
    /// The job is marked "done" only after the work completes; any exception becomes its Error and
    /// the "failed" status.
    /// </summary>
    private void Run(DocumentConversionJob job, Func<Task> work) => _ = Task.Run(async () =>
    {
        try
        {
            await work();
            job.Status = "done";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[Conversione] {File} non convertito", job.FileName);
            job.Error = ex.Message;
            job.Status = "failed";
        }
    });

    /// OCR of a pdf, page by page; an attached pdf (title and link given) fills the page that waits for it.
    private async Task Pdf(DocumentConversionJob job, string pdf, string output, string modelId, PendingPdfAttachment? attached)
    {
        // Waits without cancellation; the finally block releases the semaphore even when the OCR
        // throws.
        await _ocr.WaitAsync();
        try
        {
            job.Status = "running";
            // The callback updates the live page counters, and the final page count from the
            // result then overwrites Pages.
            var result = await pdfOcr.ConvertAsync(pdf, modelId, (page, pages) =>
            {
                job.Page = page;
                job.Pages = pages;
            }, CancellationToken.None);
            job.Pages = result.Pages;
            job.TruncatedPages.AddRange(result.TruncatedPages);
            if (result.TruncatedPages.Count > 0)
                job.Warnings.Add(UiText.Say($"Pagine interrotte al tetto di lunghezza: {string.Join(", ", result.TruncatedPages)}.",
                    $"Pages cut short at the length limit: {string.Join(", ", result.TruncatedPages)}."));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // An attached pdf gets a heading with its name and a closing link. With Name "Offer",
            // the file becomes "# Offer", a blank line, the markdown, then "[The original
            // pdf](link)", with the label in the UI language.
            File.WriteAllText(output, attached == null
                ? result.Markdown
                : "# " + attached.Name + "\n\n" + result.Markdown + "\n[" + UiText.Say("Il pdf originale", "The original pdf") + "](" + attached.PdfLink + ")\n");
        }
        finally
        {
            _ocr.Release();
        }
    }

    /// A Word document with its attachments; the attached pdfs follow at once when a model is
    /// ready, else they wait for StartAttachedPdfs.
    private void Word(DocumentConversionJob job, string source, string output, DocumentConversionRequest request)
    {
        var modelId = request.ModelId ?? InstalledOcrModel();
        // Readiness is only tested, never thrown: the Word document is converted either way, and
        // when nothing is ready the tree gets a note to use in place of the pdf text.
        var ready = modelId != null && models.FindModel(modelId) is { IsInstalled: true, Category: "ocr" } && engine.GetStatus().IsInstalled;
        var folder = Path.GetDirectoryName(output)!;
        var tree = new WordAttachmentTree(folder, path => Link(folder, path),
            ready ? null : UiText.Say("nessun modello OCR è scaricato.", "no OCR model is downloaded."));
        var result = tree.Convert(source, Path.GetFileNameWithoutExtension(output));
        File.WriteAllText(output, result.Markdown);
        job.Warnings.AddRange(result.Warnings);
        // Lists the Word, Excel and pdf-markdown paths relative to the project; the pdf entries
        // are the files the follow-up jobs will write.
        job.AttachmentDocuments.AddRange(result.WordDocuments.Concat(result.ExcelDocuments)
            .Concat(result.Pdfs.Select(pdf => pdf.MarkdownFullPath)).Select(path => Relative(request.ProjectPath, path)));
        // With no attached pdfs, nothing is parked and no follow-up starts.
        if (result.Pdfs.Count == 0) return;
        if (ready) FollowUps(job, result.Pdfs, request.ProjectPath, modelId!);
        else
        {
            // Parked under the parent job's id until StartAttachedPdfs supplies a model.
            _waiting[job.Id] = (result.Pdfs, request.ProjectPath);
            job.PdfsWaitingForOcr = result.Pdfs.Count;
            job.NeedsModel = true;
        }
    }

    private void FollowUps(DocumentConversionJob job, List<PendingPdfAttachment> pdfs, string projectPath, string modelId)
    {
        foreach (var pdf in pdfs)
        {
            // Each pdf gets its own job, shown under the pdf's name. All of them queue on the OCR
            // semaphore and run one after another.
            var followUp = NewJob(pdf.PdfFullPath, pdf.MarkdownFullPath, projectPath);
            followUp.FileName = pdf.Name;
            Run(followUp, () => Pdf(followUp, pdf.PdfFullPath, pdf.MarkdownFullPath, modelId, pdf));
            job.FollowUpJobIds.Add(followUp.Id);
        }
        // Clears the parent's waiting count and its model flag once the follow-ups are started.
        job.PdfsWaitingForOcr = 0;
        job.NeedsModel = false;
    }

    /// The link from a page in the folder to a file, with each part of the path escaped.
    private static string Link(string folder, string path) =>
        string.Join("/", Path.GetRelativePath(folder, path).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));

    /// <summary>
    /// An empty project path gives back the full path unchanged. Otherwise project "/p" and path
    /// "/p/docs/a.md" give "docs/a.md", with backslashes turned into slashes.
    /// </summary>
    private static string Relative(string projectPath, string path) =>
        string.IsNullOrEmpty(projectPath) ? path : Path.GetRelativePath(projectPath, path).Replace('\\', '/');

    /// <summary>
    /// Adapts a lambda to IProgress, so one callback can serve both the engine install and the
    /// model download.
    /// </summary>
    private sealed class Relay(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }
}
