using System.Collections.Generic;

namespace MdExplorer.Features.Services.KnowledgeGraph
{
    /// <summary>
    /// Risolve la configurazione KG di una cartella.
    /// </summary>
    public interface IFolderKgConfigResolver
    {
        /// <summary>
        /// Risolve la configurazione KG della cartella
        /// </summary>
        FolderKgConfig Resolve(string projectPath, string folderAbsolutePath);

        /// <summary>
        /// Le cartelle del progetto che hanno una configurazione KG
        /// </summary>
        IList<FolderKgConfig> EnumerateConfiguredFolders(string projectPath);
    }
}
