using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.CodeGraph.Clang
{
    /// <summary>
    /// Scarica il toolchain LLVM.
    /// </summary>
    public interface IClangToolchainDownloader
    {
        /// <summary>
        /// No version or target is passed, so the implementation alone decides what to fetch.
        /// </summary>
        Task<InstalledClang> DownloadAsync(CancellationToken ct = default);
    }
}
