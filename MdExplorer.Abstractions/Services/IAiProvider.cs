using MdExplorer.Abstractions.Models.AI;

namespace MdExplorer.Abstractions.Services;

/// An AI engine the program can work with.
public interface IAiProvider
{
    ProviderType GetProviderType();
}

/// Lists the models of one AI engine.
public interface IModelDiscoveryProvider
{
    ProviderType ProviderType { get; }
}
