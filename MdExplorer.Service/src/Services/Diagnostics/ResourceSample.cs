namespace MdExplorer.Services.Diagnostics;

// Una misura delle risorse: memoria della macchina e del servizio, processori dei processi tenuti d'occhio.
public sealed class ResourceSample
{
    public DateTime AtUtc { get; set; }
    public MachineMemory? Memory { get; set; }
    public int MachineMemoryLoadPercent { get; set; }
    public ServiceMemory? Service { get; set; }
    public double CpuPercent { get; set; }
    public List<ProcessSample> Processes { get; set; } = [];
    public List<MemoryHolder> TopMemory { get; set; } = [];
}

// La memoria fisica della macchina; un valore null non si legge su questo sistema.
public sealed class MachineMemory
{
    public int LoadPercent { get; set; }
    public long? TotalMb { get; set; }
    public long? FreeMb { get; set; }
    public long? CommitUsedMb { get; set; }
    public long? CommitLimitMb { get; set; }
    public long? SwapTotalMb { get; set; }
    public long? SwapUsedMb { get; set; }
}

// La memoria gestita del servizio e le sue raccolte.
public sealed class ServiceMemory
{
    public long ManagedMb { get; set; }
    public int Gen0Collections { get; set; }
    public int Gen1Collections { get; set; }
    public int Gen2Collections { get; set; }
}

// Un processo nella graduatoria della memoria.
public sealed class MemoryHolder
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public long MemoryMb { get; set; }
}

// Un processo tenuto d'occhio, con la sua percentuale di processore.
public sealed class ProcessSample
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public double CorePercent { get; set; }
    public double CpuPercent { get; set; }
    public long MemoryMb { get; set; }
    public long PeakMemoryMb { get; set; }
}

// Un blocco segnalato dalla finestra.
public sealed class UiStallReport
{
    public DateTime AtUtc { get; set; }
    public int Count { get; set; }
    public int WindowSeconds { get; set; }
    public double MaxMs { get; set; }
    public double TotalMs { get; set; }
    public int SlowKeys { get; set; }
    public double MaxKeyMs { get; set; }
    public string? Route { get; set; }
    public int PageElements { get; set; }
    public int FrameElements { get; set; }
    public List<string>? Culprits { get; set; }
    public List<string>? Functions { get; set; }
}

// Legge la memoria della macchina: /proc/meminfo su Linux, altrove la sola occupazione vista dal GC.
public static class MachineMemoryReader
{
    public static MachineMemory Read()
    {
        if (OperatingSystem.IsLinux() && File.Exists("/proc/meminfo"))
        {
            var kb = File.ReadLines("/proc/meminfo")
                .Select(l => l.Split(':', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => long.TryParse(p[1].Trim().Split(' ')[0], out var v) ? v : 0L);
            var total = kb.GetValueOrDefault("MemTotal") / 1024;
            var free = kb.GetValueOrDefault("MemAvailable") / 1024;
            var swapTotal = kb.GetValueOrDefault("SwapTotal") / 1024;
            return new MachineMemory
            {
                TotalMb = total,
                FreeMb = free,
                LoadPercent = total == 0 ? 0 : (int)((total - free) * 100 / total),
                SwapTotalMb = swapTotal,
                SwapUsedMb = swapTotal - kb.GetValueOrDefault("SwapFree") / 1024
            };
        }
        var info = GC.GetGCMemoryInfo();
        return new MachineMemory
        {
            LoadPercent = info.TotalAvailableMemoryBytes == 0 ? 0 : (int)(info.MemoryLoadBytes * 100 / info.TotalAvailableMemoryBytes),
            TotalMb = info.TotalAvailableMemoryBytes / (1024 * 1024)
        };
    }
}
