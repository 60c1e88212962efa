namespace MdExplorer.Features.Services.Redmine;

/// <summary>
/// E-1 (Feature-Activity): parametri per collegarsi a un server Redmine.
/// </summary>
public class RedmineConnection
{
    /// <summary>URL del server senza slash finale.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>Token personale (Redmine → Il mio account → Chiave API).</summary>
    public string? ApiKey { get; set; }
}
