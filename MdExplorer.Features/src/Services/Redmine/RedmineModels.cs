using System;
using System.Collections.Generic;

namespace MdExplorer.Features.Services.Redmine;

/// <summary>
/// E-1 (Feature-Activity): riferimento Redmine {"id":..,"name":..} per fasi, attività e stati.
/// </summary>
public class RedmineRef
{
    /// <summary>
    /// A new instance has Id 0 and a null Name. Fill Id before relying on it.
    /// </summary>
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// E-1 (Feature-Activity): utente Redmine.
/// </summary>
public class RedmineUser
{
    public int Id { get; set; }
    public string? Login { get; set; }
    public string? Name { get; set; }
    public bool Admin { get; set; }
}

/// <summary>
/// E-1 (Feature-Activity): riga della lista attività (riassunto).
/// </summary>
public class RedmineIssueSummary
{
    public int Id { get; set; }
    /// <summary>URL della pagina dell'attività sul server.</summary>
    public string? Url { get; set; }
    /// <summary>
    /// Any of these references may be null, so check them before reading Id or Name.
    /// </summary>
    public RedmineRef? Project { get; set; }
    public RedmineRef? Tracker { get; set; }
    public RedmineRef? Status { get; set; }
    /// <summary>
    /// Kept beside Status because RedmineRef carries only an id and a name, not whether the status
    /// is closed.
    /// </summary>
    public bool StatusIsClosed { get; set; }
    public RedmineRef? Priority { get; set; }
    public RedmineRef? Author { get; set; }
    public RedmineRef? AssignedTo { get; set; }
    public string? Subject { get; set; }
    /// <summary>
    /// StartDate and DueDate stay as the text received, unlike UpdatedOn. Nothing here parses or
    /// validates them.
    /// </summary>
    public string? StartDate { get; set; }
    public string? DueDate { get; set; }
    public DateTime? UpdatedOn { get; set; }
}

/// <summary>
/// E-1 (Feature-Activity): valore di un campo personalizzato dell'attività.
/// </summary>
public class RedmineCustomFieldValue
{
    public int Id { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Value is a single string. No typing or multi-value handling happens here.
    /// </summary>
    public string? Value { get; set; }
}

/// <summary>
/// E-1 (Feature-Activity): una registrazione della cronologia di un'attività (nota o modifica).
/// </summary>
public class RedmineJournal
{
    /// <summary>
    /// Changes starts as an empty list, so an entry with only a note iterates without a null check.
    /// </summary>
    public int Id { get; set; }
    public RedmineRef? User { get; set; }
    public DateTime? CreatedOn { get; set; }
    /// <summary>Testo della nota inserita (vuoto per le sole modifiche).</summary>
    public string? Notes { get; set; }
    /// <summary>Modifiche ai campi, es. «Stato: Nuova → In corso».</summary>
    public List<string> Changes { get; set; } = new List<string>();
}

/// <summary>
/// E-1 (Feature-Activity): dettaglio di un'attività (con relazioni richieste).
/// </summary>
public class RedmineIssueDetail : RedmineIssueSummary
{
    /// <summary>
    /// Inherits every summary field, so a detail can be used wherever a summary is expected.
    /// </summary>
    public string? Description { get; set; }
    /// <summary>
    /// Nullable, so "no value" stays distinct from 0.
    /// </summary>
    public int? DoneRatio { get; set; }
    public DateTime? CreatedOn { get; set; }
    /// <summary>
    /// All four lists start empty, not null, on a new instance.
    /// </summary>
    public List<RedmineCustomFieldValue> CustomFields { get; set; } = new List<RedmineCustomFieldValue>();
    /// <summary>Cronologia (note e modifiche) dell'attività.</summary>
    public List<RedmineJournal> Journals { get; set; } = new List<RedmineJournal>();
    /// <summary>Stati verso cui l'utente corrente può far passare l'attività.</summary>
    public List<RedmineRef> AllowedStatuses { get; set; } = new List<RedmineRef>();
    /// <summary>Allegati dell'attività (documenti di ciclo di vita, immagini, ecc.).</summary>
    public List<RedmineAttachment> Attachments { get; set; } = new List<RedmineAttachment>();
}

/// <summary>
/// E-1 (Feature-Activity): allegato di un'attività Redmine (documento, immagine, ecc.).
/// </summary>
public class RedmineAttachment
{
    public int Id { get; set; }
    public string? FileName { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// Null means no size was given, which is not the same as zero bytes.
    /// </summary>
    public long? FileSize { get; set; }
    /// <summary>Descrizione dell'allegato nel server.</summary>
    public string? Description { get; set; }
    public RedmineRef? Author { get; set; }
    public DateTime? CreatedOn { get; set; }
}

/// <summary>
/// E-1 (Feature-Activity): opzioni di un progetto Redmine.
/// </summary>
public class RedmineProjectOptions
{
    public int Id { get; set; }
    public string? Identifier { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// These lists start empty rather than null.
    /// </summary>
    public List<RedmineRef> Trackers { get; set; } = new List<RedmineRef>();
    public List<RedmineRef> Statuses { get; set; } = new List<RedmineRef>();
    public List<RedmineRef> Priorities { get; set; } = new List<RedmineRef>();
    /// <summary>Utenti assegnabili del progetto (per il selettore di assegnazione).</summary>
    public List<RedmineRef> Members { get; set; } = new List<RedmineRef>();
    /// <summary>Campi personalizzati del progetto (id e nome).</summary>
    public List<RedmineRef> CustomFields { get; set; } = new List<RedmineRef>();
    /// <summary>Permessi dell'utente su questo progetto (view_issues, add_issues, edit_issues…).</summary>
    public List<string> MyPermissions { get; set; } = new List<string>();
}

/// <summary>
/// E-1 (Feature-Activity): criteri di ricerca attività.
/// </summary>
public class RedmineIssueQuery
{
    /// <summary>Solo le attività assegnate all'utente del token.</summary>
    public bool AssignedToMe { get; set; }
    /// <summary>Progetti (id o identificativo; vuoto = tutti).</summary>
    public List<string> Projects { get; set; } = new List<string>();
    /// <summary>«open», «closed» o «*».</summary>
    public string? Status { get; set; }
    /// <summary>Nome del tracker (opzionale).</summary>
    public string? Tracker { get; set; }
    /// <summary>Testo per la ricerca libera.</summary>
    public string? Text { get; set; }
    /// <summary>
    /// Defaults to 25. No range check happens here, so zero or negative values pass through as set.
    /// </summary>
    public int Limit { get; set; } = 25;
}

/// <summary>
/// E-1 (Feature-Activity): modifiche da applicare a un'attività.
/// I campi null non vengono toccati.
/// </summary>
public class RedmineIssueChange
{
    /// <summary>Progetto (identificativo o id) — richiesto solo alla creazione.</summary>
    public string? Project { get; set; }
    /// <summary>Tracker (nome) — richiesto solo alla creazione.</summary>
    public string? Tracker { get; set; }
    /// <summary>Oggetto — richiesto solo alla creazione.</summary>
    public string? Subject { get; set; }
    /// <summary>Descrizione dell'attività (opzionale).</summary>
    public string? Description { get; set; }
    /// <summary>Nuovo stato.</summary>
    public string? Status { get; set; }
    /// <summary>Nuova priorità (nome).</summary>
    public string? Priority { get; set; }
    /// <summary>Assegna a utente (login o nome).</summary>
    public string? AssignedTo { get; set; }
    /// <summary>Nota da aggiungere alla pagina dell'attività.</summary>
    public string? Notes { get; set; }
    /// <summary>Campi personalizzati (nome → valore), opzionale.</summary>
    public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
}
