using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// Le operazioni sui file di <b>una sola</b> root, come le espone la sua pagina
/// nell'albero del codice.
///
/// Separato dall'adattatore di grafo di proposito: la navigazione non deve
/// aprire un collegamento per alias.
/// </summary>
public sealed class RemoteCodeRootFiles
{
    private readonly IRemoteSessions _sessions;

    public RemoteCodeRootFiles(IRemoteSessions sessions) => _sessions = sessions;

    public async Task<IReadOnlyList<CodeRootEntry>> ListAsync(
        CodeRootState root, string? relative, CancellationToken ct)
    {
        // Assumes a remote root; Remote must be set.
        var session = await _sessions.OpenAsync(root.Remote!, ct);
        var response = await session.SendAsync(
            WithRules(root, new RemoteRequest { Op = "list", Path = relative }), ct);

        // A reply without entries gives an empty list.
        return (response.Entries ?? new List<RemoteEntry>()).Select(e =>
        (
            new CodeRootEntry
            {
                Name = e.Name,
                LogicalPath = CodeRootPaths.Format(root.Alias, e.Path),
                AbsolutePath = root.Remote!.Combine(e.Path!).ToString(),
                IsFolder = e.IsFolder,
                IsText = e.IsText,
                Unreadable = e.Unreadable,
            })).ToList();
    }

    public async Task<RemoteResponse> OperateAsync(CodeRootState root, RemoteRequest request, CancellationToken ct)
    {
        var session = await _sessions.OpenAsync(root.Remote!, ct);
        return await session.SendAsync(WithRules(root, request), ct);
    }

    /// <summary>
    /// La versione locale: stessa busta, stessa traduzione dell'errore, così
    /// l'assistente non distingue le due strade da ciò che riceve.
    /// </summary>
    public static RemoteResponse OperateLocal(CodeRootState root, RemoteRequest request)
    {
        // The local workspace goes through the same dispatcher, and a failed reply becomes the
        // same exception SendAsync throws.
        var response = WorkspaceDispatcher.Dispatch(
            new RemoteWorkspace(root.RootPath!), WithRules(root, request));
        if (!response.Ok) throw new RemoteOperationException(response.Error?.Code ?? "internal", response.Error?.Message ?? "");
        return response;
    }

    public async Task<RemoteResponse> ReadAsync(CodeRootState root, string? relative, CancellationToken ct)
    {
        var session = await _sessions.OpenAsync(root.Remote!, ct);
        return await session.SendAsync(
            WithRules(root, new RemoteRequest { Op = "read", Path = relative }), ct);
    }

    // Le codifiche per estensione valgono per la radice, non per la macchina
    // che la ospita. request.Encoding resta com'è.
    private static RemoteRequest WithRules(CodeRootState root, RemoteRequest request)
    {
        // Mutates and returns the same request. The root's dictionary is copied, so later changes
        // to it do not reach a request already built. With no rules, the request's own field is
        // left as it was.
        if (root.ExtensionEncodings.Count > 0)
            request.ExtensionEncodings = new Dictionary<string, string>(root.ExtensionEncodings);
        return request;
    }
}
