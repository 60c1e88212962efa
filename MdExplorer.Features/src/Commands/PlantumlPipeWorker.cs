using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Commands
{
    /// <summary>
    /// PlantUML in un solo processo java in modalità pipe, uno per tutta l'istanza, con un lock solo.
    /// <list type="bullet">
    /// <item><description><b>Un lock solo attorno a tutto.</b> Due richieste insieme non hanno
    /// senso: java legge e scrive la stessa pipe.</description></item>
    /// <item><description><b>stderr su evento, mai sincrono.</b> Si guarda ciò che è già
    /// arrivato.</description></item>
    /// <item><description><b>Spegnimento dopo inattività.</b> Senza questo resterebbe un
    /// <c>java</c> vivo per tutta la vita dell'applicazione.</description></item>
    /// </list>
    /// </summary>
    public sealed class PlantumlPipeWorker : IDisposable
    {
        /// <summary>Marcatore passato a PlantUML con <c>-pipedelimitor</c>: chiude ogni risposta
        /// sullo standard output.</summary>
        public const string Delimiter = "@@MDE-PLANTUML-FINE-7f3a9c51e2b84d06@@";

        /// <summary>java senza richieste per dieci minuti e se ne va. Si riparte alla prossima richiesta.</summary>
        public static readonly TimeSpan IdleShutdown = TimeSpan.FromMinutes(10);

        /// <summary>Oltre questo tempo è inceppato — meglio rinunciare che attendere per sempre,
        /// e far ripartire il worker.</summary>
        public static readonly TimeSpan RenderTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// The delimiter is ASCII, so these bytes are searched directly in the raw stdout bytes.
        /// </summary>
        private static readonly byte[] DelimiterBytes = Encoding.ASCII.GetBytes(Delimiter);

        // Per la pipe passa soltanto un diagramma con un'unica coppia @start/@end
        // e senza direttive che leggono file.
        private static readonly Regex StartLine = new Regex(@"^[ \t]*@start\w*", RegexOptions.Multiline | RegexOptions.Compiled);
        private static readonly Regex EndLine = new Regex(@"^[ \t]*@end\w*", RegexOptions.Multiline | RegexOptions.Compiled);
        // !include può leggere un percorso assoluto o relativo — in questo servizio è una superficie di
        // lettura arbitraria.
        private static readonly Regex FileDirective = new Regex(@"^[ \t]*!(include\w*|import)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// A semaphore rather than lock, because the gate is held across awaits for a whole render.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly StringBuilder _stderr = new StringBuilder();

        private Process _process;
        private string _startedWith;
        private Timer _idle;
        private bool _disposed;

        /// <summary>Id del processo java attivo, oppure null.</summary>
        internal int? ProcessId
        {
            get
            {
                // Copied once, because Kill can set _process to null meanwhile; HasExited throws
                // on a released process, hence the catch.
                var p = _process;
                try
                {
                    return p is null || p.HasExited ? (int?)null : p.Id;
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
        }

        /// <summary>Una sola @start…@end, nessuna direttiva di file e nessun delimitatore nel codice.</summary>
        public static bool CanRender(string plantumlCode)
        {
            if (string.IsNullOrWhiteSpace(plantumlCode))
            {
                return false;
            }
            // Exactly one start and one end line; a delimiter inside the code would end the
            // response early.
            return StartLine.Matches(plantumlCode).Count == 1
                && EndLine.Matches(plantumlCode).Count == 1
                && !FileDirective.IsMatch(plantumlCode)
                && !plantumlCode.Contains(Delimiter);
        }

        /// <summary>Restituisce i byte dell'immagine.</summary>
        public async Task<byte[]> RenderAsync(string javaPath, string arguments, string plantumlCode)
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked inside the gate, so a render that waited behind Dispose fails instead of
                // starting java again.
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(PlantumlPipeWorker));
                }
                // The idle timer is paused while rendering; the finally block arms it again.
                _idle?.Change(Timeout.Infinite, Timeout.Infinite);

                // A different java path or argument list restarts the process.
                var key = javaPath + "\n" + arguments;
                if (_process is null || _process.HasExited || _startedWith != key)
                {
                    Start(javaPath, arguments, key);
                }

                lock (_stderr)
                {
                    // Cleared so that only stderr lines from this render count as its error.
                    _stderr.Clear();
                }

                // PlantUML reads lines, so the final @end line must end with a newline.
                var input = plantumlCode.EndsWith("\n", StringComparison.Ordinal) ? plantumlCode : plantumlCode + "\n";
                // UTF8Encoding(false) espressamente: senza BOM davanti alla prima riga.
                var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(input);

                // One timeout covers the write, the flush and the read together.
                using var cts = new CancellationTokenSource(RenderTimeout);
                try
                {
                    await _process.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length, cts.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.FlushAsync(cts.Token).ConfigureAwait(false);

                    var output = await ReadUntilDelimiterAsync(_process.StandardOutput.BaseStream, cts.Token).ConfigureAwait(false);

                    // Il delimitatore esce da stdout del processo e l'errore da stderr — due
                    // stream distinti, senza ordine fra loro.
                    var error = ErrorSoFar();
                    // An ERROR line gets up to 5 × 10 ms, about 50 ms, to reach the buffer after
                    // the delimiter.
                    for (var attempt = 0; attempt < 5 && error is null; attempt++)
                    {
                        await Task.Delay(10).ConfigureAwait(false);
                        error = ErrorSoFar();
                    }
                    if (error is not null)
                    {
                        throw new InvalidOperationException("PlantUML rendering failed (java exit code 200): " + error);
                    }

                    return output;
                }
                catch (OperationCanceledException)
                {
                    // With _process null, the next render starts a fresh java.
                    Kill();
                    throw new InvalidOperationException($"PlantUML non ha risposto entro {RenderTimeout.TotalSeconds:0} secondi: il processo è stato fermato. {ErrorSoFar(any: true)}");
                }
                catch (IOException ex)
                {
                    // Any stderr text is taken before Kill so the message can carry it.
                    var error = ErrorSoFar(any: true);
                    Kill();
                    throw new InvalidOperationException("PlantUML si è chiuso mentre rendeva il diagramma: " + ex.Message + " " + error, ex);
                }
            }
            finally
            {
                // One-shot timer created on first use; it is not armed again after Dispose.
                if (!_disposed)
                {
                    (_idle ??= new Timer(_ => ShutdownIfIdle())).Change(IdleShutdown, Timeout.InfiniteTimeSpan);
                }
                _gate.Release();
            }
        }

        private void Start(string javaPath, string arguments, string key)
        {
            // Any earlier process is stopped first: it has exited or was started with a different
            // key.
            Kill();
            var psi = new ProcessStartInfo(javaPath)
            {
                Arguments = arguments + " -pipedelimitor " + Delimiter,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            };
            var process = new Process { StartInfo = psi };

            // stderr soltanto su evento, mai letto in modo sincrono.
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    lock (_stderr)
                    {
                        _stderr.AppendLine(e.Data);
                    }
                }
            };

            process.Start();
            // Must follow Start; the lines then arrive through ErrorDataReceived.
            process.BeginErrorReadLine();

            _process = process;
            _startedWith = key;
        }

        /// <summary>stderr così com'è. Se contiene un errore, il delimitatore può arrivare da stdout
        /// prima che quelle righe siano nel buffer.</summary>
        /// <remarks>Senza <paramref name="any"/> si restituisce soltanto un testo che inizia con
        /// <c>ERROR</c>; altrimenti tutto ciò che è arrivato, anche vuoto.</remarks>
        private string ErrorSoFar(bool any = false)
        {
            string error;
            lock (_stderr)
            {
                error = _stderr.ToString().Trim();
            }
            if (error.Length == 0)
            {
                // An empty string rather than null keeps the error messages free of "null".
                return any ? string.Empty : null;
            }
            // Un avviso non blocca un'immagine pronta.
            return any || error.StartsWith("ERROR", StringComparison.Ordinal) ? error : null;
        }

        private async Task<byte[]> ReadUntilDelimiterAsync(Stream stdout, CancellationToken ct)
        {
            using var collected = new MemoryStream();
            var buffer = new byte[64 * 1024];
            var searchedUpTo = 0;

            byte[] bytes;
            int length;
            int found;
            while (true)
            {
                var read = await stdout.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new IOException("lo stdout si è chiuso prima del delimitatore");
                }
                collected.Write(buffer, 0, read);

                // Il match cade per forza in fondo al buffer, quindi si cerca solo
                // il pezzo non ancora esaminato — a ritroso della lunghezza del
                // delimitatore, per non perdere un confine tra due letture
                bytes = collected.GetBuffer();
                length = (int)collected.Length;
                // The first search starts at 0; later ones start one delimiter length before the
                // end of what was already searched. After 65536 bytes, the next search starts at
                // 65536 minus the delimiter length.
                found = IndexOf(bytes, length, DelimiterBytes, Math.Max(0, searchedUpTo - DelimiterBytes.Length));

                if (found >= 0)
                {
                    break;
                }
                searchedUpTo = length;
            }

            // Dopo il delimitatore si attende anche l'a capo che lo chiude, salvo fine dello stream.
            while (length < found + DelimiterBytes.Length + 1 || !EndsWithNewline(bytes, length))
            {
                var read = await stdout.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                collected.Write(buffer, 0, read);
                bytes = collected.GetBuffer();
                length = (int)collected.Length;
            }

            // The image is the bytes before the delimiter only.
            var result = new byte[found];
            Array.Copy(bytes, result, found);
            return result;
        }

        /// <summary>Vero se l'ultimo byte letto è un a capo.</summary>
        private static bool EndsWithNewline(byte[] bytes, int length)
        {
            return length > 0 && bytes[length - 1] == '\n';
        }

        private static int IndexOf(byte[] haystack, int length, byte[] needle, int from)
        {
            // The bound keeps i + j below length, and only the filled part of the buffer is
            // compared.
            for (var i = from; i <= length - needle.Length; i++)
            {
                var j = 0;
                while (j < needle.Length && haystack[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private void ShutdownIfIdle()
        {
            // Un render può aver preso il lock nel frattempo — non si spegne sotto di lui.
            if (!_gate.Wait(0))
            {
                return;
            }
            try
            {
                Kill();
            }
            finally
            {
                _gate.Release();
            }
        }

        private void Kill()
        {
            // The fields are cleared before stopping, so any later render starts a new process.
            var process = _process;
            _process = null;
            _startedWith = null;
            if (process is null)
            {
                return;
            }

            try
            {
                if (!process.HasExited)
                {
                    // Prima si chiude lo stdin; se il processo non esce entro 1,5 secondi
                    // si termina l'intero albero dei processi.
                    try
                    {
                        // Closing stdin lets java leave pipe mode by itself before any kill.
                        process.StandardInput.Close();
                    }
                    catch (IOException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    if (!process.WaitForExit(1500))
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Set before waiting, so a render that gets the gate next throws
            // ObjectDisposedException.
            _disposed = true;
            // The timer goes first so that ShutdownIfIdle cannot run during disposal.
            _idle?.Dispose();

            // Un render può aver preso il lock un istante prima: lo si attende al più due secondi.
            _gate.Wait(TimeSpan.FromSeconds(2));
            try
            {
                Kill();
            }
            finally
            {
                try
                {
                    _gate.Release();
                }
                catch (SemaphoreFullException)
                {
                }
            }
        }
    }
}
