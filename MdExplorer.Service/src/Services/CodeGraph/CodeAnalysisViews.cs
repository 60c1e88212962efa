using System;
using System.Collections.Generic;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    // Un lavoro in corso sul grafo di un progetto: l'analisi di una cartella, una ricarica dagli
    // script o una compattazione, con la fase e i conteggi dell'ultimo passo.
    public sealed class CodeScanInProgress
    {
        public string ProjectPath { get; set; }
        public string Folder { get; set; }
        public bool Reload { get; set; }
        public bool Compact { get; set; }
        public string StartedAt { get; set; }
        public string Phase { get; set; }
        public string Language { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
        public string PhaseStartedAt { get; set; }
        public string Label { get; set; }
        // Quando si è mandato l'ultimo avanzamento (ticks UTC), letto e scritto con Interlocked.
        public long LastSentTicks;
    }

    // Una cartella-programma: del progetto, una radice del codice o un programma dentro una radice.
    public sealed class CodeProgramFolder
    {
        public string Folder { get; set; }
        public List<string> Languages { get; set; } = new List<string>();
        // Le cartelle del progetto si guardano sempre; una radice solo quando è collegata.
        public bool Linked { get; set; } = true;
        public string Reason { get; set; }
    }

    // Una cartella-programma con i suoi linguaggi e, se si guarda da qui, il percorso assoluto.
    public sealed class CodeProgramScope
    {
        public string Folder { get; set; }
        public List<string> Languages { get; set; }
        public string AbsolutePath { get; set; }
        public Func<string, string> ToLogical { get; set; }
        public string Unusable { get; set; }
    }

    // Lo stato del sorgente di una cartella: all'ultimo scorrimento e adesso.
    public sealed class CodeSourceControlView
    {
        public string Folder { get; set; }
        public string ScannedAt { get; set; }
        public SourceControlInfo Scanned { get; set; }
        public SourceControlInfo Now { get; set; }
    }

    // La ricarica da capo di una cartella: quanto si è caricato e i MB del database prima, dopo la
    // ricarica e dopo la compattazione.
    public sealed class CodeFolderReloadOutcome
    {
        public string Folder { get; set; }
        public int Loaded { get; set; }
        public int Failed { get; set; }
        public string FirstError { get; set; }
        public long DatabaseMbBefore { get; set; }
        public long DatabaseMbAfterReload { get; set; }
        public long DatabaseMbAfterCompact { get; set; }
    }

    // La compattazione del database del grafo: i MB prima e dopo.
    public sealed class CodeDatabaseCompactOutcome
    {
        public long DatabaseMbBefore { get; set; }
        public long DatabaseMbAfter { get; set; }
    }

    // L'analisi (o la rimozione) di un seme: i file entrati e usciti dalla sua chiusura e, se si è
    // proceduto, l'esito dell'analisi.
    public sealed class CodeSeedAnalysisOutcome
    {
        public string Seed { get; set; }
        public bool NeedsConfirmation { get; set; }
        public List<string> Added { get; } = new List<string>();
        public List<string> Removed { get; } = new List<string>();
        public bool BudgetReached { get; set; }
        public CodeFolderAnalysisOutcome Outcome { get; set; }
    }
}
