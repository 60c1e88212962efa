/*
 * Declares jobs over CodeDescriptionRun records and previews. RunDescribeAsync is keyed by a
 * connectionId and can resume from a run. InterruptedAsync, BackgroundAsync and ResumableAsync
 * list runs per project. Cancel takes a connectionId, whereas Stop takes a project and folder and
 * returns a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeDocJobService
    {
        /// <summary>
        /// resume defaults to null and review to false, and both come after ct.
        /// </summary>
        Task RunDescribeAsync(string connectionId, string projectPath, string folderRelative, bool force,
            CancellationToken ct = default, CodeDescriptionRun resume = null, bool review = false);

        /// <summary>
        /// progress is an optional callback that takes a string and two ints.
        /// </summary>
        Task<CodeDocPreview> PreviewAsync(string projectPath, string folderRelative, bool review,
            CancellationToken ct = default, Action<string, int, int> progress = null);

        /// <summary>
        /// A synchronous lookup keyed like PreviewAsync, but without the review flag.
        /// </summary>
        CodeDocPreview LastPreview(string projectPath, string folderRelative);

        Task<List<CodeDescriptionRun>> InterruptedAsync(string projectPath, CancellationToken ct = default);

        /// <summary>
        /// Takes runs the caller supplies and returns a list of the same type, synchronously.
        /// </summary>
        List<CodeDescriptionRun> InterruptedOf(string projectPath, IEnumerable<CodeDescriptionRun> runs);

        Task<List<CodeDescriptionRun>> BackgroundAsync(string projectPath, CancellationToken ct = default);

        Task<List<CodeDescriptionRun>> ResumableAsync(string projectPath, CancellationToken ct = default);

        IReadOnlyList<CodeDocJobProgress> Running(string projectPath);

        bool Stop(string projectPath, string folder);

        int Parallelism();

        Task<CodeSymbolDescribeOutcome> DescribeSymbolAsync(string projectPath, string symbolId,
            CancellationToken ct = default);

        Task<CodeSymbolDescribeOutcome> DescribeFileAsync(string projectPath, string logicalPath,
            CancellationToken ct = default);

        Task<CodeDescriptionEditOutcome> SetDescriptionAsync(CodeDescriptionEdit edit,
            CancellationToken ct = default);

        void Cancel(string connectionId);
    }
}
