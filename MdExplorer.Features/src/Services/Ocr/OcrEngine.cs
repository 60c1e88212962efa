/*
 * Runs a local llama-server child process with a vision model and its projector, and sends it one
 * page image at a time over its OpenAI-compatible chat endpoint. InstallAsync hands installation
 * to the backend service and turns a relayed "Error" status into an exception. StartAsync picks a
 * free loopback port, builds the command line, adds the Session to the shared active list, and
 * writes a pid file. It then polls /health until the server is ready. Disposing a session kills
 * its process tree and calls Closed, which unregisters it. KillOrphan uses the pid file to stop a
 * server left behind by a process that ended without disposing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Il motore OCR: un llama-server (llama.cpp) locale con il modello di visione e il suo
/// proiettore, interrogato pagina per pagina sull'API di chat OpenAI-compatibile.
/// </summary>
public class OcrEngine : IOcrEngine, IDisposable
{
    /// <summary>
    /// Sent as the ModelId of every relayed install progress event.
    /// </summary>
    public const string ProgressId = "ocr-engine";

    /// Il nome con cui Process riporta il server, senza estensione.
    private const string ProcessName = "llama-server";

    private readonly ILlamaBackendService _backend;
    private readonly ILogger<OcrEngine> _logger;

    /// <summary>
    /// Holds two space-separated integers: the server pid, then the pid of the app that started it.
    /// StartAsync writes it, KillOrphan reads it, and Closed or KillOrphan delete it.
    /// </summary>
    private readonly string _pidFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "MdExplorer-Models", "llama-backends", "ocr-server.pid"
    );

    /// Le sessioni aperte, da chiudere quando il processo esce.
    private readonly object _activeLock = new();
    /// <summary>
    /// Guarded by _activeLock. Readers take a snapshot under the lock rather than iterating the
    /// list itself.
    /// </summary>
    private readonly List<Session> _active = [];

    public OcrEngine(
        ILlamaBackendService backend,
        ILogger<OcrEngine> logger
    )
    {
        _backend = backend;
        _logger = logger;
        // Kills running servers when the app exits normally. A forced stop does not raise
        // ProcessExit, and that case is left to KillOrphan.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => KillActive();
    }

    public OcrEngineStatus GetStatus()
    {
        var server = _backend.GetServerPath();
        // IsInstalled depends only on the server path being found. The version is asked of the
        // backend separately.
        return new OcrEngineStatus
        {
            Version = _backend.GetVersion(),
            IsInstalled = server != null,
            Path = server
        };
    }

    public async Task InstallAsync(IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        string? failure = null;
        // The last status that starts with "Error" is kept in failure and is not forwarded. Every
        // other status is re-reported under ProgressId.
        var relay = new Relay(p =>
        {
            if (p.Status != null && p.Status.StartsWith("Error"))
            {
                failure = p.Status;
                return;
            }

            progress?.Report(new DownloadProgress
            {
                ModelId = ProgressId,
                BytesDownloaded = p.BytesDownloaded,
                TotalBytes = p.TotalBytes,
                Status = p.Status
            });
        });

        // Throws both when EnsureServerAsync returns false and when it returns true but no server
        // path exists. For example, a captured "Error: 404" produces "...could not be installed:
        // Error: 404".
        if (
            !await _backend.EnsureServerAsync(relay, ct)
            || _backend.GetServerPath() == null
        )
        {
            throw new InvalidOperationException(
                UiText.Say(
                    "Il motore llama.cpp non si è installato"
                        + (failure == null ? "." : ": " + failure),
                    "The llama.cpp engine could not be installed"
                        + (failure == null ? "." : ": " + failure)
                )
            );
        }
    }

    public void Dispose() => KillActive();

    /// <summary>
    /// Takes a snapshot under the lock so the list can change while the sessions are killed. Kill
    /// does not remove a session from the list.
    /// </summary>
    private void KillActive()
    {
        Session[] sessions;
        lock (_activeLock)
            sessions = [.. _active];

        foreach (var session in sessions)
            session.Kill();
    }

    /// Chiude il llama-server rimasto da una sessione che non ha chiamato Dispose (arresto forzato).
    public void KillOrphan()
    {
        // Any failure here, including I/O or permission errors, is only logged as a warning.
        try
        {
            if (!File.Exists(_pidFile))
                return;

            // Any content other than exactly two integers is treated as unusable, and the file is
            // deleted.
            var fields = File.ReadAllText(_pidFile).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (
                fields.Length != 2
                || !int.TryParse(fields[0], out var pid)
                || !int.TryParse(fields[1], out var owner)
            )
            {
                File.Delete(_pidFile);
                return;
            }

            // Il processo proprietario è ancora vivo: il server è suo.
            if (owner != Environment.ProcessId && IsAlive(owner, null))
                return;

            // When the owner is this same process, the liveness check above is skipped and the
            // server is killed. The name check stops a recycled pid that now belongs to another
            // program from being killed.
            if (IsAlive(pid, ProcessName))
            {
                using (var process = Process.GetProcessById(pid))
                {
                    process.Kill(entireProcessTree: true);
                    // Waits at most five seconds, and the result is not checked.
                    process.WaitForExit(5000);
                }
                _logger.LogWarning(
                    "[OCR] terminato un llama-server rimasto da una sessione precedente (pid {Pid})",
                    pid
                );
            }

            // The pid file is removed whether or not a live server was found.
            File.Delete(_pidFile);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OCR] controllo del llama-server rimasto non riuscito");
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id, which counts as not
    /// alive. A null name accepts any process name. ProcessName has no extension, which matches the
    /// constant.
    /// </summary>
    private static bool IsAlive(int pid, string? name)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited && (name == null || process.ProcessName == name);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public async Task<IOcrEngineSession> StartAsync(
        string modelPath,
        string projectorPath,
        int contextLength,
        CancellationToken ct
    )
    {
        var serverPath = _backend.GetServerPath();
        if (serverPath == null)
        {
            throw new OcrNotReadyException(
                UiText.Say(
                    "Il motore OCR non è installato: scaricalo dal passo «Conversione in markdown».",
                    "The OCR engine is not installed: download it from the \"Convert to markdown\" step."
                )
            );
        }

        // The port is only known to be free at probe time.
        var port = FreePort();
        var workingDirectory = Path.GetDirectoryName(serverPath)!;
        var start = new ProcessStartInfo
        {
            FileName = serverPath,
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Passing each value through ArgumentList means paths containing spaces need no quoting.
        // Threads are three quarters of the logical processors in integer math, at least one: 8
        // gives 6, and 1 gives 0, raised to 1.
        foreach (
            var arg in new[]
            {
                "-m",
                modelPath,
                "--mmproj",
                projectorPath,
                "--host",
                "127.0.0.1",
                "--port",
                port.ToString(),
                "-c",
                contextLength.ToString(),
                // Decodifica deterministica: la stessa pagina dà sempre lo stesso testo.
                "--temp",
                "0",
                "-t",
                Math.Max(1, Environment.ProcessorCount * 3 / 4).ToString()
            }
        )
        {
            start.ArgumentList.Add(arg);
        }

        // Fuori da Windows le librerie di ggml stanno accanto all'eseguibile.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Puts the server folder first and keeps any existing value. For example, "/b" with
            // existing "/usr/lib" becomes "/b:/usr/lib".
            var existing = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            start.Environment["LD_LIBRARY_PATH"] = string.IsNullOrEmpty(existing)
                ? workingDirectory
                : $"{workingDirectory}:{existing}";
        }

        // The constructor starts the process at once, so it is registered before the pid file is
        // written or readiness is awaited.
        var session = new Session(start, port, _logger, this);
        lock (_activeLock)
            _active.Add(session);

        // Each start overwrites the file, so it only names the most recently started server.
        File.WriteAllText(_pidFile, $"{session.ProcessId} {Environment.ProcessId}");

        try
        {
            // On any failure, including cancellation or timeout, the session is disposed, which
            // kills and unregisters it, and the exception is rethrown.
            await session.WaitUntilReadyAsync(ct);
            return session;
        }
        catch (Exception)
        {
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Called by DisposeAsync after the kill. The pid file is deleted only once no session remains.
    /// </summary>
    private void Closed(Session session)
    {
        lock (_activeLock)
        {
            _active.Remove(session);
            if (_active.Count == 0 && File.Exists(_pidFile))
                File.Delete(_pidFile);
        }
    }

    /// Porta libera al momento del bind: tra la chiusura e l'avvio del server resta un istante di
    /// gara, che l'uso locale rende trascurabile.
    private static int FreePort()
    {
        // Port 0 makes the OS choose a port. The listener is stopped before the number is used.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which may
    /// post to a synchronization context. That way failure is already set when InstallAsync checks
    /// it.
    /// </summary>
    private sealed class Relay(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) => report(value);
    }

    /// <summary>
    /// One server process plus an HttpClient bound to its port. It is created and registered only
    /// by StartAsync.
    /// </summary>
    private sealed class Session : IOcrEngineSession, IAsyncDisposable
    {
        /// Attesa di caricamento: il server carica il modello prima di aprire la porta.
        private static readonly TimeSpan StartupLimit = TimeSpan.FromMinutes(3);

        private readonly Process _process;
        private readonly HttpClient _http;
        private readonly ILogger _logger;
        private readonly OcrEngine _owner;

        /// <summary>
        /// The last 15 lines of stdout and stderr, interleaved, quoted in startup error messages.
        /// </summary>
        private readonly Queue<string> _lastLines = [];

        public Session(ProcessStartInfo start, int port, ILogger logger, OcrEngine owner)
        {
            _logger = logger;
            _owner = owner;
            _http = new HttpClient
            {
                BaseAddress = new Uri($"http://127.0.0.1:{port}"),
                // Una pagina piena di tabelle fitte si genera in minuti sulla CPU.
                Timeout = TimeSpan.FromMinutes(30)
            };
            // Handlers are attached before Start, and asynchronous reading begins only after
            // Start, which BeginOutputReadLine requires. Reading both streams keeps the pipes
            // drained.
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (_, e) => Remember(e.Data);
            _process.ErrorDataReceived += (_, e) => Remember(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public int ProcessId => _process.Id;

        private void Remember(string? line)
        {
            // A null line marks the end of a stream.
            if (line == null)
                return;
            lock (_lastLines)
            {
                _lastLines.Enqueue(line);
                while (_lastLines.Count > 15)
                    _lastLines.Dequeue();
            }
        }

        private string LastLines()
        {
            lock (_lastLines)
                return string.Join("\n", _lastLines);
        }

        /// <summary>
        /// Polls every 500 ms for up to three minutes, which is about 360 tries. Each pass checks
        /// cancellation, then whether the process has exited (reporting its exit code and last
        /// lines), then /health. A refused connection or a non-success status just retries.
        /// </summary>
        public async Task WaitUntilReadyAsync(CancellationToken ct)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < StartupLimit)
            {
                ct.ThrowIfCancellationRequested();
                if (_process.HasExited)
                {
                    throw new InvalidOperationException(
                        UiText.Say(
                            $"Il motore OCR si è chiuso all'avvio (codice {_process.ExitCode}). Ultime righe:\n{LastLines()}",
                            $"The OCR engine exited at startup (code {_process.ExitCode}). Last lines:\n{LastLines()}"
                        )
                    );
                }

                try
                {
                    using var response = await _http.GetAsync("/health", ct);
                    if (response.IsSuccessStatusCode)
                        return;
                }
                catch (HttpRequestException) { }

                await Task.Delay(500, ct);
            }

            throw new TimeoutException(
                UiText.Say(
                    $"Il motore OCR non è pronto dopo {StartupLimit.TotalMinutes:0} minuti. Ultime righe:\n{LastLines()}",
                    $"The OCR engine is not ready after {StartupLimit.TotalMinutes:0} minutes. Last lines:\n{LastLines()}"
                )
            );
        }

        /// <summary>
        /// Sends one user message holding the PNG as a base64 data URL followed by the prompt. It
        /// uses temperature 0 and the per-page token cap, and disables thinking through
        /// chat_template_kwargs. A non-success status throws with the status code and the raw body.
        /// </summary>
        public async Task<OcrPageAnswer> ReadPageAsync(
            byte[] png,
            string prompt,
            CancellationToken ct
        )
        {
            var request = new
            {
                messages = new[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new
                            {
                                type = "image_url",
                                image_url = new
                                {
                                    url = "data:image/png;base64," + Convert.ToBase64String(png)
                                }
                            },
                            new { type = "text", text = prompt }
                        }
                    }
                },
                temperature = 0,
                max_tokens = PdfOcrService.MaxTokensPerPage,
                chat_template_kwargs = new { enable_thinking = false }
            };

            using var content = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json"
            );
            using var response = await _http.PostAsync("/v1/chat/completions", content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    UiText.Say(
                        $"Il motore OCR ha rifiutato la pagina ({(int)response.StatusCode}): {body}",
                        $"The OCR engine rejected the page ({(int)response.StatusCode}): {body}"
                    )
                );
            }

            using var document = JsonDocument.Parse(body);
            // Only the first choice is read. Truncated is true when generation stopped with
            // finish_reason "length", meaning it hit max_tokens. Text is null when content is JSON
            // null.
            var choice = document.RootElement.GetProperty("choices")[0];
            return new OcrPageAnswer
            {
                Text = choice.GetProperty("message").GetProperty("content").GetString(),
                Truncated = choice.GetProperty("finish_reason").GetString() == "length"
            };
        }

        /// <summary>
        /// Synchronous and fire-and-forget. It neither waits for exit nor unregisters, and it
        /// ignores a process that has already exited or cannot be killed.
        /// </summary>
        public void Kill()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        }

        /// <summary>
        /// The order matters. The HTTP client goes first, then the process is killed and awaited,
        /// with failures only logged. Closed runs only after the server is gone, and the Process
        /// object is released last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _http.Dispose();
            try
            {
                if (!_process.HasExited)
                {
                    _process.Kill(entireProcessTree: true);
                    await _process.WaitForExitAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[OCR] il motore non si è chiuso pulito");
            }
            _owner.Closed(this);
            _process.Dispose();
        }
    }
}

/// <summary>
/// Thrown when the engine or an OCR model is not installed, separate from other failures.
/// </summary>
public class OcrNotReadyException(string message) : Exception(message);
