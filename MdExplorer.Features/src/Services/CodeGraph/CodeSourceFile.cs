namespace MdExplorer.Features.Services.CodeGraph;

// AbsolutePath is where the file is read from disk; LogicalPath is its name in the analysis, the one
// looked up when the texts are held in memory.
public sealed record CodeSourceFile(string AbsolutePath, string LogicalPath);

/// <summary>
/// Everything one analysis needs, whatever holds the source: the machine's own disk, or texts already
/// read and held in memory.
/// </summary>
public sealed class CodeExtractionRequest
{
    // Keys of the steps reported through Progress.
    public const string ReadStep = "read";
    public const string EmitStep = "emit";

    public string ProjectPath { get; init; }
    public IReadOnlyList<CodeSourceFile> AllFiles { get; init; }

    /// <summary>Only what the caller will receive in the result.</summary>
    public IReadOnlyList<CodeSourceFile> FilesToEmit { get; init; }

    /// <summary>
    /// Used only when Sources is null, to pick how each file on disk is decoded.
    /// </summary>
    public IReadOnlyDictionary<string, string> ExtensionEncodings { get; init; }

    /// <summary>Optional: the progress the caller reports. Called on the thread that invokes the
    /// analysis.</summary>
    public Action<string, int, int>? Progress { get; init; }

    /// <summary>What holds the source. When absent the disk is used, according to
    /// <see cref="ExtensionEncodings"/>.</summary>
    public ICodeSources? Sources { get; init; }

    /// <summary>
    /// Does nothing when no Progress was given.
    /// </summary>
    public void Report(string step, int done, int total) => Progress?.Invoke(step, done, total);

    /// <summary>
    /// With no Sources, a fresh disk reader is built on each call; nothing is kept between files.
    /// </summary>
    public string ReadText(CodeSourceFile file)
        => (Sources ?? new LocalCodeSources(ExtensionEncodings)).Read(file);

    public bool Exists(CodeSourceFile file) => (Sources ?? new LocalCodeSources(ExtensionEncodings)).Exists(file);
}

/// <summary>The source used when nothing else is given: the machine's own disk.</summary>
public sealed class LocalCodeSources : ICodeSources
{
    private readonly IReadOnlyDictionary<string, string> _encodings;
    public LocalCodeSources(IReadOnlyDictionary<string, string> encodings) => _encodings = encodings;
    public string Read(CodeSourceFile file) => CodeSourceText.Read(file.AbsolutePath, _encodings);
    public bool Exists(CodeSourceFile file) => File.Exists(file.AbsolutePath);
}

/// <summary>
/// Texts read before the analysis and held in memory: a file that was not read is never looked for on
/// disk.
/// </summary>
public sealed class InMemoryCodeSources : ICodeSources
{
    /// <summary>
    /// Exists looks up the logical path as given, while texts and failures are keyed by
    /// CodeInlinePages.HostOf of it. Paths that share a key share one entry.
    /// </summary>
    private readonly HashSet<string> _existing;
    private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _failures = new(StringComparer.Ordinal);
    public InMemoryCodeSources(IEnumerable<string> existing) => _existing = new(existing, StringComparer.Ordinal);

    /// <summary>Whether the file was already resolved (text or failure): what the caller checks before
    /// extracting, so as not to come back for it.</summary>
    public bool Has(CodeSourceFile file) => _texts.ContainsKey(Key(file)) || _failures.ContainsKey(Key(file));

    /// <summary>
    /// A later Add replaces the text. A failure recorded under the same key stays, but Read returns
    /// the text first.
    /// </summary>
    public void Add(CodeSourceFile file, string text) => _texts[Key(file)] = text;
    public void Fail(CodeSourceFile file, string reason) => _failures[Key(file)] = reason;
    public string Read(CodeSourceFile file)
    {
        if (_texts.TryGetValue(Key(file), out var text))
        {
            return text;
        }
        // Reading the text failed earlier: the recorded reason travels with the file.
        if (_failures.TryGetValue(Key(file), out var reason))
        {
            // The two exception types let a caller tell a read that failed from a file that was
            // never prepared.
            throw new System.IO.InvalidDataException($"{file.LogicalPath}: {reason}");
        }
        // Nothing prepared it: the analysis never reaches through to the disk.
        throw new InvalidOperationException(
            UiText.Say($"{file.LogicalPath}: il testo non è stato letto dal server prima dell'analisi",
                       $"{file.LogicalPath}: the text was not read from the server before the analysis"));
    }
    public bool Exists(CodeSourceFile file) => _existing.Contains(file.LogicalPath);
    private static string Key(CodeSourceFile file) => CodeInlinePages.HostOf(file.LogicalPath);
}

public sealed class CodeExtractionResult
{
    public List<(CodeSourceFile File, CodeScript Script)> Scripts { get; } = new();
    public CodeWarnings Warnings { get; } = new();

    public Dictionary<string, (string Kind, SortedSet<string> Sources)> ForeignDeclarations { get; }
        = new(StringComparer.Ordinal);

    public Dictionary<string, string> Projects { get; } = new(StringComparer.Ordinal);
}
