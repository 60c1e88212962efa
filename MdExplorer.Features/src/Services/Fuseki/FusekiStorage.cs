namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// What a full dataset costs on disk, requested by the settings panel. A dataset's TDB2 files sit in a
/// directory named after it under <c>databases</c>, its TextDataset index beside it under <c>lucene</c>,
/// and one <c>Data-NNNN</c> directory per generation inside the TDB2 directory.
/// </summary>
public sealed class FusekiStorage
{
    /// <summary>Fuseki's data directory, shown first in the panel.</summary>
    public string DataDirectory { get; set; }

    /// <summary>Total MB of the data directory (databases, lucene, configuration and the rest).</summary>
    public long TotalMb { get; set; }

    /// <summary>
    /// Initialised so that callers never see null.
    /// </summary>
    public List<FusekiDatasetStorage> Datasets { get; set; } = new();
}

/// <summary>
/// The sizes of one dataset, in whole MB: its TDB2 store, its Lucene index, and the generations
/// inside the store.
/// </summary>
public sealed class FusekiDatasetStorage
{
    public string Name { get; set; }
    public long DatabaseMb { get; set; }
    public long TextIndexMb { get; set; }

    /// <summary>The generation left by the last compaction, when known.</summary>
    public string CompactedGeneration { get; set; }

    /// <summary>Size in MB of the generation left by the last compaction, when known.</summary>
    public long? CompactedMb { get; set; }

    /// <summary>When the last compaction ran, when known.</summary>
    public DateTime? CompactedAt { get; set; }

    /// <summary>Every generation on disk with its size.</summary>
    public List<FusekiGenerationStorage> GenerationDetails { get; set; } = new();

    /// <summary>Generation names only, for callers that do not need the size.</summary>
    public List<string> Generations { get; set; } = new();
}

/// <summary>
/// One entry per Data-NNNN directory inside the TDB2 directory.
/// </summary>
public sealed class FusekiGenerationStorage
{
    /// <summary>Data-NNNN.</summary>
    public string Name { get; set; }
    /// <summary>
    /// Size of that generation directory in whole MB.
    /// </summary>
    public long Mb { get; set; }
}
