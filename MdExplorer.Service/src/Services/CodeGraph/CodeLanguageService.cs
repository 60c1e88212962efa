/*
 * Lets a declarative language definition be tried, applied to the project's language folder and
 * undone within the same session. TryAsync builds a package from the definition text and adds it
 * to the project's catalog. It then has the analysis service collect the files the language would
 * match, and CodeLanguageTrial judges the result. ApplyAsync repeats that trial, writes the
 * definition, enables the language on the matching program folders and records in _applied what it
 * changed; UndoAsync consumes that record to reverse the changes. Both end by starting a
 * background reanalysis of the affected folders without waiting for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph
{
    /// <summary>
    /// Prova, applica e annulla una definizione dichiarativa di linguaggio in `.mde-languages/` del progetto,
    /// e rianalizza le cartelle-programma interessate.
    /// </summary>
    public sealed class CodeLanguageService
    {
        private readonly ICodeAnalysisService _analysis;
        private readonly Microsoft.Extensions.Logging.ILogger<CodeLanguageService> _logger;
        /// <summary>
        /// Undo records keyed by normalized project path, a bar and the language id, compared
        /// without regard to case. They live only in memory, so undo works only for applies done by
        /// this instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, Applied> _applied =
            new ConcurrentDictionary<string, Applied>(StringComparer.OrdinalIgnoreCase);

        public CodeLanguageService(ICodeAnalysisService analysis, Microsoft.Extensions.Logging.ILogger<CodeLanguageService> logger)
        {
            _analysis = analysis;
            _logger = logger;
        }

        private static string Key(string projectPath, string id)
        {
            return Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + "|" + id;
        }

        public async Task<CodeLanguagePreview> TryAsync(
            string projectPath,
            string definition,
            CancellationToken ct = default)
        {
            LanguagePackage package = CodeLanguageTrial.PackageOf(projectPath, definition);
            CodeLanguageCatalog candidate = CodeLanguageCatalog.ForProject(projectPath).With(package);
            string formerPath = Path.Combine(package.FolderPath, "language.yml");
            // Null when no definition exists in the package folder, the existing definition's
            // version when it loads, and 0 when it exists but fails to load.
            int? replaces = null;
            if (File.Exists(formerPath))
            {
                try
                {
                    replaces = LanguagePackage.Load(package.FolderPath).Language.Version;
                }
                catch (LanguageDefinitionException)
                {
                    replaces = 0;
                }
            }

            List<CodeLanguageFiles> files = await _analysis.FilesOfLanguageAsync(projectPath, candidate, package.Id, ct);
            return CodeLanguageTrial.Evaluate(projectPath, package, files, replaces, ct);
        }

        public async Task<CodeLanguagePreview> ApplyAsync(CodeLanguageProposal proposal, CancellationToken ct = default)
        {
            string projectPath = proposal.ProjectPath;
            // The trial is rerun on the current files instead of trusting an earlier preview, and
            // a rejection aborts before anything is written.
            CodeLanguagePreview preview = await TryAsync(projectPath, proposal.Definition, ct);
            if (!preview.Accepted)
            {
                throw new CodeRuleException(
                    UiText.Say("Il linguaggio non è più accettato: ", "The language is no longer accepted: ") + string.Join(" ", preview.RejectReasons));
            }

            string folder = Path.Combine(DeclarativeLanguage.FolderOf(projectPath), preview.LanguageId);
            string filePath = Path.Combine(folder, "language.yml");
            // Whether the folder and the previous text existed is captured before any write,
            // because undo uses these to restore the old file or remove the folder.
            bool createdFolder = !Directory.Exists(folder);
            string previous = File.Exists(filePath) ? File.ReadAllText(filePath, Encoding.UTF8) : null;
            Directory.CreateDirectory(folder);
            File.WriteAllText(filePath, proposal.Definition, new UTF8Encoding(false));
            LanguageTBox.Write(folder);
            string readme = Path.Combine(folder, "README.md");
            // An existing README is left untouched, so reapplying a language keeps the first
            // README.
            if (!File.Exists(readme))
            {
                File.WriteAllText(readme,
                    "# " + preview.DisplayName + "\n\n" + proposal.Problem + "\n\n"
                    + UiText.Say("Scritto da " + proposal.ProposedBy + ", approvato dall'utente il " + DateTime.Now.ToString("yyyy-MM-dd") + ".\n",
                        "Written by " + proposal.ProposedBy + ", approved by the user on " + DateTime.Now.ToString("yyyy-MM-dd") + ".\n"),
                    new UTF8Encoding(false));
            }

            List<CodeProgramFolder> programs = await _analysis.ListProgramsAsync(projectPath, ct);
            List<string> folders = preview.Folders.Select(f => f.Folder).ToList();
            List<string> added = new List<string>();
            foreach (string path in folders)
            {
                CodeProgramFolder existing = programs.FirstOrDefault(p => string.Equals(p.Folder, path, StringComparison.OrdinalIgnoreCase));
                // A folder absent from the program list starts from an empty language list.
                List<string> languages = existing?.Languages ?? new List<string>();
                if (!languages.Contains(preview.LanguageId, StringComparer.OrdinalIgnoreCase))
                {
                    _analysis.SaveLanguages(projectPath, path, languages.Append(preview.LanguageId).ToList());
                    // Only folders whose list actually changed are recorded, so undo removes the
                    // language only where this apply added it.
                    added.Add(path);
                }
            }

            // Applying the same id again replaces the record, so a later undo restores the text
            // that was on disk before this latest apply.
            _applied[Key(projectPath, preview.LanguageId)] = new Applied(previous, createdFolder, added, folders);
            _logger.LogInformation(
                "[CodeGraph] linguaggio '{Id}' v{Version} scritto da {By} (approvato dall'utente) per {Folders}",
                preview.LanguageId, preview.Version, proposal.ProposedBy, string.Join(", ", folders));
            Reanalyze(projectPath, folders);
            return preview;
        }

        public async Task<bool> UndoAsync(string projectPath, string languageId, CancellationToken ct = default)
        {
            // TryRemove makes each record usable once; a second undo for the same id throws.
            if (!_applied.TryRemove(Key(projectPath, languageId), out Applied applied))
            {
                throw new CodeRuleException(UiText.Say(
                    "Il linguaggio '" + languageId + "' non l'ha scritto il wizard in questa sessione: per toglierlo usa "
                    + "«Ambiente di sviluppo» e la cartella " + ".mde-languages" + "/" + languageId + "/.",
                    "The language '" + languageId + "' was not written by the wizard in this session: to remove it use "
                    + "«Development environment» and the folder " + ".mde-languages" + "/" + languageId + "/."));
            }

            List<CodeProgramFolder> programs = await _analysis.ListProgramsAsync(projectPath, ct);
            // Folders that no longer list the language are skipped.
            foreach (CodeProgramFolder program in programs.Where(p => applied.AddedTo.Contains(p.Folder, StringComparer.OrdinalIgnoreCase)
                                                                      && p.Languages.Contains(languageId, StringComparer.OrdinalIgnoreCase)))
            {
                _analysis.SaveLanguages(projectPath, program.Folder, program.Languages.Where(l => !string.Equals(l, languageId, StringComparison.OrdinalIgnoreCase)).ToList());
            }

            string folder = Path.Combine(DeclarativeLanguage.FolderOf(projectPath), languageId);
            // With a previous text, the old definition is written back; otherwise the folder is
            // deleted only if the apply created it.
            if (applied.PreviousDefinition != null)
            {
                File.WriteAllText(Path.Combine(folder, "language.yml"), applied.PreviousDefinition, new UTF8Encoding(false));
                LanguageTBox.Write(folder);
            }
            else if (applied.CreatedFolder && Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            _logger.LogInformation("[CodeGraph] linguaggio '{Id}' annullato dall'utente", languageId);
            Reanalyze(projectPath, applied.Folders);
            return true;
        }

        private void Reanalyze(string projectPath, List<string> folders)
        {
            // Runs on the thread pool and is not awaited, so callers return before analysis ends.
            // Folders are analyzed one at a time, and a failure in one is logged without stopping
            // the rest.
            _ = Task.Run(async () =>
            {
                foreach (string folder in folders)
                {
                    try
                    {
                        CodeFolderAnalysisOutcome outcome = await _analysis.AnalyzeFolderAsync(projectPath, folder, includeExtractorChanges: true);
                        if (outcome.Error != null)
                        {
                            _logger.LogWarning("[CodeGraph] '{Folder}' dopo il linguaggio: {Error}", folder, outcome.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[CodeGraph] '{Folder}': analisi dopo il linguaggio non riuscita", folder);
                    }
                }
            });
        }

        /// <summary>
        /// Undo data: the definition text before the apply or null, whether the apply created the
        /// language folder, the folders whose list got the language, and all folders to reanalyze.
        /// </summary>
        private sealed record Applied(string PreviousDefinition, bool CreatedFolder, List<string> AddedTo, List<string> Folders);
    }
}
