/*
 * Carries an OCR engine's version, installed flag and path.
 */
namespace MdExplorer.Features.Services.Ocr;

public class OcrEngineStatus
{
    public string Version { get; set; }

    public bool IsInstalled { get; set; }

    public string Path { get; set; }
}
