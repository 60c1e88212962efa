using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace MdExplorer.Services.Diagnostics;

// Campiona la memoria della macchina e il processore usato dai processi di MdExplorer, e conserva i
// campioni in memoria insieme ai blocchi segnalati dalla finestra.
public sealed class ResourceMonitor : BackgroundService
{
    /// <summary>
    /// Sampling cadence; it also sets the divisor for the processor percentages, because the real
    /// time between two reads is about this long.
    /// </summary>
    public static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan BusyLogEvery = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The same cap bounds the UI stall queue; once over it, the oldest entry is dropped.
    /// </summary>
    private const int Kept = 240;           // 240 campioni da 15 secondi = un'ora
    /// <summary>
    /// Compared with the sample total CpuPercent, which is a share of the whole machine.
    /// </summary>
    private const double BusyMachinePercent = 15;
    /// <summary>
    /// Compared with each watched process's CorePercent; 100 means one core fully used.
    /// </summary>
    private const double BusyCorePercent = 90;
    // Altri programmi tenuti d'occhio quando girano, oltre a MdExplorer.
    private static readonly string[] OtherNames = ["java", "javaw", "llama-server"];

    private readonly ILogger<ResourceMonitor> _logger;
    /// <summary>
    /// Guards the two queues, which ReportUiStall and SnapshotJson read from other threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<ResourceSample> _samples = new();
    private readonly Queue<UiStallReport> _stalls = new();
    /// <summary>
    /// Pid mapped to its last processor time and when it was read; the baseline for the next
    /// percentage.
    /// </summary>
    private readonly Dictionary<int, (TimeSpan cpu, DateTime at)> _previous = [];
    /// <summary>
    /// MinValue makes the first Log call due at once.
    /// </summary>
    private DateTime _lastLog = DateTime.MinValue;

    public ResourceMonitor(ILogger<ResourceMonitor> logger)
    {
        _logger = logger;
    }

