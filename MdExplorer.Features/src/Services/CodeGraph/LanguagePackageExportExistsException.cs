namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Lo zip c'è già: se si sovrascrive a metà e poi esplode nella compressione, il file di prima non torna.</summary>
public sealed class LanguagePackageExportExistsException : Exception
{
    public string ZipPath { get; }
    /// <summary>
    /// Keeps the zip's path apart from the message text, so it can be read without parsing.
    /// </summary>
    public LanguagePackageExportExistsException(string zipPath, string message) : base(message) => ZipPath = zipPath;
}
