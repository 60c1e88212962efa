/*
 * One scan of an absolute folder from a previous commit. toLogical, a string-to-string function,
 * and the language catalog are optional and come after ct.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeChangeScanner
    {
        Task<CodeScanResult> ScanAsync(string projectPath, string folderAbsolute, string previousCommit,
            CancellationToken ct = default, Func<string, string> toLogical = null,
            CodeLanguageCatalog languages = null);
    }
}
