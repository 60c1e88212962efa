namespace MdExplorer.Features.Services.KnowledgeGraph
{
    /// <summary>
    /// Protezione delle password Neo4j a riposo.
    /// </summary>
    public interface IPasswordProtector
    {
        /// <summary>
        /// Unprotect must accept exactly what Protect produced, or stored passwords become
        /// unreadable.
        /// </summary>
        string Protect(string plaintext);
        string Unprotect(string ciphertext);
    }
}
