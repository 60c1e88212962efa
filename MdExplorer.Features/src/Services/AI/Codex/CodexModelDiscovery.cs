using MdExplorer.Abstractions.Models.AI;
using MdExplorer.Abstractions.Services;

namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>I modelli di Codex, chiesti di nuovo a Codex a ogni aggiornamento.</summary>
public sealed class CodexModelDiscovery : IModelDiscoveryProvider
{
    private readonly CodexModelSource _source;

    public CodexModelDiscovery(CodexModelSource source)
    {
        _source = source;
    }

    public ProviderType ProviderType => ProviderType.Codex;

    /// <summary>
    /// The list comes from the shared <see cref="CodexModelSource"/>, which also keeps the default model.
    /// </summary>
    public Task<List<AiProviderModel>> RefreshModelsAsync(CancellationToken ct = default) => _source.ListModelsAsync(ct);
}
