/*
 * Plain data holders for document conversion: a request naming the source file, target Markdown
 * path, project and model; a job record with status, page progress, errors, warnings, attachments
 * and follow-up job ids; and the state of an OCR model download.
 */
using System.Collections.Generic;

namespace MdExplorer.Service.Services.Ocr;

public class DocumentConversionRequest
{
    public string SourceFullPath { get; set; }
    public string MdDocumentFullPath { get; set; }
    public string ProjectPath { get; set; }
    public string ModelId { get; set; }
}

public class DocumentConversionJob
{
    public string Id { get; set; }
    public string FileName { get; set; }
    /// <summary>
    /// Each new job starts as "queued", and its lists start empty so callers can add to them
    /// without null checks.
    /// </summary>
    public string Status { get; set; } = "queued";
    public int Page { get; set; }
    public int Pages { get; set; }
    public string Error { get; set; }
    public string OutputRelativePath { get; set; }
    public bool NeedsModel { get; set; }
    public int PdfsWaitingForOcr { get; set; }
    public List<int> TruncatedPages { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> AttachmentDocuments { get; set; } = new();
    public List<string> FollowUpJobIds { get; set; } = new();
}

/// <summary>Stato del download del modello OCR.</summary>
public class OcrInstallState
{
    public string Phase { get; set; } = "idle";
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public string Error { get; set; }
    public string ModelId { get; set; }
}
