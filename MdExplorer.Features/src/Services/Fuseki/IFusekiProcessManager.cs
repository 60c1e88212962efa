using System;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.Fuseki
{
    /// <summary>
    /// RunningBaseUri stays null until the backend starts. Reading it before awaiting
    /// EnsureRunningAsync can give null, so prefer the string that call returns.
    /// </summary>
    public interface IFusekiProcessManager
    {
        /// <summary>
        /// Avvia il backend Fuseki, se non e' gia' in esecuzione.
        /// </summary>
        Task<string> EnsureRunningAsync(CancellationToken ct = default);

        /// <summary>Base URL attiva o null se non avviato.</summary>
        string RunningBaseUri { get; }

        /// <summary>
        /// Ferma il backend Fuseki.
        /// </summary>
        Task StopAsync();

        /// <summary>
        /// Compatta il dataset indicato.
        /// </summary>
        Task CompactAsync(string dataset, CancellationToken ct = default, Action<FusekiCompactProgress> progress = null);

        /// <summary>
        /// Dove sta il dataset attivo e quanto pesa
        /// </summary>
        FusekiStorage Storage();
    }
}
