/*
 * Declares per-project code analysis operations; most are also scoped by a folder path relative to
 * the project. SaveLanguages and GetLanguagesAsync share the project and folder keys. Seeds are
 * saved with SaveSeed and handled by AnalyzeSeedAsync and RemoveSeedAsync. Program folders from
 * ListProgramsAsync can be passed back into ListOutdatedScriptsAsync and BridgesAsync. Each async
 * member takes an optional CancellationToken written with its full namespace.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeAnalysisService
    {
        Task<CodeFolderLanguages> GetLanguagesAsync(string projectPath, string folderRelative,
            System.Threading.CancellationToken ct = default);

        Task<List<CodeProgramScope>> ProgramScopesAsync(string projectPath,
            System.Threading.CancellationToken ct = default);

        Task<CodeScriptLoadOutcome> LoadScriptsAsync(string projectPath,
            System.Threading.CancellationToken ct = default);

        Task<CodeFolderReloadOutcome> ReloadFolderFromFilesAsync(string projectPath, string folderRelative,
            System.Threading.CancellationToken ct = default);

        Task<CodeDatabaseCompactOutcome> CompactDatabaseAsync(string projectPath,
            System.Threading.CancellationToken ct = default);

        Task<CodeSourceControlView> SourceControlAsync(string projectPath, string folderRelative,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// descriptionMode is optional and defaults to null; DescriptionModeOf returns a string for
        /// the same project and folder pair.
        /// </summary>
        void SaveLanguages(string projectPath, string folderRelative, IReadOnlyList<string> languages,
            string descriptionMode = null);

        string DescriptionModeOf(string projectPath, string folderRelative);

        /// <summary>
        /// includeExtractorChanges is required here and in AnalyzeProjectAsync, which returns a
        /// list of the same outcome type.
        /// </summary>
        Task<CodeFolderAnalysisOutcome> AnalyzeFolderAsync(string projectPath, string folderRelative,
            bool includeExtractorChanges, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// remove defaults to false and included to null, so a plain save passes only the seed and
        /// its pruned entries.
        /// </summary>
        void SaveSeed(string projectPath, string seed, IEnumerable<string> pruned, bool remove = false,
            IEnumerable<string> included = null);

        /// <summary>
        /// confirm is required; AnalyzeSeedAsync and RemoveSeedAsync both yield
        /// CodeSeedAnalysisOutcome.
        /// </summary>
        Task<CodeSeedAnalysisOutcome> AnalyzeSeedAsync(string projectPath, string seed, bool confirm,
            System.Threading.CancellationToken ct = default);

        Task<CodeSeedAnalysisOutcome> RemoveSeedAsync(string projectPath, string seed,
            System.Threading.CancellationToken ct = default);

        Task<List<CodeFolderAnalysisOutcome>> AnalyzeProjectAsync(string projectPath,
            bool includeExtractorChanges, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Takes no flags and returns the same list type as AnalyzeProjectAsync.
        /// </summary>
        Task<List<CodeFolderAnalysisOutcome>> RefreshAfterTurnAsync(string projectPath,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// ct comes before programs, so passing programs by position also needs a token; a named
        /// argument avoids that.
        /// </summary>
        Task<List<CodeOutdatedScript>> ListOutdatedScriptsAsync(string projectPath, string folderPrefix,
            System.Threading.CancellationToken ct = default,
            IReadOnlyList<CodeProgramFolder> programs = null);

        Task<List<CodeProgramFolder>> ListProgramsAsync(string projectPath,
            System.Threading.CancellationToken ct = default);

        /// <summary>
        /// The result is a named tuple: Bridges holds CodeBridge objects and Warnings holds plain
        /// strings. programs is optional, after ct, as in ListOutdatedScriptsAsync.
        /// </summary>
        Task<(List<CodeBridge> Bridges, List<string> Warnings)> BridgesAsync(string projectPath,
            System.Threading.CancellationToken ct = default, IReadOnlyList<CodeProgramFolder> programs = null);

        /// <summary>
        /// Synchronous, unlike the members around it; returns CodeScanInProgress entries for a
        /// project.
        /// </summary>
        IReadOnlyList<CodeScanInProgress> Scanning(string projectPath);

        /// <summary>
        /// Needs a CodeLanguageCatalog and a language id; ICodeChangeScanner.ScanAsync takes the
        /// same catalog type as an optional argument.
        /// </summary>
        Task<List<CodeLanguageFiles>> FilesOfLanguageAsync(string projectPath, CodeLanguageCatalog catalog,
            string languageId, System.Threading.CancellationToken ct = default);
    }
}
