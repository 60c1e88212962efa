using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.RootChanges;
using MdExplorer.RemoteProtocol;
using MdExplorer.Services.RemoteFolders;

namespace MdExplorer.Services.RootChanges;

/// <summary>
/// The single write seam on MarkAgent in review mode.
/// Every mutation of a code root passes through <see cref="OperateAsync"/>, which
/// keeps the original text of every file it changes, moves or deletes.
/// </summary>
public sealed class RootChangeGate
{
    private readonly RootChangeStore _store;

    public RootChangeGate(RootChangeStore store)
    {
        _store = store;
    }

    /// <summary>A single call towards MarkAgent.</summary>
    public delegate Task<RemoteResponse> RealOperation(RemoteRequest request);

    /// <summary>
    /// Executes a mutation and returns its result. Reads, stats, indexes and everything that
    /// does not change text are delegated without recording anything.
    /// </summary>
    public async Task<RemoteResponse> OperateAsync(
        string projectPath, CodeRootState root, RemoteRequest request, RealOperation real)
    {
        var relative = RootChangeStore.Normalize(request.Path);
        switch (request.Op)
        {
            case "delete":
            {
                // The stat comes before any original is kept, so a refused folder leaves no record
                // behind.
                var stat = await real(new RemoteRequest { Op = "stat", Path = relative });
                if (stat.Entry?.IsFolder == true)
                {
                    throw new RemoteOperationException(
                        "unsupported",
                        Features.Services.UiText.Say(
                            $"'{relative}' è una cartella: sulle radici MarkAgent cancella un file per volta, così ogni cancellazione si rivede e si annulla.",
                            $"'{relative}' is a folder: on code roots MarkAgent deletes one file at a time, so each deletion can be reviewed and undone."));
                }

                // Only a record made by this call is passed on; an older record for the path
                // survives a failed delete.
                var recorded = await KeepOriginalAsync(projectPath, root, relative, real);
                var response = await RealOrForgetAsync(projectPath, root, real, request, recorded ? relative : null);
                // Reached only when the real call succeeded; a failure has already rethrown.
                AfterDelete(projectPath, root, relative);
                return response;
            }

            case "move":
            {
                var to = RootChangeStore.Normalize(request.To);
                var stat = await real(new RemoteRequest { Op = "stat", Path = relative });
                if (stat.Entry?.IsFolder == true)
                {
                    throw new RemoteOperationException(
                        "unsupported",
                        Features.Services.UiText.Say(
                            $"'{relative}' è una cartella: sulle radici MarkAgent sposta un file per volta, così ogni spostamento si rivede e si annulla.",
                            $"'{relative}' is a folder: on code roots MarkAgent moves one file at a time, so each move can be reviewed and undone."));
                }

                // Both sides are kept: the source becomes a deletion, and the destination may
                // already exist and be overwritten, or be a creation.
                var removedSide = await KeepOriginalAsync(projectPath, root, relative, real);
                var addedSide = await KeepOriginalAsync(projectPath, root, to, real);
                var response = await RealOrForgetAsync(projectPath, root, real, request,
                    removedSide ? relative : null, addedSide ? to : null);
                // The source path is left empty by the move and is treated like a deletion.
                AfterDelete(projectPath, root, relative);

                // Compare what landed at the new path with that path's original.
                var landed = await real(new RemoteRequest { Op = "read", Path = to });
                await AfterWriteAsync(projectPath, root, to, landed.Text, landed.Stamp, real);
                return response;
            }

            case "write":
            case "create":
            {
                var kept = await KeepOriginalAsync(projectPath, root, relative, real);
                var response = await RealOrForgetAsync(projectPath, root, real, request, kept ? relative : null);
                // The text sent is compared, not a re-read; a missing stamp in the response costs
                // one extra read below.
                await AfterWriteAsync(projectPath, root, relative, request.Text, response.Stamp, real);
                return response;
            }

            default:
                // Everything else: no file text involved.
                return await real(request);
        }
    }

    /// <summary>
    /// Runs the real call and forgets whatever this call recorded, so a write that failed does
    /// not leave a phantom change behind.
    /// </summary>
    private async Task<RemoteResponse> RealOrForgetAsync(
        string projectPath, CodeRootState root, RealOperation real, RemoteRequest request,
        params string?[] takenNow)
    {
        try
        {
            return await real(request);
        }
        catch
        {
            foreach (var relative in takenNow)
            {
                // Only paths recorded by this call are forgotten, and the exception is rethrown
                // unchanged.
                if (relative is not null) _store.Remove(projectPath, root.Alias, relative);
            }
            throw;
        }
    }

    /// <summary>
    /// Reads the file once and keeps its text, unless a change for this path is already
    /// recorded: then the recorded original is the one to keep.
    /// </summary>
    private async Task<bool> KeepOriginalAsync(
        string projectPath, CodeRootState root, string relative, RealOperation real)
    {
        // Returning false tells the caller an earlier record already holds the true original, so a
        // failure in this call must not remove it.
        if (_store.Get(projectPath, root.Alias, relative) is not null) return false;

        RemoteResponse? original;
        try
        {
            original = await real(new RemoteRequest { Op = "read", Path = relative });
        }
        catch (RemoteOperationException failed) when (failed.Code == "not_found")
        {
            // Only not_found counts as a creation; any other read failure propagates.
            original = null; // writing a path that does not exist yet: a creation.
        }

        // A failed read aborts the call before the real operation, so nothing is changed on
        // disk that cannot be undone later.
        _store.Save(projectPath, new RootChange
        {
            Alias = root.Alias,
            Relative = relative,
            OriginalExists = original is not null,
            OriginalText = original?.Text,
            Encoding = original?.Encoding,
            Bom = original?.Bom ?? false,
            LastStamp = original?.Stamp,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now,
        });
        return true;
    }

    /// <summary>
    /// Compares the new text with the original; identical again means annulled, so the change
    /// disappears from the list instead of lingering as a no-op.
    /// </summary>
    private async Task AfterWriteAsync(
        string projectPath, CodeRootState root, string relative, string? text, string? stamp, RealOperation real)
    {
        var change = _store.Get(projectPath, root.Alias, relative);
        if (change is null) return;

        // Ordinal comparison, and only when the original existed: a created file stays listed even
        // if its text matches nothing.
        if (change.OriginalExists && string.Equals(text, change.OriginalText, StringComparison.Ordinal))
        {
            _store.Remove(projectPath, root.Alias, relative);
            return;
        }

        // With no stamp from the caller the file is read once more, so the next outside change can
        // be spotted against it.
        change.LastStamp = stamp ?? (await real(new RemoteRequest { Op = "read", Path = relative })).Stamp;
        change.UpdatedAt = DateTime.Now;
        _store.Save(projectPath, change);
    }

    /// <summary>
    /// A change over an existing file survives the deletion: 'undo' still has something to put
    /// back. A file that did not exist originally has nothing left to restore and goes.
    /// </summary>
    private void AfterDelete(string projectPath, CodeRootState root, string relative)
    {
        var change = _store.Get(projectPath, root.Alias, relative);
        if (change is null) return;

        if (!change.OriginalExists)
        {
            _store.Remove(projectPath, root.Alias, relative);
            return;
        }

        // The file is gone, so there is no stamp to compare against any more.
        change.LastStamp = null;
        change.UpdatedAt = DateTime.Now;
        _store.Save(projectPath, change);
    }
}
