using System;
using System.Collections.Generic;
using MdExplorer.Features.Services.RemoteFolders;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Ok is 0, so a default value reports the root as linked.
/// </summary>
public enum CodeRootStatus
{
    Ok = 0,
    Unlinked = 1,
    Missing = 2,
    WrongRepository = 3,
    Unreachable = 4,
    UploadNeeded = 5
}

/// <summary>Un pezzo di programma dentro una radice esterna.</summary>
public sealed class CodeRootContext
{
    /// <summary>«» è la radice tutta intera; un percorso la sua sottocartella.</summary>
    public string Path { get; init; }

    /// <summary>I linguaggi dei sorgenti del contesto.</summary>
    public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();
}

/// <summary>Lo stato di una radice esterna: il repository dichiarato, dove si trova la copia
/// locale, lo stato del confronto e il suo perché, i linguaggi e i contesti.</summary>
public sealed class CodeRootState
{
    /// <summary>
    /// All properties are init-only, so a state cannot be reassigned after construction.
    /// </summary>
    public string Alias { get; init; }

    /// <summary>Il repository dichiarato; <c>null</c> se non è dichiarato.</summary>
    public string Repository { get; init; }

    /// <summary>Dove nel repository comincia la cartella legata.</summary>
    public string Subpath { get; init; }

    /// <summary>In quale radice si guarda davvero: il clone in locale se la radice è remota.</summary>
    public string LocalPath { get; init; }

    /// <summary>La cartella della radice.</summary>
    public string RootPath { get; init; }

    /// <summary>
    /// IsRemote depends only on Remote: a root with a declared Repository but no Remote still
    /// counts as local.
    /// </summary>
    public CodeRootStatus Status { get; init; }

    /// <summary>Il perché dello stato; <c>null</c> se non serve a niente.</summary>
    public string Reason { get; init; }

    /// <summary>La posizione remota della radice; <c>null</c> per una radice locale.</summary>
    public RemoteLocation Remote { get; init; }

    /// <summary>
    /// List properties default to empty collections, so they can be enumerated without a null check
    /// unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>I linguaggi della radice.</summary>
    public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();

    /// <summary>I contesti dentro la radice in cui si spezza il programma: se non ce ne
    /// sono, la radice è un programma solo.</summary>
    public IReadOnlyList<CodeRootContext> Programs { get; init; } = Array.Empty<CodeRootContext>();

    /// <summary>I remote rilevati nel repository; vuoto se non ce ne sono.</summary>
    public IReadOnlyList<string> ActualRemotes { get; init; } = Array.Empty<string>();

    /// <summary>Estensione → codifica da dichiarare. Vuoto se non serve.</summary>
    public IReadOnlyDictionary<string, string> ExtensionEncodings { get; init; } = new Dictionary<string, string>();

    /// <summary>La radice è remota.</summary>
    public bool IsRemote => Remote != null;
}