    // La memoria disponibile secondo il garbage collector, in megabyte.
    public static long MachineMemoryMb => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024L);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "[Risorse] macchina: {Cores} processori logici, {Ram} MB di memoria.",
            Environment.ProcessorCount, MachineMemoryMb);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The first call only sets baselines and returns null, so the first log comes one
                // interval later.
                var sample = Sample();
                if (sample is not null)
                {
                    Log(sample);
                }
            }
            catch (Exception ex)
            {
                // A failed sample is logged at debug level and the loop goes on to the next
                // interval.
                _logger.LogDebug(ex, "[Risorse] campione non riuscito");
            }

            try
            {
                // Stopping cancels the wait, so shutdown need not wait out the interval.
                await Task.Delay(SampleEvery, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // Fa una misura. È pubblica e senza pause: serve ai test, e a chi voglia una lettura fuori dalla
    // cadenza di fondo.
    //
    // La percentuale di ciascun processo tenuto d'occhio è il tempo di processore trascorso fra due misure
    // sul tempo reale trascorso: CorePercent rispetto a un core, CpuPercent rispetto a tutta la macchina.
    public ResourceSample? Sample()
    {
        var now = DateTime.UtcNow;
        var ourPid = Environment.ProcessId;

        var memory = MachineMemoryReader.Read();
        var sample = new ResourceSample
        {
            AtUtc = now,
            Memory = memory,
            MachineMemoryLoadPercent = memory.LoadPercent,
            Service = new ServiceMemory
            {
                ManagedMb = GC.GetTotalMemory(false) / (1024 * 1024),
                Gen0Collections = GC.CollectionCount(0),
                Gen1Collections = GC.CollectionCount(1),
                Gen2Collections = GC.CollectionCount(2)
            }
        };

        var livePids = new List<MemoryHolder>();
        var fresh = new HashSet<int>();
        // Read before the loop, which fills _previous.
        var first = _previous.Count == 0;
        foreach (var p in Process.GetProcesses())
        {
            // Every Process object is disposed, including those skipped by continue.
            using (p)
            {
                try
                {
                    var name = p.ProcessName ?? string.Empty;
                    // Per la graduatoria di chi occupa la memoria basta l'istantanea dei processi, senza
                    // percentuale di processore: quella è una misura a tratto, gli altri non si tengono d'occhio.
                    livePids.Add(new MemoryHolder
                    {
                        Pid = p.Id,
                        Name = name,
                        MemoryMb = p.WorkingSet64 / (1024 * 1024)
                    });

                    // Processes that are not watched count only toward the memory ranking.
                    if (p.Id != ourPid && !IsOurs(name))
                    {
                        continue;
                    }

                    var cpu = p.TotalProcessorTime;
                    fresh.Add(p.Id);
                    // The time check keeps the division below from using a zero interval.
                    if (_previous.TryGetValue(p.Id, out var previous) && now > previous.at)
                    {
                        // Example: 3000 ms of processor time over 15000 ms real is 20% of a core;
                        // with 8 logical processors CpuPercent is 2.5. A negative difference is
                        // clamped to 0.
                        var corePercent = Math.Max(0, (cpu - previous.cpu).TotalMilliseconds / (now - previous.at).TotalMilliseconds * 100);
                        sample.Processes.Add(new ProcessSample
                        {
                            Pid = p.Id,
                            Name = p.Id == ourPid ? name + " (servizio)" : name,
                            CorePercent = Math.Round(corePercent, 1),
                            CpuPercent = Math.Round(corePercent / Environment.ProcessorCount, 1),
                            MemoryMb = p.WorkingSet64 / (1024 * 1024),
                            PeakMemoryMb = p.PeakWorkingSet64 / (1024 * 1024)
                        });
                    }
                    // The baseline is stored even when no percentage was computed, so the next
                    // pass has one.
                    _previous[p.Id] = (cpu, now);
                    continue;
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    // Il processo è sparito nell'attimo tra l'elenco e la lettura: si salta.
                }
            }
        }

        // Drops baselines of watched processes not seen now; ToList lets the dictionary change
        // while looping.
        foreach (var pid in _previous.Keys.Where(pid => !fresh.Contains(pid)).ToList())
        {
            _previous.Remove(pid);
        }

        // Pruning and baselines still happen on the first pass; that sample is never queued.
        if (first)
        {
            // Nella prima misura non c'è ancora un intervallo su cui fare una percentuale.
            return null;
        }

        // Chi tiene più memoria, su tutta la macchina: è quello che il servizio mostra anche quando la
        // pressione non gli viene da sé ma da altri.
        sample.TopMemory = livePids.OrderByDescending(h => h.MemoryMb).Take(5).ToList();

        // I processi tenuti d'occhio, ordinati per percentuale di processore e, a parità, per memoria.
        sample.Processes = [.. sample.Processes
            .OrderByDescending(p => p.CpuPercent)
            .ThenByDescending(p => p.MemoryMb)];
        // Sum of already rounded values, e.g. 2.5 + 0.3 = 2.8.
        sample.CpuPercent = Math.Round(sample.Processes.Sum(p => p.CpuPercent), 1);

        lock (_gate)
        {
            _samples.Enqueue(sample);
            while (_samples.Count > Kept)
            {
                _samples.Dequeue();
            }
        }

        return sample;
    }

    // MdExplorer stesso e gli altri programmi di OtherNames.
    public static bool IsOurs(string processName) =>
        processName.StartsWith("mdexplorer", StringComparison.OrdinalIgnoreCase)
        || OtherNames.Contains(processName, StringComparer.OrdinalIgnoreCase);

    private void Log(ResourceSample sample)
    {
        var busy = sample.CpuPercent >= BusyMachinePercent
            || sample.Processes.Any(p => p.CorePercent >= BusyCorePercent);
        var since = DateTime.UtcNow - _lastLog;
        // Busy logs come at most every 30 s, idle ones every 10 min; any log resets the clock for
        // both.
        var due = busy ? since >= BusyLogEvery : since >= HeartbeatEvery;
        if (!due)
        {
            return;
        }

        _lastLog = DateTime.UtcNow;

        _logger.Log(
            busy ? LogLevel.Warning : LogLevel.Information,
            "[Risorse] {What}: MdExplorer usa il {Cpu}% della macchina ({Cores} processori logici). {Memory} {Processes} | Più memoria: {Top}",
            busy ? "carico alto" : "a riposo", sample.CpuPercent, Environment.ProcessorCount,
            DescribeMemory(sample), Describe(sample), DescribeTop(sample));
    }

    // I processi che pesano davvero sono quelli che occupano una frazione percettibile di un processore:
    // quelli attorno a zero sarebbero solo rumore, ma se niente raggiunge la soglia si dà conto dei
    // più grossi comunque.
    public static string Describe(ResourceSample sample)
    {
        // Threshold is half a percent of the whole machine.
        List<ProcessSample> significant = [.. (sample.Processes.Where(p => p.CpuPercent >= 0.5)).DefaultIfEmpty().Where(p => p is not null)];
        if (significant.Count == 0)
        {
            // Fallback: the five largest watched processes by memory.
            significant = [.. sample.Processes.OrderByDescending(p => p.MemoryMb).Take(5)];
        }

        return string.Join("; ", significant.Select(p =>
            $"{p.Name}#{p.Pid} {p.CpuPercent:0.#}% ({p.CorePercent:0}% di un core) {p.MemoryMb} MB"
            + (p.PeakMemoryMb > p.MemoryMb ? $" (picco {p.PeakMemoryMb})" : "")));
    }

    // Descrive la memoria della macchina e quella gestita del servizio.
    public static string DescribeMemory(ResourceSample sample)
    {
        var memory = sample.Memory;
        // Without reader data only the load percent is shown.
        if (memory is null)
        {
            return $"Memoria della macchina occupata al {sample.MachineMemoryLoadPercent}%.";
        }

        var text = $"Memoria occupata al {memory.LoadPercent}%";
        // Each optional figure is null when this system does not provide it, and is then left out.
        if (memory.FreeMb is not null)
        {
            text += $" ({memory.FreeMb} MB liberi di {memory.TotalMb})";
        }
        if (memory.CommitUsedMb is not null)
        {
            // Memoria impegnata e suo limite (RAM più file di paging).
            text += $", impegnata {memory.CommitUsedMb} di {memory.CommitLimitMb} MB";
        }
        if (memory.SwapTotalMb is not null)
        {
            text += $", scambio su disco {memory.SwapUsedMb} di {memory.SwapTotalMb} MB";
        }
        if (sample.Service is not null)
        {
            text += $"; servizio: {sample.Service.ManagedMb} MB gestiti, raccolte {sample.Service.Gen0Collections}/{sample.Service.Gen1Collections}/{sample.Service.Gen2Collections}";
        }

        return text + ".";
    }

    // I cinque programmi che occupano più memoria su tutta la macchina.
    public static string DescribeTop(ResourceSample sample)
    {
        return string.Join("; ",
            sample.TopMemory.Select(h => $"{h.Name}#{h.Pid} {h.MemoryMb} MB"));
    }

    public void ReportUiStall(UiStallReport? report)
    {
        if (report is null)
        {
            return;
        }

        // The time is set on arrival from the server clock, replacing any value sent.
        report.AtUtc = DateTime.UtcNow;
        ResourceSample? last;
        lock (_gate)
        {
            _stalls.Enqueue(report);
            while (_stalls.Count > Kept)
            {
                _stalls.Dequeue();
            }
            // The last sample is taken under the lock; the log is written after the lock is
            // released.
            last = _samples.LastOrDefault();
        }

        // Il blocco della finestra si registra accanto all'ultimo campione delle risorse, per capire se il
        // carico veniva dalla finestra o dalla macchina.
        _logger.LogWarning(
            "[Risorse] la finestra non rispondeva: {Count} blocchi negli ultimi {Seconds} s, il più lungo {Max} ms ({Total} ms in tutto); tasti lenti a comparire: {Keys}, il peggiore {KeyMax} ms; pagina {Route}, {PageElements} elementi più {FrameElements} nei riquadri. Chi la occupava: {Culprits}. Funzioni: {Functions}. In quel momento: {Processes}",
            report.Count, report.WindowSeconds, report.MaxMs, report.TotalMs,
            report.SlowKeys, report.MaxKeyMs, report.Route ?? "?", report.PageElements, report.FrameElements,
            report.Culprits is not { Count: > 0 } ? "non attribuito" : string.Join(" ‖ ", report.Culprits),
            report.Functions is not { Count: > 0 } ? "non campionate" : string.Join(" ‖ ", report.Functions),
            last is null ? "nessun campione ancora" : $"MdExplorer al {last.CpuPercent}% della macchina. {DescribeMemory(last)} {Describe(last)} | Più memoria: {DescribeTop(last)}");
    }

    public string SnapshotJson()
    {
        ResourceSample[] samples;
        UiStallReport[] stalls;
        lock (_gate)
        {
            samples = _samples.ToArray();
            stalls = _stalls.ToArray();
        }

        // The anonymous property names become the JSON keys as written.
        var body = new
        {
            processoriLogici = Environment.ProcessorCount,
            memoriaDellaMacchinaMb = MachineMemoryMb,
            campionatoOgniSecondi = (int)SampleEvery.TotalSeconds,
            nota = "CpuPercent = percentuale della macchina (come Gestione attività); CorePercent = percentuale di un core, 100 = un core tutto occupato. MemoryMb = memoria fisica in uso dal processo; TopMemory = i cinque programmi che ne occupano di più su tutta la macchina. Memory: FreeMb = memoria fisica disponibile; CommitUsedMb/CommitLimitMb (Windows) = memoria impegnata e suo limite (RAM + file di paging); SwapUsedMb/SwapTotalMb (Linux) = scambio su disco. Un valore null = su questo sistema non si legge.",
            finestraBloccata = stalls,
            campioni = samples
        };
        // With no naming policy, sample and report properties keep their declared names.
        return JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = true });
    }
}
