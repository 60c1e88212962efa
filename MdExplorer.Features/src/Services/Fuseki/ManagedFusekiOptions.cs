namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// How MdExplorer launches its own Fuseki (ADR-0080). The application does not depend on a separate
/// installation: it starts the bundled <c>Binaries/jena-fuseki-server.jar</c> with a JDK it finds on
/// this machine, and owns the process. External Fuseki remains supported and is not started here.
/// </summary>
public sealed class ManagedFusekiOptions
{
    /// <summary>Where the started instance keeps its data: datasets on disk, logs, run directory.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>
    /// The bundled server. The Apache-2.0 jar is taken as it comes from Apache.org, under
    /// <c>Binaries/</c> with the NOTICE that accompanies it (D99).
    /// </summary>
    public string JarPath { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "Binaries", "jena-fuseki-server.jar");

    /// <summary>
    /// Minimum accepted major version. The bundled server is built for Java 21; a machine with an
    /// older JDK is not adequate and is skipped. A newer one works.
    /// </summary>
    public int MinimumJavaMajor { get; set; } = 21;

    /// <summary>
    /// Heap given to the started JVM, in MB. Defaults to <see cref="HeapFor"/> the RAM of this
    /// machine: 512 on an 8 GiB host, 1024 from 16 GiB up.
    /// </summary>
    public int HeapMegabytes { get; set; } = HeapFor(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);

    /// <summary>Ceiling of the heap chosen on its own, on a machine with plenty of RAM (D96).</summary>
    public const int MaximumHeapMegabytes = 1536;

    /// <summary>Floor of the heap (D96): what the indexing thread needs on a minimal config.</summary>
    public const int MinimumHeapMegabytes = 512;

    /// <summary>
    /// The heap given to Fuseki's JVM when no explicit one is configured (D96): one sixteenth of the
    /// RAM, rounded down to a whole multiple of 64 and kept within 512..1536 - 512 on an 8 GiB host,
    /// 1024 on 16 GiB, 1536 from 24 GiB up.
    /// </summary>
    public static int HeapFor(long totalRamBytes)
    {
        // Integer division throughout. On 8 GiB, 8,589,934,592 / 16 / 1,048,576 = 512; on 12 GiB,
        // 768.
        var megabytes = totalRamBytes / 16 / (1024 * 1024);  // one sixteenth of the RAM
        // Rounds down, for example 700 to 640.
        megabytes = megabytes / 64 * 64;                    // whole multiple of 64
        // The floor applies below 8 GiB: 4 GiB gives 256, raised to 512, and zero RAM also gives
        // 512. The ceiling applies from 24 GiB: 32 GiB gives 2048, cut to 1536. The cast is safe
        // because the value is clamped first.
        return (int)Math.Clamp(megabytes, MinimumHeapMegabytes, MaximumHeapMegabytes);
    }

    /// <summary>
    /// How long Fuseki may stay without writing to its log before the start is considered stuck
    /// (liveness). The silence that matters is the one between the start of the assembler and the
    /// acceptance of connections, the phase that indexes the Lucene texts over TDB2 and that has no
    /// fixed duration. It is activity that breaks the wait, not elapsed time.
    /// </summary>
    public TimeSpan StartupSilenceTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Hard upper bound on the same phase (consistency): a start that keeps writing without ever
    /// coming up (a configuration that fails and retries in a loop) is not waited on indefinitely.
    /// </summary>
    public TimeSpan StartupMaxDuration { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Java candidates to try when the default is absent, old, or the Fuseki that runs on it fails
    /// at start (JAVA_HOME, common installation roots, PATH). <c>false</c> means only the default:
    /// do not look for others on this machine.
    /// </summary>
    public bool SearchAlternativeJava { get; set; } = true;
}
