using System.Collections.Generic;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Esito di un lotto: se qualcosa è stato descritto e quante risposte la guardia ha rifiutato; <c>Engine</c> resta vuoto se non c'è stata inferenza.</summary>
public sealed class CodeSymbolDescribeOutcome
{
    /// <summary>Se il lotto ha descritto qualcosa.</summary>
    public bool Described { get; set; }

    /// <summary>Simboli la cui risposta non è stata accettata.</summary>
    public int Rejected { get; set; }

    /// <summary>Il primo scarto, così la pagina può dire perché.</summary>
    public string? FirstRejected { get; set; }

    /// <summary>Il motore di inferenza che ha risposto, vuoto se il lotto non ha raggiunto l'inferenza.</summary>
    public string? Engine { get; set; }

    /// <summary>Il testo dell'errore del motore quando il lotto non ha prodotto nulla.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// La modifica di sola descrizione di un simbolo: il testo è già stato scritto, il motore lo registra.
/// </summary>
public sealed class CodeDescriptionEdit
{
    /// <summary>Il progetto.</summary>
    public string ProjectPath { get; set; }

    /// <summary>Il file assoluto.</summary>
    public string Path { get; set; }

    /// <summary>Il simbolo.</summary>
    public string SymbolId { get; set; }

    /// <summary>Il sommario.</summary>
    public string? Summary { get; set; }

    /// <summary>La descrizione del ritorno.</summary>
    public string? ReturnsDescription { get; set; }

    /// <summary>Le note d'uso.</summary>
    public string? Remarks { get; set; }

    /// <summary>Le descrizioni dei parametri, una per nome.</summary>
    public Dictionary<string, string> Parameters { get; set; }

    /// <summary>Chi l'ha redatta.</summary>
    public string WrittenBy { get; set; }
}

/// <summary>
/// Stato pubblicabile di un giro di descrizioni: la barra legge questa fotografia.
/// </summary>
public sealed class CodeDocJobProgress
{
    /// <summary>Il progetto in revisione.</summary>
    public string ProjectPath { get; set; }

    /// <summary>La cartella lavorata.</summary>
    public string Folder { get; set; }

    /// <summary>Il motore che sta scrivendo.</summary>
    public string? Engine { get; set; }

    /// <summary>Istante di avvio del giro.</summary>
    public string StartedAt { get; set; }

    /// <summary>Posizione nell'elenco dei file (1-based).</summary>
    public int FileIndex { get; set; }

    /// <summary>Totale dei file del giro.</summary>
    public int FileTotal { get; set; }

    /// <summary>Il file in elaborazione in questo istante.</summary>
    public string? CurrentFile { get; set; }

    /// <summary>File completamente descritti.</summary>
    public int FilesDescribed { get; set; }

    /// <summary>Contratti a cui è stato scritto un testo.</summary>
    public int SymbolsDescribed { get; set; }

    /// <summary>File falliti.</summary>
    public int FilesFailed { get; set; }

    /// <summary>Domande finite (descritte, fallite o bloccate).</summary>
    public int QuestionsDone { get; set; }

    /// <summary>Le domande in corso, una riga ciascuna, con da quanto aspettano.</summary>
    public string[] Waiting { get; set; } = [];

    /// <summary>Da quanti secondi gira la prima domanda non ancora scritta; nullo se nessuna.</summary>
    public double? LowGroupSeconds { get; set; }

    /// <summary>Una fotografia di questo stato, da mandare senza tenerne il lucchetto.</summary>
    public CodeDocJobProgress Clone() => (CodeDocJobProgress)MemberwiseClone();

    /// <summary>L'esito del giro quando è finito; nullo mentre gira.</summary>
    public CodeDescriptionRun? Run { get; set; }
}

/// <summary>
/// Misura di un'eventuale revisione, calcolata senza scriverla: il client la legge per dire all'utente cosa sarà
/// riscritto e quanto costa.
/// </summary>
public sealed class CodeDocPreview
{
    /// <summary>Cartella del progetto.</summary>
    public string Folder { get; set; }

    /// <summary>Quando è stata calcolata.</summary>
    public string ComputedAt { get; set; }

    /// <summary>La misura non è aggiornata.</summary>
    public bool Stale { get; set; }

    /// <summary>Le domande.</summary>
    public int Questions { get; set; }

    /// <summary>I livelli da rivedere.</summary>
    public int Levels { get; set; }

    /// <summary>Microdescrizioni mancanti.</summary>
    public int Missing { get; set; }

    /// <summary>Firme cambiate.</summary>
    public int SignatureChanged { get; set; }

    /// <summary>Corpi cambiati.</summary>
    public int BodyChanged { get; set; }

    /// <summary>Descrizioni incomplete.</summary>
    public int Incomplete { get; set; }

    /// <summary>Revisioni dovute al contesto.</summary>
    public int ReviewContext { get; set; }

    /// <summary>Revisioni dovute al prompt.</summary>
    public int ReviewPrompt { get; set; }

    /// <summary>Revisioni senza impronta.</summary>
    public int ReviewNoFingerprint { get; set; }

    /// <summary>La cascata.</summary>
    public int Cascade { get; set; }

    /// <summary>La cascata per livello (indice = livello).</summary>
    public int[] CascadeByLevel { get; set; }

    /// <summary>Descrizioni aggiornate.</summary>
    public int Fresh { get; set; }

    /// <summary>Simboli banali.</summary>
    public int Trivial { get; set; }

    /// <summary>Corpi sconosciuti.</summary>
    public int BodyUnknown { get; set; }

    /// <summary>I sorgenti esaminati dalla scansione.</summary>
    public int Files { get; set; }

    /// <summary>I sorgenti analizzati.</summary>
    public int AnalyzedFiles { get; set; }

    /// <summary>Il peso complessivo degli script.</summary>
    public long ScriptsBytes { get; set; }

    /// <summary>Gli archi.</summary>
    public int Links { get; set; }
}

/// <summary>Esito di una scrittura di descrizione.</summary>
public sealed class CodeDescriptionEditOutcome
{
    /// <summary>Il file scritto.</summary>
    public string? Path { get; set; }

    /// <summary>Lo script risultante.</summary>
    public string? Script { get; set; }

    /// <summary>L'errore, se la scrittura non è riuscita.</summary>
    public string? Error { get; set; }
}
