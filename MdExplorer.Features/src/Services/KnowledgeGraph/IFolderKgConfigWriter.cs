namespace MdExplorer.Features.Services.KnowledgeGraph
{
    /// <summary>
    /// Preparazione del layout KG di una cartella
    /// </summary>
    public interface IFolderKgConfigWriter
    {
        /// <summary>
        /// Assicura che la cartella abbia la sua configurazione KG e la restituisce.
        /// </summary>
        FolderKgConfig EnsureFolderConfig(string projectPath, string folderAbsolutePath);
    }
}
