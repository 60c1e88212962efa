/*
 * Keeps one refresh queue per project. AfterTurn chains a new RunAsync onto the task stored for
 * the project's key, so refreshes of the same project run one after another. BeforeTurnAsync waits
 * on that latest task before the next turn starts. RunAsync asks the analysis service to refresh
 * the project, then logs failed folders and a summary of what changed. The optional auto-scan
 * preference decides whether AfterTurn queues anything; when no preference is injected, every turn
 * triggers a refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph
{
    /// <summary>
    /// A ogni turno di MarkAgent il codice del progetto viene riletto e il grafo aggiornato.
    /// - { BeforeTurnAsync } attende, fino a { MaxWait }, che l'aggiornamento del turno precedente sia finito.
    /// - { AfterTurn } lo avvia senza attendere; gli aggiornamenti di uno stesso progetto restano in coda.
    /// </summary>
    public sealed class CodeGraphTurnRefresher : ICodeGraphTurnRefresher
    {
        /// <summary>
        /// Sosta massima prima di un turno: se la rilettura è bloccata non si tiene fermo il turno per sempre.
        /// </summary>
        public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(60);
        private readonly ICodeAnalysisService _analysis;

        private readonly ILogger<CodeGraphTurnRefresher> _logger;

        private readonly ICodeGraphAutoScanPreference _autoScan;

        /// <summary>
        /// Latest refresh task per normalized project path. A finished task stays as the entry, and
        /// BeforeTurnAsync treats it as nothing to wait for.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _pending =
            new ConcurrentDictionary<string, Task>(StringComparer.Ordinal);

        public CodeGraphTurnRefresher(
            ICodeAnalysisService analysis,
            ILogger<CodeGraphTurnRefresher> logger,
            ICodeGraphAutoScanPreference autoScan = null)
        {
            _analysis = analysis;
            _logger = logger;
            _autoScan = autoScan;
        }

        public async Task BeforeTurnAsync(string projectPath, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(projectPath)
                || !_pending.TryGetValue(Key(projectPath), out Task running)
                || running.IsCompleted)
            {
                return;
            }

            try
            {
                // On timeout the refresh keeps running and the turn proceeds; cancellation through
                // ct is not caught and reaches the caller.
                await running.WaitAsync(MaxWait, ct);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning(
                    "[CodeGraph] l'aggiornamento del grafo dopo il turno precedente dura più di {Seconds} s: il turno parte sul grafo di prima",
                    MaxWait.TotalSeconds);
            }
        }

        public void AfterTurn(string projectPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return;
            }

            if (_autoScan != null && !_autoScan.IsEnabled(projectPath))
            {
                return;
            }

            // The first turn of a project starts from an already completed task. Later turns
            // receive the stored task as previous, so a refresh queued while another runs starts
            // only after that one ends.
            _pending.AddOrUpdate(
                Key(projectPath),
                delegate (string _) { return RunAsync(projectPath, Task.CompletedTask); },
                delegate (string _, Task previous) { return RunAsync(projectPath, previous); });
        }

        private async Task RunAsync(string projectPath, Task previous)
        {
            try
            {
                // Errors of the earlier refresh are swallowed here so that one failure does not
                // stop the queue.
                await previous;
            }
            catch
            {
                //il precedente ha già riportato il suo errore
            }

            // When previous is already complete, the method would otherwise continue synchronously
            // inside AddOrUpdate on the caller's thread. Yielding lets AfterTurn return before the
            // refresh runs.
            await Task.Yield();
            try
            {
                List<CodeFolderAnalysisOutcome> outcomes =
                    await _analysis.RefreshAfterTurnAsync(projectPath);
                int reparsed = outcomes.Sum(o => o.Reparsed);
                int removed = outcomes.Sum(o => o.ScriptsRemoved);
                foreach (CodeFolderAnalysisOutcome failed in outcomes.Where(o => o.Error != null))
                {
                    _logger.LogWarning(
                        "[CodeGraph] dopo il turno, '{Folder}' non aggiornata: {Error}",
                        failed.Folder,
                        failed.Error);
                }

                // Example: outcomes with 2 reparsed files in one folder and 1 removed script in
                // another give reparsed 2 and removed 1, and both folders are listed. With no
                // changes, nothing is logged at Information level.
                if (reparsed + removed > 0)
                {
                    _logger.LogInformation(
                        "[CodeGraph] dopo il turno di MarkAgent: {Reparsed} file rianalizzati, {Removed} script tolti ({Folders})",
                        reparsed,
                        removed,
                        string.Join(", ", outcomes.Where(o => o.Reparsed + o.ScriptsRemoved > 0).Select(o => o.Folder)));
                }
            }
            catch (Exception ex)
            {
                // Exceptions end here, so the task stored in _pending completes normally.
                _logger.LogWarning(ex, "[CodeGraph] aggiornamento del grafo dopo il turno fallito per {Project}", projectPath);
            }
        }

        private static string Key(string projectPath)
        {
            return Path.GetFullPath(projectPath).TrimEnd('/', '\\');
        }
    }
}
