namespace MdExplorer.Features.Services.KnowledgeGraph;

/// <summary>
/// Fuseki answered, and refused the request: 400 for a query or update it cannot run, 503 when it is too
/// busy or too slow. The body is its own explanation.
/// </summary>
public sealed class FusekiRequestException : Exception
{
    public FusekiRequestException(int statusCode, string responseBody)
        : base($"Fuseki {statusCode}: {(responseBody?.Length > 500 ? responseBody[..500] + "…" : responseBody)}")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public int StatusCode { get; }

    public string ResponseBody { get; }
}
