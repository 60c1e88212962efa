using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// One listing of a remote folder: the host, the path, the remote home and
/// the entries MDE Remote found there.
/// </summary>
public sealed record RemoteBrowse(
    string Host,
    string Path,
    string Home,
    IReadOnlyList<RemoteEntry> Folders);
