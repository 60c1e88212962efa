using System;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.Copilot;

namespace MdExplorer.Features.Services.Ocr
{
    /// <summary>
    /// Motore OCR multimodale: un modello di visione legge ogni pagina come un testo.
    /// </summary>
    public interface IOcrEngine
    {
        OcrEngineStatus GetStatus();

        void KillOrphan();

        Task<IOcrEngineSession> StartAsync(
            string modelPath,
            string projectorPath,
            int contextLength,
            CancellationToken ct);

        Task InstallAsync(IProgress<DownloadProgress> progress, CancellationToken ct);
    }

    /// <summary>
    /// Sessions are async-disposable. Use await using so each session is disposed once its pages
    /// are read.
    /// </summary>
    public interface IOcrEngineSession : IAsyncDisposable
    {
        Task<OcrPageAnswer> ReadPageAsync(byte[] png, string prompt, CancellationToken ct);
    }
}
