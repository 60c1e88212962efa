/*
 * Sends SPARQL requests to one Fuseki dataset and turns each outcome into a string or one of the
 * program's own exceptions. QueryAsync and UpdateAsync only build the request (URL, body, Accept)
 * and hand it to SendAsync. SendAsync bounds the whole exchange by the per-call timeout on top of
 * the caller's token. It maps a failure to connect or resolve the host to
 * FusekiUnavailableException, and a non-success status to FusekiRequestException with the body.
 * Every call goes through the one injected HttpClient, whose own timeout is switched off at
 * construction.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using MdExplorer.Features.Services.KnowledgeGraph;

namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// <see cref="IFusekiClient"/> over the SPARQL 1.1 protocol: a query is POSTed as a form to
/// <c>{endpoint}/{dataset}/query</c>, an update as <c>application/sparql-update</c> to
/// <c>{endpoint}/{dataset}/update</c>.
/// </summary>
public sealed class FusekiClient : IFusekiClient
{
    public const string SparqlJson = "application/sparql-results+json";

    private readonly HttpClient _http;

    public FusekiClient(HttpClient http)
    {
        _http = http;
        // Each call brings its own timeout; the longest (a whole-graph write) outlasts HttpClient's default.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public async Task<string> QueryAsync(string endpoint, string dataset, string sparql, TimeSpan timeout, CancellationToken ct, string accept = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(endpoint, dataset, "query"))
        {
            Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("query", sparql)]),
        };
        // The Accept header picks the result format; with no type given the server is asked for
        // SPARQL JSON results.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept ?? SparqlJson));
        return await SendAsync(request, timeout, ct);
    }

    public async Task UpdateAsync(string endpoint, string dataset, string update, TimeSpan timeout, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url(endpoint, dataset, "update"))
        {
            Content = new StringContent(update, Encoding.UTF8, "application/sparql-update"),
        };
        await SendAsync(request, timeout, ct);
    }

    private static string Url(string endpoint, string dataset, string service) =>
        $"{endpoint.TrimEnd('/')}/{Uri.EscapeDataString(dataset)}/{service}";

    private async Task<string> SendAsync(HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        // Linked source: it cancels when the caller cancels or when the timeout elapses, so a
        // timeout surfaces as a cancellation rather than its own error.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cts.Token);
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException || ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
        {
            // Only socket, connection or name-resolution failures are rewrapped here; any other
            // HttpRequestException propagates unchanged.
            throw new FusekiUnavailableException(UiText.Say(
                $"Fuseki non raggiungibile su {request.RequestUri}: {ex.Message}",
                $"Fuseki cannot be reached at {request.RequestUri}: {ex.Message}"), ex);
        }
        using (response)
        {
            // The body is read under the same linked token, so a slow response still counts
            // against the timeout; on a failure status it becomes the exception's text.
            var body = await response.Content.ReadAsStringAsync(cts.Token);
            if (!response.IsSuccessStatusCode)
                throw new FusekiRequestException((int)response.StatusCode, body);
            return body;
        }
    }
}
