namespace MdExplorer.Features.Services.CodeGraph
{
    /// <summary>
    /// Il modo di estrarre i costrutti di un linguaggio.
    /// </summary>
    public enum CodeExtractorKind
    {
        /// <summary>
        /// Roslyn (C#/VB.NET)
        /// </summary>
        Roslyn = 0,

        /// <summary>
        /// Estrattore generico su grammatica esterna: tree-sitter
        /// </summary>
        TreeSitter = 1,

        /// <summary>
        /// Parser specifico di PowerShell
        /// </summary>
        PowerShell = 2,

        /// <summary>
        /// Codice dichiarativo
        /// </summary>
        Declarative = 3,

        /// <summary>
        /// Estrattore Clang per C e C++
        /// </summary>
        Clang = 4
    }

    /// <summary>
    /// Estrattore dei costrutti di un linguaggio
    /// </summary>
    public interface ICodeExtractor
    {
        /// <summary>
        /// Il linguaggio che sa estrarre, come id stabile
        /// </summary>
        string LanguageId { get; }

        /// <summary>
        /// Il parser interno che ha prodotto il grafo, per es. "roslyn", "sma", "clangd"
        /// </summary>
        string ExtractorName { get; }

        /// <summary>
        /// La versione del parser che si esegue adesso
        /// </summary>
        string ExtractorVersion { get; }

        /// <summary>
        /// "ready" quando l'estrattore e' disponibile, altrimenti il perche' non lo e' questa volta
        /// </summary>
        string Availability { get; }

        /// <summary>
        /// Estrae un lotto di file
        /// </summary>
        CodeExtractionResult Extract(CodeExtractionRequest request, System.Threading.CancellationToken ct = default);
    }

    /// <summary>
    /// Scelta dell'estrattore
    /// </summary>
    public interface ICodeExtractorRegistry
    {
        /// <summary>
        /// L'estrattore per un linguaggio, oppure null se non ce n'e' uno
        /// </summary>
        ICodeExtractor Get(string languageId);

        /// <summary>
        /// Spiegazione del perche' l'estrattore di un linguaggio non e' disponibile questa volta
        /// ("ready" se lo e')
        /// </summary>
        string Availability(string languageId);

        /// <summary>
        /// Variante per un progetto concreto, basata sul suo catalogo dei linguaggi
        /// </summary>
        ICodeExtractorRegistry ForProject(CodeLanguageCatalog catalog);
    }
}
