using System.Collections.Generic;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Esito di una scansione: il modo usato, il repository, i commit confrontati e i sorgenti trovati.</summary>
public sealed class CodeScanResult
{
    /// <summary>«git» quando la cartella sta in un repository, «hash» altrimenti.</summary>
    public string Mode { get; set; }

    /// <summary>La radice del repository, nel modo git.</summary>
    public string RepositoryRoot { get; set; }

    /// <summary>Il commit corrente, <c>null</c> se il repository non ne ha.</summary>
    public string HeadCommit { get; set; }

    /// <summary>Il commit dell'analisi precedente.</summary>
    public string PreviousCommit { get; set; }

    /// <summary>Perché i candidati sono quelli che sono, nella lingua dell'interfaccia.</summary>
    public string Reason { get; set; }

    /// <summary>Tutti i sorgenti della cartella.</summary>
    public List<CodeSourceFile> AllFiles { get; } = new List<CodeSourceFile>();

    /// <summary>I sorgenti da rianalizzare.</summary>
    public List<CodeSourceFile> Candidates { get; } = new List<CodeSourceFile>();
}
