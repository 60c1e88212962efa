/*
 * Runs a Codex app-server child process and speaks line-delimited JSON-RPC with it over stdin and
 * stdout. StartAsync launches the process, starts one task that reads stdout and one that keeps
 * recent stderr lines, then performs the initialize/initialized handshake; no request can be
 * written until a process exists. RequestAsync registers a TaskCompletionSource in _pending under
 * a fresh id, writes under a semaphore and waits for the reader, whose Dispatch routes each line
 * as a reply, a server request or a notification. Process exit, stdout closing and disposal all
 * fail every outstanding request, so callers do not have to wait for the timeout.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>
/// Processo <c>codex app-server</c> spoken over stdio JSON-RPC 2.0.
///
/// The protocol on the wire is pure JSON-RPC with two peculiarities:
///  * the messages carry no <c>"jsonrpc":"2.0"</c> field;
///  * bidirectional — the server also sends requests (approvals) and
///    notifications, answered/handled from here.
///
/// One message per line, written as UTF-8 without BOM.
/// </summary>
public sealed class CodexAppServer : IAsyncDisposable
{
    /// <summary>
    /// Applied per request only after the message has been written, unless the caller passes its
    /// own timeout.
    /// </summary>
    private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Number of most recent stderr lines kept for error messages; older lines are dropped by the
    /// stderr loop.
    /// </summary>
    private const int STDERR_RING_SIZE = 20;

    private readonly ILogger _logger;
    private readonly string _workingDirectory;
    private readonly IReadOnlyDictionary<string, string>? _environment;

    private Process? _process;
    private Task? _readerTask;
    private Task? _stderrTask;
    /// <summary>
    /// Incremented atomically before use, so the first request id is 1 and ids never repeat within
    /// one instance.
    /// </summary>
    private long _nextId;
    private volatile bool _disposed;
    /// <summary>
    /// Set by the process Exited handler and checked inside the write lock, so no line is written
    /// to a dead process.
    /// </summary>
    private volatile bool _exited;
    /// <summary>
    /// Waiters keyed by request id; an entry leaves through a matching reply, the finally in
    /// RequestAsync, or FailPending, whichever comes first.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Appended by the stderr task and snapshotted by DescribeStderr, so it must stay safe for
    /// concurrent use.
    /// </summary>
    private readonly ConcurrentQueue<string> _stderrRing = new();

    /// <summary>Notification from the server to the client. Callbacks on the reader thread: keep it cheap.</summary>
    public event Action<string, JsonElement>? Notification;

    /// <summary>
    /// Server → client request (a method *with* an id): approvals,
    /// <c>item/tool/requestUserInput</c>… The reply (result or error) is written
    /// back on the same id.
    /// </summary>
    public Func<string, JsonElement, Task<object?>>? ServerRequest { get; set; }

    /// <summary>Out-of-band exit of the child process (crash, kill): the listener must detach.</summary>
    public event Action<string>? Exited;

    /// Codex home reported by `initialize` (populated after StartAsync).
    public string? CodexHome { get; private set; }
    public string? UserAgent { get; private set; }
    /// <summary>
    /// True only between a successful start and either process exit or disposal.
    /// </summary>
    public bool IsAlive => _process != null && !_exited && !_disposed;

    public CodexAppServer(
        ILogger logger,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        _logger = logger;
        _workingDirectory = workingDirectory;
        _environment = environment;
    }

    /// <summary>
    /// Launch and complete the `initialize` handshake (which includes the
    /// `initialized` notification). After this it is safe to create threads.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // _process is never reset, so a second call throws even after the earlier process has
        // exited or the instance was disposed.
        if (_process != null)
            throw new InvalidOperationException(UiText.Say(
                "Server Codex già avviato",
                "Codex server already started"));

        // All three streams are redirected because this class owns the protocol on stdin/stdout
        // and the diagnostics on stderr; redirection requires UseShellExecute to be false.
        var startInfo = CodexProcessLauncher.BuildStartInfo("app-server");
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.StandardOutputEncoding = Encoding.UTF8;
        startInfo.StandardErrorEncoding = Encoding.UTF8;
        // UTF-8 without BOM: a BOM on the first line would not parse as JSON.
        startInfo.StandardInputEncoding = new UTF8Encoding(false);

        // Entries overwrite any inherited variable with the same key.
        if (_environment != null)
            foreach (var (key, value) in _environment)
                startInfo.Environment[key] = value;

        // An empty working directory keeps whatever the launcher set; a missing directory fails
        // here, before any process is spawned.
        if (!string.IsNullOrEmpty(_workingDirectory))
        {
            if (!Directory.Exists(_workingDirectory))
            {
                throw new InvalidOperationException(UiText.Say(
                    $"Cartella di lavoro inesistente: '{_workingDirectory}'. Codex va lanciato dentro il progetto.",
                    $"Working directory does not exist: '{_workingDirectory}'. Codex must run inside the project."));
            }

            startInfo.WorkingDirectory = _workingDirectory;
        }

        // EnableRaisingEvents is required for the Exited event to fire at all.
        _process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        _process.Exited += OnProcessExited;

        if (!_process.Start())
            throw new InvalidOperationException(UiText.Say(
                "Avvio di `codex app-server` fallito",
                "Starting `codex app-server` failed"));
        _logger.LogInformation("[CodexAppServer] Avviato pid={Pid} cwd={Cwd}", _process.Id, _workingDirectory);

        // The reader must be running before the first request, otherwise the initialize reply
        // would never reach its waiter.
        _readerTask = Task.Run(ReaderLoopAsync);
        _stderrTask = Task.Run(async () =>
        {
            try
            {
                string? line;
                while ((line = await _process.StandardError.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // After each enqueue the oldest lines are dropped until 20 remain, so the 21st
                    // line evicts the first.
                    _stderrRing.Enqueue(line);
                    while (_stderrRing.Count > STDERR_RING_SIZE)
                        _stderrRing.TryDequeue(out _);
                    _logger.LogDebug("[CodexAppServer][stderr] {Line}", line);
                }
            }
            catch
            {
                // process gone: the reader loop has already noted it
            }
        });

        // Uses the default 60-second timeout; a failure here leaves the process running, with
        // _process set.
        var initResult = await RequestAsync("initialize", new
        {
            clientInfo = new
            {
                name = "mdexplorer",
                title = "MdExplorer",
                version = typeof(CodexAppServer).Assembly.GetName().Version?.ToString() ?? "0"
            },
            capabilities = new
            {
                experimentalApi = true
            }
        }, ct).ConfigureAwait(false);

        CodexHome = initResult.TryGetProperty("codexHome", out var home) ? home.GetString() : null;
        UserAgent = initResult.TryGetProperty("userAgent", out var agent) ? agent.GetString() : null;

        // Sent only after the initialize reply has arrived.
        await NotifyAsync("initialized", new { }, ct).ConfigureAwait(false);

        _logger.LogInformation("[CodexAppServer] initialize ok: {UserAgent} codexHome={CodexHome}", UserAgent, CodexHome);
    }

    /// <summary>Request with response; errors → CodexRpcException. The reply is the `result` object.</summary>
    public async Task<JsonElement> RequestAsync(
        string method,
        object? parameters,
        CancellationToken ct = default,
        TimeSpan? timeout = null)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CodexAppServer));

        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously so that completing a reply on the reader thread never
        // runs the caller's code inline and stalls reading.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing so that a reply arriving immediately still finds its waiter.
        _pending[id] = reply;

        try
        {
            var message = new JsonObject
            {
                ["id"] = id,
                ["method"] = method,
                ["params"] = ToNode(parameters),
            };
            await WriteAsync(message, ct).ConfigureAwait(false);

            // The timer starts after the write and is linked to the caller's token, so either can
            // end the wait.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout ?? DefaultRequestTimeout);
            // The exception filter splits the two causes: caller cancellation propagates as
            // OperationCanceledException, only timer expiry becomes TimeoutException, e.g. "did
            // not answer `initialize` within 60 seconds" plus the stderr tail.
            try
            {
                return await reply.Task.WaitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(UiText.Say(
                    $"Codex non ha risposto a `{method}` entro {(timeout ?? DefaultRequestTimeout).TotalSeconds:0} secondi.",
                    $"Codex did not answer `{method}` within {(timeout ?? DefaultRequestTimeout).TotalSeconds:0} seconds.") + DescribeStderr());
            }
        }
        finally
        {
            // Removing the entry on every outcome means a late reply is silently dropped by
            // Dispatch.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>Notification (no id, no response expected).</summary>
    public Task NotifyAsync(string method, object? parameters, CancellationToken ct = default)
    {
        // No id is attached, so Dispatch never expects an answer; null parameters become an empty
        // object, so params is always present.
        var message = new JsonObject
        {
            ["method"] = method,
            ["params"] = ToNode(parameters),
        };
        return WriteAsync(message, ct);
    }

    /// <summary>object | JsonElement | JsonNode → JsonNode.</summary>
    private static JsonNode ToNode(object? value) => value switch
    {
        null => new JsonObject(),
        JsonNode node => node,
        JsonElement je => JsonNode.Parse(je.GetRawText())!,
        _ => JsonSerializer.SerializeToNode(value)!,
    };

    /// <summary>
    /// Serialization happens before taking the lock, so the lock only covers the write and flush
    /// and concurrent callers never interleave partial lines.
    /// </summary>
    private async Task WriteAsync(JsonObject message, CancellationToken ct)
    {
        var json = message.ToJsonString();
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked inside the lock so a write cannot race ahead of an exit or disposal that
            // already happened.
            if (_exited || _process?.StandardInput is null)
                throw new InvalidOperationException(UiText.Say(
                    "Il processo Codex non è in esecuzione.",
                    "The Codex process is not running.") + DescribeStderr());
            await _process.StandardInput.WriteLineAsync(json.AsMemory(), ct).ConfigureAwait(false);
            await _process.StandardInput.FlushAsync().ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReaderLoopAsync()
    {
        try
        {
            while (true)
            {
                // Null means stdout reached end of stream, which ends the loop and fails pending
                // requests.
                var line = await _process!.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                if (line == null)
                    break;
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // A line that is not JSON is logged, truncated to 200 characters, and skipped;
                // reading continues.
                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(line);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[CodexAppServer] Riga di stdout non JSON: {Line}", Truncate(line, 200));
                    continue;
                }

                // The document is disposed right after dispatch, which is why Dispatch clones
                // every element that outlives it.
                using (doc)
                {
                    try
                    {
                        Dispatch(doc.RootElement);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[CodexAppServer] Errore nel dispatch di {Line}", Truncate(line, 300));
                    }
                }
            }
        }
        catch (Exception ex) when (!_disposed)
        {
            _logger.LogError(ex, "[CodexAppServer] Lettura di stdout interrotta");
        }
        finally
        {
            // Runs however the loop ends, so waiters fail at once with the stderr tail instead of
            // timing out.
            FailPending(new InvalidOperationException(UiText.Say(
                "Codex ha chiuso stdout.",
                "Codex closed stdout.") + DescribeStderr()));
        }
    }

    private void Dispatch(JsonElement root)
    {
        // Classification: id without method is a reply, id with method is a server request, method
        // alone is a notification, and anything else is ignored.
        var hasMethod = root.TryGetProperty("method", out var methodElement) && methodElement.ValueKind == JsonValueKind.String;
        var hasId = root.TryGetProperty("id", out var idElement) && idElement.ValueKind is JsonValueKind.Number or JsonValueKind.String;

        if (hasId && !hasMethod) // Reply to one of our requests
        {
            // Only numeric ids can be ours; string ids and ids no longer pending, for example
            // after a timeout, are dropped.
            if (idElement.ValueKind != JsonValueKind.Number || !_pending.TryRemove(idElement.GetInt64(), out var reply))
                return;
            // The error code falls back to 0 when it is missing or not a number, and the message
            // falls back to the raw error JSON; a reply without result completes with a default
            // JsonElement.
            if (root.TryGetProperty("error", out var error))
                reply.TrySetException(new CodexRpcException(
                    error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number ? code.GetInt32() : 0,
                    error.TryGetProperty("message", out var msg) ? msg.GetString() : error.GetRawText()));
            else
                reply.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
            return;
        }

        if (!hasMethod)
            return;

        var method = methodElement.GetString()!;
        var parameters = root.TryGetProperty("params", out var p) ? p.Clone() : default;

        if (hasId) // Server request: answered on the same id
        {
            // Not awaited so the reader keeps consuming lines while the handler waits, e.g. for a
            // user approval; the method catches its own failures.
            _ = AnswerServerRequestAsync(idElement.Clone(), method, parameters);
        }
        else
        {
            try
            {
                // A throwing subscriber is only logged, so one bad handler cannot stop the reader
                // loop.
                Notification?.Invoke(method, parameters);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CodexAppServer] Gestore della notifica {Method} fallito", method);
            }
        }
    }

    private async Task AnswerServerRequestAsync(JsonElement id, string method, JsonElement parameters)
    {
        // Read once so the handler cannot change between the null check and the call.
        var handler = ServerRequest;
        JsonObject body;
        try
        {
            if (handler is null)
                throw new InvalidOperationException(UiText.Say(
                    "MdExplorer non gestisce questa richiesta di Codex.",
                    "MdExplorer does not handle this Codex request."));
            var result = await handler(method, parameters).ConfigureAwait(false);
            // The id is echoed as raw JSON, so a string id stays a string and a numeric id stays a
            // number.
            body = new JsonObject { ["id"] = JsonNode.Parse(id.GetRawText()), ["result"] = ToNode(result) };
            _logger.LogInformation("[CodexAppServer] Richiesta {Method} → {Answer}", method,
                Truncate(body["result"]?.ToJsonString(), 200));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[CodexAppServer] Richiesta {Method} non gestita: rispondo con un errore", method);
            // A missing handler or a throwing one both produce a reply with -32603, the JSON-RPC
            // internal error code, carrying the exception message.
            body = new JsonObject
            {
                ["id"] = JsonNode.Parse(id.GetRawText()),
                ["error"] = new JsonObject { ["code"] = -32603, ["message"] = ex.Message },
            };
        }

        try
        {
            // Uses no cancellation token so the reply is not abandoned; failures are only logged
            // because nobody awaits this task.
            await WriteAsync(body, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[CodexAppServer] Risposta a {Method} non inviata", method);
        }
    }

    private void FailPending(Exception ex)
    {
        // Keys are snapshotted and each removal is tried, so every waiter is completed once even
        // when Dispatch or a RequestAsync finally removes it concurrently.
        foreach (var id in _pending.Keys.ToArray())
        {
            if (_pending.TryRemove(id, out var reply))
                reply.TrySetException(ex);
        }
    }

    /// <summary>Last lines of stderr to be added to the error messages.</summary>
    public string DescribeStderr()
    {
        // Empty until stderr has produced a line; otherwise, for lines "a" and "b", a prefix
        // chosen by UiText.Say followed by "a | b".
        var lines = _stderrRing.ToArray();
        return lines.Length == 0
            ? string.Empty
            : UiText.Say(" Ultime righe di stderr: ", " Last stderr lines: ") + string.Join(" | ", lines);
    }

    /// <summary>
    /// Raised by Process on another thread; it may run during or after DisposeAsync.
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        // Set first so that WriteAsync rejects new writes before pending requests are failed.
        _exited = true;
        int? exitCode = null;
        // ExitCode throws once the Process has been disposed, and the message then shows "?".
        try { exitCode = _process?.ExitCode; } catch { /* already disposed */ }
        var reason = UiText.Say(
            $"Il processo Codex è terminato (exit code {exitCode?.ToString() ?? "?"}).",
            $"The Codex process ended (exit code {exitCode?.ToString() ?? "?"}).") + DescribeStderr();
        // Expected termination (DisposeAsync kills the process): do not raise false alarms.
        if (!_disposed)
            _logger.LogInformation("[CodexAppServer] {Reason}", reason);
        FailPending(new InvalidOperationException(reason));
        // Subscriber exceptions are swallowed because this runs on the Process event thread.
        try { Exited?.Invoke(reason); } catch { /* subscriber unavailable */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Repeat calls do nothing; setting _disposed first makes RequestAsync reject new calls and
        // quiets the reader's error logging.
        if (_disposed)
            return;
        _disposed = true;

        // Closing stdin signals end of input, then the process gets up to 3 seconds to exit before
        // the whole process tree is killed.
        if (_readerTask != null && _process is { HasExited: false })
        {
            try
            {
                _process.StandardInput?.Close();
            }
            catch
            {
            }

            try
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch
            {
                try
                {
                    _process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
            }
        }

        // Both loops end once their pipes close, so awaiting them only follows the shutdown above.
        if (_readerTask != null)
        {
            try
            {
                await _readerTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        if (_stderrTask != null)
        {
            try
            {
                await _stderrTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        try
        {
            _process?.Dispose();
        }
        catch
        {
        }

        // Any request still registered at this point fails with ObjectDisposedException.
        FailPending(new ObjectDisposedException(nameof(CodexAppServer)));
        _writeLock.Dispose();
    }

    /// <summary>
    /// Strings longer than max are cut and get an ellipsis, e.g. 250 characters with max 200 become
    /// the first 200 plus "…"; null, empty and short strings are returned unchanged.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s is { Length: > 0 } && s.Length > max ? s[..max] + "…" : s;
}
