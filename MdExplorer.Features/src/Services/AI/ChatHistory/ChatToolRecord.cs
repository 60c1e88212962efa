using System.Text.Json;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// Un evento di strumento (richiesta o risultato), ricavato dal flusso del motore da chi sa leggerlo.
///
/// Si consegna allo stesso <see cref="ChatTurnAccumulator"/> degli appunti di testo, che lo mette in ordine con il resto del turno.
/// </summary>
public sealed class ChatToolRecord
{
    /// <summary><c>tool_call</c> o <c>tool_result</c>: nessun altro valore è valido.</summary>
    public string Kind { get; init; }
    /// <summary>Il nome dello strumento, come lo espone il motore.</summary>
    public string Tool { get; init; }
    /// <summary>L'id della chiamata, per legare la richiesta al risultato (null se il motore non lo rende).</summary>
    public string CallId { get; init; }
    /// <summary>Il testo del risultato. Null sulla richiesta.</summary>
    public string Content { get; init; }
    /// <summary>La forma strutturata del risultato quando c'è; sulla richiesta, gli argomenti.</summary>
    public JsonElement? Json { get; init; }
    /// <summary>Se lo strumento ha fallito (solo sul risultato).</summary>
    public bool IsError { get; init; }

    /// <summary>Una richiesta di strumento, con gli argomenti se li ha.</summary>
    public static ChatToolRecord Call(string tool, string callId, JsonElement? args) =>
        new() { Kind = "tool_call", Tool = tool, CallId = callId, Json = args };

    /// <summary>La consegna di un risultato di strumento, col testo e/o la sua forma strutturata.</summary>
    public static ChatToolRecord Result(string tool, string callId, string content, JsonElement? structured, bool isError) =>
        new() { Kind = "tool_result", Tool = tool, CallId = callId, Content = content, Json = structured, IsError = isError };
}
