using System;

namespace MdExplorer.Features.Services.Redmine;

/// <summary>
/// E-1 (Feature-Activity): errore restituito da Redmine, con lo status HTTP.
/// </summary>
public class RedmineApiException : Exception
{
    /// <summary>Status HTTP (401/403 = token non valido o senza permesso, 404 = non trovato).</summary>
    public System.Net.HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// StatusCode stays null when no status is given, and then IsAuthFailure is false.
    /// </summary>
    public RedmineApiException(string message, System.Net.HttpStatusCode? statusCode = null, Exception? inner = null) : base(message, inner)
    {
        StatusCode = statusCode;
    }

    /// <summary>Token non valido o senza permessi: utile per il messaggio all'utente.</summary>
    public bool IsAuthFailure => StatusCode == System.Net.HttpStatusCode.Unauthorized
        || StatusCode == System.Net.HttpStatusCode.Forbidden;
}
