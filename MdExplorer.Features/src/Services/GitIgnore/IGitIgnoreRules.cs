namespace MdExplorer.Features.Services.GitIgnore
{
    /// <summary>
    /// Riconosce se un percorso del progetto va escluso perche' coperto da un .gitignore.
    /// </summary>
    public interface IGitIgnoreRules
    {
        /// <summary>
        /// True se il percorso assoluto va ignorato.
        /// </summary>
        bool IsIgnored(string fullPath, string projectPath);

        /// <summary>
        /// Snapshot dei contatori e delle regole caricate del progetto.
        /// </summary>
        GitIgnoreSnapshot Snapshot(string projectPath);

        /// <summary>
        /// Forza il ricaricamento delle regole del progetto al prossimo accesso.
        /// </summary>
        void Invalidate(string projectPath);
    }
}
