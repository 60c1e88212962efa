using MdExplorer.Abstractions.Models.AI;
using MdExplorer.Abstractions.Services;

namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>Il motore Codex: disponibile quando <c>codex</c> si trova nel PATH.</summary>
public sealed class CodexProvider : IAiProvider
{
    public ProviderType GetProviderType() => ProviderType.Codex;

    public bool IsAvailable() => CodexProcessLauncher.IsResolvable();
}
