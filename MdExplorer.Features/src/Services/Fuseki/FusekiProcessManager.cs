/*
 * Decides which Fuseki base URL the code graph uses and, when no external one is configured, owns
 * the lifetime of a local Fuseki Java process. EnsureRunningAsync is the entry point: it returns
 * the external URL at once or, one caller at a time, reuses a live process or launches one through
 * StartAsync. StartAsync checks the jar, picks a Java through FindJava and JavaMajor, writes the
 * config, chooses a loopback port and polls the ping endpoint. The child's output goes to Heard,
 * which feeds both the startup watchdog and the lines quoted in failure messages. CompactAsync and
 * Storage read the dataset's generation folders under the data directory and share the in-memory
 * record of past compactions.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// The Fuseki the code graph talks to. With an external base URL (from the settings) that server is used as
/// it is and never started here. Otherwise the bundled jar is started, as <see cref="ManagedFusekiOptions"/>
/// says, on a Java of at least <see cref="ManagedFusekiOptions.MinimumJavaMajor"/>, with the configuration of
/// <see cref="FusekiManagedConfig"/>, on a free port of 127.0.0.1.
/// </summary>
public sealed class FusekiProcessManager : IFusekiProcessManager, IDisposable
{
    private readonly ManagedFusekiOptions _options;
    private readonly string _external;
    private readonly ILogger<FusekiProcessManager> _logger;
    /// <summary>
    /// A client of its own for pings and admin calls; its 30-second timeout bounds each of those
    /// requests.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Lets one caller at a time into the check-and-start of EnsureRunningAsync, so two concurrent
    /// callers do not both launch a process.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Last compaction per dataset: the generation folder it produced, its size in MB and the UTC
    /// time; kept only in memory and read by Storage.
    /// </summary>
    private readonly Dictionary<string, (string Generation, long Mb, DateTime At)> _compacted = new(StringComparer.Ordinal);
    private Process _process;
    /// <summary>
    /// UTC time of the last output line from the process, which StartAsync compares with the
    /// silence timeout.
    /// </summary>
    private DateTime _lastOutput;
    /// <summary>
    /// The most recent output lines, at most 20; guarded by locking the queue itself because output
    /// events arrive on other threads.
    /// </summary>
    private readonly Queue<string> _lastLines = new();

    public FusekiProcessManager(ManagedFusekiOptions options, string externalBaseUri, ILogger<FusekiProcessManager> logger)
    {
        // A null options object falls back to defaults.
        _options = options ?? new ManagedFusekiOptions();
        // A blank URL means managed mode; a given one loses trailing slashes so paths can be
        // appended after "/".
        _external = string.IsNullOrWhiteSpace(externalBaseUri) ? null : externalBaseUri.TrimEnd('/');
        _logger = logger;
    }

    public string RunningBaseUri { get; private set; }

    /// <summary>
    /// Without a configured directory, data lives in a "fuseki" folder under the program's data
    /// path.
    /// </summary>
    private string DataDirectory => _options.DataDirectory ?? Path.Combine(CrossPlatformPath.GetAppDataPath(), "fuseki");

    public async Task<string> EnsureRunningAsync(CancellationToken ct = default)
    {
        // External mode skips the gate and starts nothing; the URL is returned whether or not that
        // server answers.
        if (_external != null) return RunningBaseUri = _external;
        await _gate.WaitAsync(ct);
        try
        {
            // Reused only while the process still runs and a URL was recorded; a process that has
            // exited is replaced by a new start.
            if (_process is { HasExited: false } && RunningBaseUri != null) return RunningBaseUri;
            return RunningBaseUri = await StartAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string> StartAsync(CancellationToken ct)
    {
        if (!File.Exists(_options.JarPath))
            throw new FusekiUnavailableException(UiText.Say(
                $"Il server Fuseki incluso manca in {_options.JarPath}, e nelle impostazioni non c'è un Fuseki esterno.",
                $"The bundled Fuseki server is missing at {_options.JarPath}, and the settings name no external Fuseki."));
        // found collects every Java that could be probed, with its version, so the error below can
        // name what was seen.
        var java = FindJava(out var found);
        if (java == null)
            throw new FusekiUnavailableException(UiText.Say(
                $"Fuseki vuole Java {_options.MinimumJavaMajor} o più recente; trovato: {(found.Count == 0 ? "nessuno" : string.Join(", ", found))}.",
                $"Fuseki needs Java {_options.MinimumJavaMajor} or later; found: {(found.Count == 0 ? "none" : string.Join(", ", found))}."));

        // The dataset configuration is written anew at each start, and only its path goes to
        // Fuseki.
        var config = FusekiManagedConfig.WriteCodeDataset(DataDirectory).Path;
        var port = FreePort();
        var start = new ProcessStartInfo(java)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = DataDirectory,
        };
        foreach (var argument in new[] { $"-Xmx{_options.HeapMegabytes}m", "-jar", _options.JarPath, "--localhost", $"--port={port}", $"--config={config}" })
            start.ArgumentList.Add(argument);
        // Fuseki's run area goes to "run" inside the data directory, which is also the working
        // directory.
        start.Environment["FUSEKI_BASE"] = Path.Combine(DataDirectory, "run");

        // Set before launch so the silence timer counts from the start, not from the first line
        // heard.
        _lastOutput = DateTime.UtcNow;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => Heard(e.Data);
        process.ErrorDataReceived += (_, e) => Heard(e.Data);
        // Reading starts only after the handlers are attached, and keeps the redirected pipes
        // drained while the process runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _process = process;
        var baseUri = $"http://127.0.0.1:{port}";
        _logger?.LogInformation("[Fuseki] avviato {Java} su {Uri}", java, baseUri);

        // Up while it answers its ping; stuck when it stays silent too long or never comes up.
        var began = DateTime.UtcNow;
        // Each round: stop on cancellation or if the process died, return on a 2xx ping, else
        // check both limits and wait 250 ms; e.g. with a 30 s silence limit, a process quiet for
        // 31 s is killed even if the total limit is not reached.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
                throw Failed(UiText.Say($"Fuseki si è fermato all'avvio (codice {process.ExitCode})", $"Fuseki stopped while starting (exit code {process.ExitCode})"));
            try
            {
                using var ping = await _http.GetAsync(baseUri + "/$/ping", ct);
                // A connection refused while the server is still binding throws
                // HttpRequestException, which is swallowed so polling goes on.
                if (ping.IsSuccessStatusCode) return baseUri;
            }
            catch (HttpRequestException) { }
            if (DateTime.UtcNow - _lastOutput > _options.StartupSilenceTimeout || DateTime.UtcNow - began > _options.StartupMaxDuration)
            {
                // The stuck process is killed before the error is thrown, which also clears
                // RunningBaseUri.
                await StopAsync();
                throw Failed(UiText.Say("Fuseki non si è avviato in tempo", "Fuseki did not start in time"));
            }
            await Task.Delay(250, ct);
        }
    }

    private void Heard(string line)
    {
        if (line == null) return;
        // Any line on stdout or stderr resets the silence timer; a null line marks the end of a
        // stream and is ignored.
        _lastOutput = DateTime.UtcNow;
        lock (_lastLines)
        {
            _lastLines.Enqueue(line);
            while (_lastLines.Count > 20) _lastLines.Dequeue();
        }
    }

    private FusekiUnavailableException Failed(string why)
    {
        // The reason is followed by the recorded last output lines, one per line, so Fuseki's or
        // Java's own message reaches the user.
        lock (_lastLines) return new FusekiUnavailableException(why + ":\n" + string.Join("\n", _lastLines));
    }

    /// <summary>The first Java of the required version among JAVA_HOME, PATH and (when allowed) the usual roots.</summary>
    private string FindJava(out List<string> found)
    {
        found = new List<string>();
        var candidates = new List<string>();
        // Order of candidates: JAVA_HOME's java, then "java" as PATH resolves it, then, when
        // allowed, each JVM folder under common Linux and macOS roots.
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home) candidates.Add(Path.Combine(home, "bin", "java"));
        candidates.Add("java");
        if (_options.SearchAlternativeJava)
            foreach (var root in new[] { "/usr/lib/jvm", "/opt/java", "/Library/Java/JavaVirtualMachines" }.Where(Directory.Exists))
                candidates.AddRange(Directory.GetDirectories(root).Select(d => Path.Combine(d, "bin", "java")));
        // Distinct keeps a path from being probed twice; candidates that cannot run give null and
        // are skipped without ending the search.
        foreach (var java in candidates.Distinct())
        {
            var major = JavaMajor(java);
            if (major == null) continue;
            found.Add($"{java} ({major})");
            if (major >= _options.MinimumJavaMajor) return java;
            // Without alternative search only the first runnable Java is judged: if it is too old
            // the search stops even though a later candidate might qualify.
            if (!_options.SearchAlternativeJava) break;
        }
        return null;
    }

    private static int? JavaMajor(string java)
    {
        try
        {
            // Both streams are read because the version text may appear on either.
            using var process = Process.Start(new ProcessStartInfo(java, "-version") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false })!;
            var text = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
            // Waits at most 10 seconds for the probe to exit.
            process.WaitForExit(10000);
            // "1.8.0_392" is 8, "17.0.9" is 17.
            var m = Regex.Match(text, "version \"(?:1\\.)?(\\d+)");
            // Output with no quoted version string gives null, treated like no usable Java.
            return m.Success ? int.Parse(m.Groups[1].Value) : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A path that cannot be started is just a candidate to skip, not an error.
            return null;
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; the listener is stopped at once, so the
        // port is only learned, not held.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task StopAsync()
    {
        // The field is cleared first so a later EnsureRunningAsync sees no process and starts a
        // new one.
        var process = _process;
        _process = null;
        // In external mode the URL stays, since that server is never started or stopped here.
        if (_external == null) RunningBaseUri = null;
        if (process == null) return;
        if (!process.HasExited)
        {
            // The whole process tree is killed and awaited, so the process has ended before it is
            // disposed.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        process.Dispose();
    }

    /// <summary>
    /// Compacts the dataset through Fuseki's admin service and waits for the task to finish, reporting the
    /// size of the new generation while it is written (only known for the dataset on this machine).
    /// </summary>
    public async Task CompactAsync(string dataset, CancellationToken ct = default, Action<FusekiCompactProgress> progress = null)
    {
        var baseUri = await EnsureRunningAsync(ct);
        // Generation folders before compaction are kept so a new folder can be told apart; the
        // newest old one's size is reported as the source size.
        var before = Generations(dataset);
        var sourceMb = before.Count > 0 ? before[^1].Mb : 0;
        // deleteOld=true asks Fuseki to drop older generations once done; the answer carries the
        // task id polled below.
        using var started = await _http.PostAsync($"{baseUri}/$/compact/{Uri.EscapeDataString(dataset)}?deleteOld=true", null, ct);
        var body = await started.Content.ReadAsStringAsync(ct);
        if (!started.IsSuccessStatusCode) throw new KnowledgeGraph.FusekiRequestException((int)started.StatusCode, body);
        var taskId = JsonDocument.Parse(body).RootElement.GetProperty("taskId").ToString();

        while (true)
        {
            await Task.Delay(500, ct);
            var newest = Generations(dataset).LastOrDefault();
            using var task = await _http.GetAsync($"{baseUri}/$/tasks/{taskId}", ct);
            var state = await task.Content.ReadAsStringAsync(ct);
            if (!task.IsSuccessStatusCode) throw new KnowledgeGraph.FusekiRequestException((int)task.StatusCode, state);
            // The task counts as done as soon as its JSON has a "finished" property, whatever its
            // value.
            var finished = JsonDocument.Parse(state).RootElement.TryGetProperty("finished", out _);
            // Only a folder absent before counts as written: before = Data-0001 at 120 MB and
            // newest Data-0002 at 40 MB gives 40 of 120; while the newest is still Data-0001 it is
            // 0.
            var writtenMb = newest.Name != null && before.All(b => b.Name != newest.Name) ? newest.Mb : 0;
            if (!finished)
            {
                progress?.Invoke(new FusekiCompactProgress(FusekiCompactProgress.Copying, writtenMb, sourceMb));
                continue;
            }
            progress?.Invoke(new FusekiCompactProgress(FusekiCompactProgress.RemovingOld, writtenMb, sourceMb));
            // Nothing is recorded when no generation folder is found under this machine's data
            // directory.
            if (newest.Name != null) _compacted[dataset] = (newest.Name, newest.Mb, DateTime.UtcNow);
            return;
        }
    }

    public FusekiStorage Storage()
    {
        // TotalMb covers the whole data directory, text indexes and run area included.
        var storage = new FusekiStorage { DataDirectory = DataDirectory, TotalMb = Mb(DataDirectory) };
        var databases = Path.Combine(DataDirectory, "databases");
        if (!Directory.Exists(databases)) return storage;
        // Each subfolder of "databases" is taken as a dataset, listed in ordinal name order.
        foreach (var folder in Directory.GetDirectories(databases).OrderBy(d => d, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(folder);
            var generations = Generations(name);
            var dataset = new FusekiDatasetStorage
            {
                Name = name,
                DatabaseMb = Mb(folder),
                TextIndexMb = Mb(Path.Combine(DataDirectory, "lucene", name)),
                GenerationDetails = generations.Select(g => new FusekiGenerationStorage { Name = g.Name, Mb = g.Mb }).ToList(),
                Generations = generations.Select(g => g.Name).ToList(),
            };
            // Compaction details appear only for datasets compacted since this instance was
            // created.
            if (_compacted.TryGetValue(name, out var last))
            {
                dataset.CompactedGeneration = last.Generation;
                dataset.CompactedMb = last.Mb;
                dataset.CompactedAt = last.At;
            }
            storage.Datasets.Add(dataset);
        }
        return storage;
    }

    /// <summary>The Data-NNNN generations of a dataset on this machine, oldest first.</summary>
    private List<(string Name, long Mb)> Generations(string dataset)
    {
        var folder = Path.Combine(DataDirectory, "databases", dataset);
        if (!Directory.Exists(folder)) return new();
        // Ordinal name order is taken as age order, which holds for fixed-width Data-NNNN names.
        return Directory.GetDirectories(folder, "Data-*")
            .OrderBy(d => d, StringComparer.Ordinal)
            .Select(d => (Path.GetFileName(d), Mb(d)))
            .ToList();
    }

    /// <summary>
    /// Sizes of all files in all subfolders, integer-divided: 1,572,864 bytes gives 1, anything
    /// under 1 MiB gives 0.
    /// </summary>
    private static long Mb(string folder) =>
        Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / (1024 * 1024)
            : 0;

    public void Dispose()
    {
        // Blocks until the process is stopped, then releases the HTTP client.
        StopAsync().GetAwaiter().GetResult();
        _http.Dispose();
    }
}
