using System;
using System.Text.Json;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// Un evento della chat su file — la trascrizione vera e propria (ADR-0014 §2), la cosa da DARE a chi
/// la rilegge: la tabella dell'attività restituisce solo sunti.
///
/// Lo schema è parlato qui e non nello sportello: una chat è un dato, non un messaggio fra processi, e
/// la chiave (properties → attribute → prop) è l'errore già commesso su Question.Messages. Di qui in
/// avanti si aggiunge — e non si rinomina.
///
/// Promessa di format: ogni evento è un oggetto JSON su una riga (§2), e QUALSIASI campo o tipo che
/// questa versione non conosce viene IGNORATO, mai rifiutato. Un file scritto da una versione futura si
/// apre dunque anche qui — con il «non so leggere questo» al posto di ciò che non si capisce a meno che
/// non sia SBAGLIATO. Confondere i due casi era il difetto gemello: un evento nato male che il lettore
/// infila lo stesso dentro la storia corretta, e da lì lo passa a chi affronta il passo successivo.
/// </summary>
public sealed class ChatRecordEvent
{
    // Valori del founder verbali (§2): si rinominano via, non cambiano mai.
    public const string KindUserPrompt = "user_prompt";
    /// <summary>
    /// These strings are written to disk as they are. Changing one leaves existing files with kinds
    /// that ChatActivityView no longer matches, and those events drop out of its view.
    /// </summary>
    public const string KindContext    = "context";     // il contenuto del file, come entrato in quel turno
    public const string KindText       = "text";        // la risposta — il seme della memoria
    public const string KindThinking   = "thinking";
    public const string KindToolCall   = "tool_call";
    public const string KindToolResult = "tool_result";
    public const string KindUsage      = "usage";
    public const string KindError      = "error";
    public const string KindMeta       = "meta";        // percorso d'onore, serie di avvisi, eccezioni, modifiche
    /// <summary>
    /// This is also the initial value of Channel, so an event read without a channel field lands on
    /// it.
    /// </summary>
    public const string DefaultChannel = "default";

    /// <summary>Progressivo per thread: non ci si fida dell'orologio per l'ordine (§2).</summary>
    public long Seq { get; set; }

    /// <summary>Il turno della conversazione a cui appartiene l'evento.</summary>
    public int Turn { get; set; }

    /// <summary>
    /// Not used for ordering; Seq is.
    /// </summary>
    public DateTime At { get; set; }

    /// <summary>
    /// An event read back with a null or empty Kind is reported as a problem and never reaches
    /// Events.
    /// </summary>
    public string? Kind     { get; set; }
    public string? Engine   { get; set; }

    /// <summary>Il nome dello strumento del passo (tool_call e tool_result). È anche ciò che permette di CONTARLI (§14).</summary>
    public string? Tool     { get; set; }

    /// <summary>Identificativo del passo: abbinare il risultato alla richiesta è interpretazione del percorso d'onore, non un indice da presupporre.</summary>
    public string? CallId   { get; set; }

    /// <summary>
    /// ChatActivityView reads this only for tool_result events.
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>Testo libero: il messaggio dell'utente, il contenuto del passo dello strumento, il motivo dell'errore, il commento del meta.</summary>
    public string? Content  { get; set; }

    /// <summary>Il payload strutturato del passo — QUI e non in <see cref="Content"/>, che resta da leggere a mano (§2).</summary>
    public JsonElement? Json { get; set; }

    /// <summary>
    /// Il canale della storia (ADR-0014 §11): «default» SOLO quando il thread non ne ha
    /// altri. Sta qui e non in <see cref="Kind"/> (§8) perché «mostrami una domanda vecchia» deve potersi
    /// leggere di fila senza scorrere gli eventi del presente saltandone metà — e perché un evento senza
    /// canale riletto da questa versione non deve passare per il default di un lettore più vecchio.
    /// </summary>
    public string Channel { get; set; } = DefaultChannel;
}
