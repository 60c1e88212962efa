/*
 * Request body for a URL command: a command name plus connection, project, path, section, repo,
 * branch, user and base path, all nullable.
 */
namespace MdExplorer.Controllers.UrlHandler;

public class UrlCommandRequest
{
    public string? Command { get; set; }

    public string? ConnectionId { get; set; }

    public string? Project { get; set; }

    public string? Path { get; set; }

    public string? Section { get; set; }

    public string? Repo { get; set; }

    public string? Branch { get; set; }

    public string? User { get; set; }

    public string? BasePath { get; set; }
}
