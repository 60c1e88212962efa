/*
 * Wraps another code workspace and passes every call through, timing the root listing, the
 * declaration searches and the reads. It logs each call and reports start and end steps to an
 * optional progress callback. FilesTime, IndexTime, ReadTime and ReadCount add up over the
 * wrapper's whole life, so one instance per analysis yields that analysis's totals. Grep and
 * GrepMany turn their results into lists before stopping the clock, so the time covers the inner
 * search itself. Source is passed through untimed.
 */
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Un passo dell'analisi, per la finestra.</summary>
public sealed class SeedProgress
{
    /// <summary><c>files</c> (elenco della radice), <c>read</c> (un file), <c>index</c> (le dichiarazioni del linguaggio), <c>extract</c> (l'analisi di un file).</summary>
    public required string Step { get; init; }
    /// <summary>Senza Done il passo è appena cominciato: dice qual è.</summary>
    public bool Done { get; init; }
    /// <summary>
    /// Its meaning depends on the step: files listed, reads already done before this one, patterns
    /// at the start of index, or matching lines when index ends.
    /// </summary>
    public int? Count { get; init; }
    public double? Seconds { get; init; }
    public string? File { get; init; }
    public int? Lines { get; init; }
}

/// <summary>
/// Lo spazio di un'analisi partendo da un file, osservato: ogni chiamata passa allo spazio interno.
/// <para>
/// Il tempo, per passo: l'elenco della radice, la ricerca delle
/// dichiarazioni e le letture, nel log e verso la finestra.
/// </para>
/// </summary>
public sealed class ObservedCodeWorkspace : ICodeWorkspace
{
    private readonly ICodeWorkspace _inner;
    private readonly ILogger _logger;
    private readonly Action<SeedProgress> _progress;
    private readonly string _label;

    public TimeSpan FilesTime { get; private set; }
    public TimeSpan IndexTime { get; private set; }
    public TimeSpan ReadTime { get; private set; }
    public int ReadCount { get; private set; }

    public ObservedCodeWorkspace(ICodeWorkspace inner, ILogger logger, Action<SeedProgress>? progress, string label)
    {
        _inner = inner;
        _logger = logger;
        // A null callback becomes a no-op, so each step can be sent without a null check.
        _progress = progress ?? (_ => { });
        _label = label;
    }

    public IReadOnlyList<string> Files()
    {
        _progress(new SeedProgress { Step = "files" });
        var sw = Stopwatch.StartNew();
        var files = _inner.Files();
        // Time is added only after the inner call returns. If it throws, nothing is recorded and
        // no Done step is sent.
        FilesTime += sw.Elapsed;
        _logger.LogInformation("[Seed] {Label}: elenco della radice, {Count} file in {Seconds:0.0} s", _label, files.Count, sw.Elapsed.TotalSeconds);
        _progress(new SeedProgress { Step = "files", Done = true, Count = files.Count, Seconds = sw.Elapsed.TotalSeconds });
        return files;
    }

    public string Read(string logicalPath)
    {
        // Count is taken before the increment, so the first read reports 0. Reads send only a
        // start step, no Done.
        _progress(new SeedProgress { Step = "read", File = logicalPath, Count = ReadCount });
        var sw = Stopwatch.StartNew();
        var text = _inner.Read(logicalPath);
        ReadTime += sw.Elapsed;
        ReadCount++;
        _logger.LogInformation("[Seed] {Label}: letto {File} ({Chars} caratteri) in {Seconds:0.00} s", _label, logicalPath, text.Length, sw.Elapsed.TotalSeconds);
        return text;
    }

    public CodeSourceFile Source(string logicalPath)
        => _inner.Source(logicalPath);

    public IEnumerable<(string File, int Line, string Text)> Grep(Regex pattern, IReadOnlyCollection<string> extensions)
    {
        var sw = Stopwatch.StartNew();
        // Without ToList a lazy inner sequence would be timed at near zero and searched later,
        // outside the measurement.
        var hits = _inner.Grep(pattern, extensions).ToList();
        // Grep adds to IndexTime like GrepMany but sends no progress step.
        IndexTime += sw.Elapsed;
        _logger.LogInformation("[Seed] {Label}: ricerca «{Pattern}», {Count} righe in {Seconds:0.0} s", _label, pattern, hits.Count, sw.Elapsed.TotalSeconds);
        return hits;
    }

    public IEnumerable<(int Pattern, string File, int Line, string Text)> GrepMany(
        IReadOnlyList<Regex> patterns, IReadOnlyCollection<string> extensions)
    {
        // Count here is the number of patterns; in the Done step it becomes the number of matching
        // lines.
        _progress(new SeedProgress { Step = "index", Count = patterns.Count });
        var sw = Stopwatch.StartNew();
        var hits = _inner.GrepMany(patterns, extensions).ToList();
        IndexTime += sw.Elapsed;
        _logger.LogInformation(
            "[Seed] {Label}: dichiarazioni ({Patterns} espressioni, file {Extensions}), {Count} righe in {Seconds:0.0} s",
            _label, patterns.Count, string.Join(" ", extensions), hits.Count, sw.Elapsed.TotalSeconds);
        _progress(new SeedProgress { Step = "index", Done = true, Count = hits.Count, Seconds = sw.Elapsed.TotalSeconds });
        return hits;
    }
}
