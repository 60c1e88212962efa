namespace MdExplorer.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using SocketIOClient;

/// <summary>
/// Gestore di connessione per il relay hub. La riconnessione automatica di
/// SocketIOClient 4 va disabilitata alla radice —
/// <c>new SocketIO(uri, new SocketIOOptions { Reconnection = false })</c> —
/// e questa classe aggiunge la riconnessione che vogliamo, controllabile
/// dall'esterno.
///
/// Regole:
///  • sulla PERDITA DEL LINK riconnette ogni retryEvery, a tempo indeterminato,
///    finché l'istanza non viene disposta;
///  • sulla CHIUSURA DELLA SERVER (<c>io server disconnect</c>) non tenta più
///    di riconnettere: il Server lo ha detto.
/// </summary>
internal sealed class RelaySocketKeeper : IDisposable
{
    private readonly SocketIO _socket;
    private readonly TimeSpan _retryEvery;
    private readonly Action<Exception>? _onConnectFailed;
    private readonly Action<int>? _onRetry;

    // Annullata a Dispose(): ferma il ciclo di riconnessione.
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private volatile bool _closedByServer;
    private int _disposed;

    public RelaySocketKeeper(
        SocketIO socket,
        TimeSpan retryEvery,
        Action<Exception>? onConnectFailed,
        Action<int>? onRetry = null)
    {
        // This class does the retrying itself, so a socket with its own reconnection on is
        // rejected before any handler is attached.
        if (socket.Options.Reconnection)
        {
            throw new ArgumentException(
                "Il socket va creato con Reconnection = false: la riconnessione di SocketIOClient 4 "
                + "non si può fermare, la fa RelaySocketKeeper.",
                nameof(socket));
        }
        _socket = socket;
        _retryEvery = retryEvery;
        _onConnectFailed = onConnectFailed;
        _onRetry = onRetry;

        _socket.OnConnected += (s, e) =>
        {
            // A fresh connection clears any earlier server close, so a later link loss is retried
            // again.
            _closedByServer = false;
            // Connessione completata dopo Dispose(): la si chiude subito.
            if (_cts.IsCancellationRequested)
            {
                // The handler can still fire after Dispose, because a connect in flight may
                // complete.
                CloseSocketAsync();
            }
        };
        _socket.OnDisconnected += (s, reason) =>
        {
            // "io server disconnect" (chiusura lato server): non insistere.
            // Ogni altro motivo (transport close, ping timeout…) è una perdita
            // di link recuperabile.
            if (string.Equals(reason, "io server disconnect", StringComparison.OrdinalIgnoreCase))
            {
                // From here the loop keeps ticking but skips ConnectAsync until a new connection
                // clears the flag.
                _closedByServer = true;
            }
        };
    }

    /// <summary>
    /// Avvia il ciclo di riconnessione.
    /// </summary>
    public void Start()
    {
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        var ct = _cts.Token;
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // Si riconnette SOLO se siamo disconnessi E non abbiamo subito un
            // close lato server.
            if (!_socket.Connected && !_closedByServer)
            {
                // Dal secondo tentativo in poi il chiamante viene avvisato del
                // nuovo tentativo.
                if (failures > 0)
                {
                    // failures counts consecutive failed attempts: after two failures, onRetry
                    // gets 2 before the third attempt.
                    _onRetry?.Invoke(failures);
                }
                try
                {
                    await _socket.ConnectAsync(ct).ConfigureAwait(false);
                    failures = 0;
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // A connect cancelled by Dispose ends the loop without reaching
                    // onConnectFailed.
                    break; // spegnimento ordinato: esco, nessun log di errore
                }
                catch (Exception ex)
                {
                    failures++;
                    // Best-effort: un errore del callback non ferma il ciclo.
                    try { _onConnectFailed?.Invoke(ex); } catch { }
                }
            }

            try
            {
                // The wait also runs while connected, so the link is checked every retryEvery;
                // with 5 s a lost link is noticed within 5 s.
                await Task.Delay(_retryEvery, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        // Only the first call cancels and closes the socket; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }
        _cts.Cancel();
        CloseSocketAsync();
    }

    private async Task CloseSocketAsync()
    {
        // Errors on close are swallowed so Dispose never throws.
        try { await _socket.DisconnectAsync().ConfigureAwait(false); } catch { }
        try { _socket.Dispose(); } catch { }
    }
}
