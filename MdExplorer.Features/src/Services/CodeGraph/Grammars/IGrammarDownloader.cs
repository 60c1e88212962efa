using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.CodeGraph.Grammars
{
    /// <summary>
    /// Scarica una gemma tree-sitter nella cartella dei plugin.
    /// </summary>
    public interface IGrammarDownloader
    {
        /// <summary>
        /// grammarId is the only input choosing which grammar is fetched.
        /// </summary>
        Task<InstalledGrammar> DownloadAsync(string grammarId, CancellationToken ct = default);
    }
}
