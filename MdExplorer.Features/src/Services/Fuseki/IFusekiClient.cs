namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// SPARQL 1.1 query and update on a dataset of a Fuseki server. <c>endpoint</c> is the server's base URL
/// (what <see cref="IFusekiProcessManager.EnsureRunningAsync"/> gives), <c>dataset</c> its dataset name.
/// A request the server refuses throws <see cref="KnowledgeGraph.FusekiRequestException"/>, a server that
/// cannot be reached <see cref="FusekiUnavailableException"/>, and one that does not answer within the
/// timeout a <see cref="TaskCanceledException"/>.
/// </summary>
public interface IFusekiClient
{
    /// <summary>The result document: SPARQL JSON results unless <paramref name="accept"/> names another type.</summary>
    Task<string> QueryAsync(string endpoint, string dataset, string sparql, TimeSpan timeout, CancellationToken ct, string accept = null);

    Task UpdateAsync(string endpoint, string dataset, string update, TimeSpan timeout, CancellationToken ct);
}
