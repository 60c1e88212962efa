using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// Il lavoratore che sta su un'altra macchina: un processo <c>ssh</c> per
/// l'intera finestra, sopra il quale si scambiano le buste del protocollo in
/// stdin/stdout.
/// </summary>
public sealed class RemoteChannel : IDisposable
{
    private readonly Process _process;

    private readonly StringBuilder _stderr = new();

    /// <summary>
    /// Allows one exchange in flight at a time, so replies are read in request order.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private int _nextId;

    /// <summary>
    /// Volatile because Break and Dispose can set it while IsAlive is read elsewhere.
    /// </summary>
    private volatile bool _broken;

    public RemoteLocation Location { get; }

    /// <summary>Chi si trova dall'altra parte: esiste sempre a hand-shake riuscito.</summary>
    public RemoteHello Hello { get; private set; } = null!;

    public bool IsAlive => !_broken && !HasExited();

    private RemoteChannel(Process process, RemoteLocation location)
    {
        _process = process;
        Location = location;
    }

    /// <summary>
    /// Apre il processo e aspetta il saluto. È qui che si scopre come sta la
    /// strada verso quella macchina: se ssh non parte o finisce senza
    /// rispondere, se il saluto è illeggibile o se il protocollo non è lo stesso.
    /// </summary>
    public static async Task<RemoteChannel> StartAsync(
        ProcessStartInfo psi, RemoteLocation location, TimeSpan helloTimeout, CancellationToken ct)
    {
        var process = RemoteDiagnosis.StartSsh(psi);
        var channel = new RemoteChannel(process, location);

        // Lo stderr di ssh si raccoglie per spiegare un collegamento fallito.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (channel._stderr) channel._stderr.AppendLine(e.Data);
        };
        process.BeginErrorReadLine();

        string? line;
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(helloTimeout);
            try { line = await process.StandardOutput.ReadLineAsync(timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { line = null; }
        }

        if (line == null)
        {
            // ssh è finito senza dire nulla: la strada non c'è, e sotto c'è il perché
            var exited = process.WaitForExit(5000) ? process.ExitCode : (int?)null;
            // Collected before Dispose kills the process.
            var diagnosis = channel.Stderr();
            channel.Dispose();
            throw RemoteDiagnosis.StartFailure(location, exited, diagnosis);
        }

        RemoteResponse? hello;
        try { hello = JsonSerializer.Deserialize(line, RemoteJson.Default.RemoteResponse); }
        catch (JsonException) { hello = null; }

        if (hello?.Hello == null)
        {
            channel.Dispose();
            throw new RemoteUnavailableException(RemoteGate.Channel, UiText.Say(
                $"{location}: MDE Remote ha risposto in un modo inatteso al posto del saluto: {Trim(line)}",
                $"{location}: MDE Remote answered something unexpected instead of its greeting: {Trim(line)}"));
        }

        // The version must match exactly. No range is accepted.
        if (hello.Hello.Protocol != 2)
        {
            // Meglio non connettersi che mandare buste che l'altro non sa leggere
            channel.Dispose();
            throw new RemoteUnavailableException(RemoteGate.Channel, UiText.Say(
                $"{location}: MDE Remote parla il protocollo {hello.Hello.Protocol}, MDE il 2.",
                $"{location}: MDE Remote speaks protocol {hello.Hello.Protocol}, MDE speaks 2."));
        }

        channel.Hello = hello.Hello;
        return channel;
    }

    /// <summary>
    /// Manda una richiesta e aspetta la sua risposta. Le operazioni sono in fila:
    /// la prossima busta parte quando è tornata l'ultima.
    /// Un errore scritto dall'operazione lancia senza rompere il collegamento;
    /// un filo muto o illeggibile lo dà per perso, perché da quel momento non si
    /// saprebbe più chi risponde a cosa.
    /// </summary>
    public async Task<RemoteResponse> SendAsync(RemoteRequest request, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (!IsAlive) throw Interrupted();

            // Ids only grow, so a stale reply cannot carry the id being awaited.
            request.Id = Interlocked.Increment(ref _nextId);
            var wire = JsonSerializer.Serialize(request, RemoteJson.Default.RemoteRequest);

            string? answer;
            try
            {
                await _process.StandardInput.WriteLineAsync(wire.AsMemory(), ct);
                // Without the flush the line could sit in the buffer while we wait for the reply.
                await _process.StandardInput.FlushAsync();
                answer = await _process.StandardOutput.ReadLineAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // A cancelled exchange may still get its reply later. That reply would be mistaken
                // for the next one's, so the channel is dropped.
                Break();
                throw;
            }
            catch (IOException)
            {
                Break();
                throw Interrupted();
            }

            if (answer == null)
            {
                Break();
                throw Interrupted();
            }

            RemoteResponse? response;
            try { response = JsonSerializer.Deserialize(answer, RemoteJson.Default.RemoteResponse); }
            catch (JsonException) { response = null; }
            if (response == null || response.Id != request.Id)
            {
                Break();
                throw new RemoteUnavailableException(
                    RemoteGate.Channel, $"{Location}: risposta fuori ordine ({Trim(answer)})");
            }

            // An error reported by the operation leaves the channel usable.
            if (!response.Ok) throw new RemoteOperationException(response.Error?.Code ?? "internal", response.Error?.Message ?? "");

            return response;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // Set first so IsAlive turns false even if closing fails.
        _broken = true;
        try
        {
            if (!HasExited())
            {
                // Closing stdin lets the agent end on its own. After 2 s the whole process tree is
                // killed.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(2000)) _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception) { }
        _process.Dispose();
    }

    private void Break()
    {
        _broken = true;
        try { if (!HasExited()) _process.Kill(entireProcessTree: true); }
        catch (Exception) { }
    }

    private RemoteUnavailableException Interrupted()
    {
        var exitCode = HasExited() ? _process.ExitCode.ToString() : "?";
        return new RemoteUnavailableException(RemoteGate.Channel, UiText.Say(
            $"{Location}: il collegamento a MDE Remote si è interrotto (uscita {exitCode}). {Stderr()}".Trim(),
            $"{Location}: the connection to MDE Remote was interrupted (exit {exitCode}). {Stderr()}".Trim()));
    }

    private bool HasExited()
    {
        // A process object with nothing associated throws here; it is treated as exited.
        try { return _process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    private string Stderr()
    {
        lock (_stderr) return _stderr.ToString().Trim();
    }

    /// <summary>
    /// Caps text quoted in messages: a 500-character line becomes its first 300 plus "…".
    /// </summary>
    private static string Trim(string s) => s.Length <= 300 ? s : s[..300] + "…";
}
