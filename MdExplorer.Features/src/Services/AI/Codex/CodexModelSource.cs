using MdExplorer.Abstractions.Models.AI;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>
/// Fonte dei modelli del motore Codex: i modelli abilitati sull'abbonamento,
/// letti da <c>codex app-server</c> via <c>model/list</c>, senza nessun
/// elenco scritto nel codice.
/// </summary>
public class CodexModelSource
{
    private readonly ILogger<CodexModelSource> _logger;

    public CodexModelSource(ILogger<CodexModelSource> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Il modello predefinito indicato da Codex (isDefault nel model/list);
    /// null se Codex non ne indica uno.
    /// </summary>
    public string? DefaultModelId { get; private set; }

    /// <summary>
    /// Elenca i modelli visibili del motore Codex (hidden = false). Avvia e
    /// chiude un <c>codex app-server</c> dedicato alla ricerca.
    /// </summary>
    public async Task<List<AiProviderModel>> ListModelsAsync(CancellationToken ct = default)
    {
        // Fails early with the install hint, before any server is started.
        if (!CodexProcessLauncher.IsResolvable())
            throw CodexProcessLauncher.NotInstalled();

        // await using disposes the dedicated server on every exit, including the throws below.
        await using var server = new CodexAppServer(_logger, Path.GetTempPath());
        await server.StartAsync(ct).ConfigureAwait(false);

        var result = new List<AiProviderModel>();
        string? defaultId = null;
        string? cursor = null;

        // I modelli nascosti restano fuori dall'elenco.
        do
        {
            // Pages hold up to 100 models, and cursor is sent only after the first page. The cast
            // to object gives both anonymous shapes a common type.
            var params_ = cursor != null
                ? (object)new { limit = 100, cursor }
                : new { limit = 100 };

            var answer = await server.RequestAsync("model/list", params_, ct).ConfigureAwait(false);

            // A page without a data array throws and discards the models already collected.
            // DefaultModelId keeps its previous value.
            if (!answer.TryGetProperty("data", out var data) || data.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new InvalidOperationException(UiText.Say($"La risposta di model/list non ha l'elenco 'data': {answer.GetRawText()}", $"The model/list answer has no 'data' list: {answer.GetRawText()}"));

            foreach (var item in data.EnumerateArray())
            {
                if (item.TryGetProperty("hidden", out var hidden) &&
                    hidden.ValueKind == System.Text.Json.JsonValueKind.True)
                    continue;

                // Entries with a missing or blank id are skipped, and hidden ones never count as
                // default.
                var id = item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(id))
                    continue;

                // If several visible models carry isDefault, the last one seen wins.
                if (item.TryGetProperty("isDefault", out var isDefault) &&
                    isDefault.ValueKind == System.Text.Json.JsonValueKind.True)
                    defaultId = id;

                result.Add(new AiProviderModel
                {
                    Id = id,
                    Name = item.TryGetProperty("displayName", out var dn) && dn.ValueKind == System.Text.Json.JsonValueKind.String
                        ? dn.GetString()
                        : id,
                    Description = item.TryGetProperty("description", out var ds) && ds.ValueKind == System.Text.Json.JsonValueKind.String
                        ? ds.GetString()
                        : null,
                    Provider = ProviderType.Codex,
                    CreatedAt = DateTime.UtcNow
                });
            }

            // The loop ends when nextCursor is absent, null or not a string.
            cursor = answer.TryGetProperty("nextCursor", out var next) && next.ValueKind == System.Text.Json.JsonValueKind.String
                ? next.GetString()
                : null;
        }
        while (cursor != null);

        // Set only after every page succeeds, so it always matches the list just returned.
        DefaultModelId = defaultId;
        _logger.LogInformation("[Codex] {Count} modelli dichiarati (predefinito {Default})",
            result.Count, defaultId ?? "(nessuno)");

        return result;
    }
}
