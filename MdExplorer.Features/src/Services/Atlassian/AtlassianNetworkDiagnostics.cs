using System.Net.Http;

namespace MdExplorer.Features.Services.Atlassian;

/// <summary>What to tell the user when a server of theirs (Jira, Confluence, Redmine) cannot be reached.</summary>
public static class AtlassianNetworkDiagnostics
{
    /// <summary>The server, its address and why the connection failed, with what to check.</summary>
    public static string DescribeUnreachable(string product, string baseUrl, HttpRequestException e)
    {
        var why = e.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => UiText.Say("il nome del server non si risolve", "the server name does not resolve"),
            HttpRequestError.ConnectionError => UiText.Say("la connessione è rifiutata o non risponde", "the connection is refused or does not answer"),
            HttpRequestError.SecureConnectionError => UiText.Say("la connessione sicura (TLS) non riesce", "the secure connection (TLS) fails"),
            _ => e.Message,
        };
        return UiText.Say(
            $"{product} ({baseUrl}) non è raggiungibile: {why}. Controlla l'indirizzo, la rete o la VPN.",
            $"{product} ({baseUrl}) cannot be reached: {why}. Check the address, the network or the VPN.");
    }
}
