namespace MdExplorer.Features.Services.Fuseki;

/// <summary>
/// Fuseki cannot be reached and this is a persistent condition, not a transient one: TCP
/// connection refused or reset, the name not resolving. Distinct from SemanticLinkException
/// (D19): that covers the service failing with a response, think 400 for a bad predicate.
///
/// The distinction lets a caller treat the failure as an outage of the service rather than as a
/// problem with the request it sent.
/// </summary>
public sealed class FusekiUnavailableException : Exception
{
    public FusekiUnavailableException(string message) : base(message) { }
    /// <summary>
    /// Keeps the socket or DNS failure as InnerException, so its exact cause stays available.
    /// </summary>
    public FusekiUnavailableException(string message, Exception inner) : base(message, inner) { }
}
