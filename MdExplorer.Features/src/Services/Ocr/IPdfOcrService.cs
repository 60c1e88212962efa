using System;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.Ocr
{
    /// <summary>
    /// OCR di un PDF tramite un modello locale.
    /// </summary>
    public interface IPdfOcrService
    {
        /// <param name="pageDone">avanzamento in pagine lette sul totale del PDF</param>
        Task<PdfOcrResult> ConvertAsync(
            string pdfPath,
            string modelId,
            Action<int, int> pageDone,
            CancellationToken ct);
    }
}
