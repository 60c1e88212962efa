using System.Collections.Generic;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// Il risultato della lettura di una chat su file — tenuta anche seria dalla copertura del contratto
/// (§14): se un file rotto facesse saltare la lettura la chat più lunga (e l'unica a valerne una) non
/// si riaprirebbe mai più.
/// </summary>
public sealed class ChatFileContent
{
    public bool Exists { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so a missing file still gives lists that can be
    /// iterated.
    /// </summary>
    public IReadOnlyList<ChatRecordEvent> Events   { get; init; } = System.Array.Empty<ChatRecordEvent>();
    public IReadOnlyList<string>          Problems { get; init; } = System.Array.Empty<string>();
}
