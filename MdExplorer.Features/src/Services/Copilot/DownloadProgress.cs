namespace MdExplorer.Features.Services.Copilot;

/// How far a download is: of a model (by its id) or of the engine (OcrEngine.ProgressId).
public class DownloadProgress
{
    public string ModelId { get; set; }
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    public string Status { get; set; }
}
