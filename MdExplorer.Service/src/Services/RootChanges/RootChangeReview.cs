/*
 * Tracks what an assistant changed inside a project's code roots against a stored "before" copy,
 * and lets the user list, inspect, keep or undo those changes per file or per hunk. Every
 * operation resolves the root by alias through PlaceAsync, whose Place.Real delegate sends a
 * request either over the remote session or to the local dispatcher, so both paths report failures
 * as the same RemoteOperationException. The current state of a file is read fresh each time, with
 * "not_found" meaning the file is gone. Hunks are always recomputed from the stored original and
 * the current text, and a hunk is only acted on if its index and hash still match. A store entry
 * is removed as soon as the file matches its original again or is kept whole; otherwise it is
 * saved with the new baseline.
 */
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.RootChanges;
using MdExplorer.RemoteProtocol;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Services.RemoteFolders;

namespace MdExplorer.Services.RootChanges;

/// <summary>
/// Approva o annulla ciò che un assistente ha scritto dentro una radice.
/// <para>
/// L'assistente passa per le stesse operazioni dell'editor, quindi il file su
/// disco è già «quello nuovo» nel momento in cui se ne accorge. Questa classe
/// conserva il «quello di prima» e permette di tornarci a mano in mano.
/// </para>
/// </summary>
public sealed class RootChangeReview
{
    /// <summary>
    /// Summary status values: Modified when an original existed and the file is still there,
    /// Created when there was no original, Deleted when there was an original but the read now
    /// finds nothing.
    /// </summary>
    public const string Modified = "modified";

    public const string Created = "created";

    public const string Deleted = "deleted";

    private readonly RootChangeStore _store;

    private readonly ICodeRootService _roots;

    private readonly RemoteCodeRootFiles _remoteFiles;

    public RootChangeReview(RootChangeStore store, ICodeRootService roots, RemoteCodeRootFiles remoteFiles)
    {
        _store = store;
        _roots = roots;
        _remoteFiles = remoteFiles;
    }

    /// <summary>
    /// Builds a fresh resolver and matches the alias exactly and case-sensitively; a missing root
    /// or one whose status is not Ok throws InvalidOperationException, which ListAsync and AllAsync
    /// catch per file.
    /// </summary>
    private async Task<Place> PlaceAsync(string projectPath, string alias, CancellationToken ct)
    {
        var resolver = await _roots.CreateResolverAsync(projectPath, ct);
        var root = resolver.Roots.FirstOrDefault(r => string.Equals(r.Alias, alias, StringComparison.Ordinal))
                   ?? throw new InvalidOperationException(UiText.Say(
                       $"La radice «@{alias}» non è più nel progetto.",
                       $"The root «@{alias}» is no longer in the project."));
        if (root.Status != CodeRootStatus.Ok)
            throw new InvalidOperationException(UiText.Say(
                $"La radice «@{alias}» non è utilizzabile su questa macchina: {root.Reason}",
                $"The root «@{alias}» cannot be used on this machine: {root.Reason}"));

        // The ct passed here is captured by Real, so every later request made through this Place
        // uses it. The local branch runs OperateLocal synchronously, so its errors are thrown by
        // the call to Real itself rather than by the returned task.
        return new Place
        {
            Root = root,
            Real = request => root.IsRemote
                ? _remoteFiles.OperateAsync(root, request, ct)
                : Task.FromResult(RemoteCodeRootFiles.OperateLocal(root, request)),
        };
    }

    // Lo stato attuale di un file, o null se non c'è più.
    private static async Task<RemoteResponse?> CurrentAsync(Place place, string relative)
    {
        // The try covers the call as well as the await, so both remote and local not_found errors
        // are caught; any other error code propagates.
        try
        {
            return await place.Real(new RemoteRequest { Op = "read", Path = relative });
        }
        catch (RemoteOperationException ex) when (ex.Code == "not_found")
        {
            return null;
        }
    }

    private static RootChangeSummary Summarize(
        RootChange change, RemoteResponse? current, IReadOnlyList<ChangeHunk> hunks)
    {
        // Added and Removed sum line counts over all hunks: a hunk replacing 2 lines with 3 plus a
        // hunk deleting 1 line give Added 3, Removed 3. ChangedOutside is true whenever the
        // current stamp differs from the last recorded one, including when the file is now missing
        // and a stamp was recorded.
        return new RootChangeSummary
        {
            Alias = change.Alias,
            Relative = change.Relative,
            LogicalPath = CodeRootPaths.Format(change.Alias, change.Relative),
            Status = change.OriginalExists ? (current == null ? Deleted : Modified) : Created,
            Added = hunks.Sum(h => h.CurrentLines.Count),
            Removed = hunks.Sum(h => h.OriginalLines.Count),
            Hunks = hunks.Count,
            ChangedOutside = current?.Stamp != change.LastStamp,
            UpdatedAt = change.UpdatedAt,
        };
    }

    public async Task<IReadOnlyList<RootChangeSummary>> ListAsync(string projectPath, CancellationToken ct)
    {
        var result = new List<RootChangeSummary>();

        // Una radice irraggiungibile non fa sparire i suoi file: restano in
        // elenco, senza il confronto con lo stato attuale.
        foreach (var group in _store.List(projectPath).GroupBy(c => c.Alias))
        {
            // If the root cannot be resolved, the group's entries are still listed, but without
            // hunk counts, and Deleted cannot be detected because the current state is unknown.
            Place place;
            try
            {
                place = await PlaceAsync(projectPath, group.Key, ct);
            }
            catch (InvalidOperationException)
            {
                result.AddRange(group.Select(c => new RootChangeSummary
                {
                    Alias = c.Alias,
                    Relative = c.Relative,
                    LogicalPath = CodeRootPaths.Format(c.Alias, c.Relative),
                    Status = c.OriginalExists ? Modified : Created,
                    UpdatedAt = c.UpdatedAt,
                }));
                continue;
            }

            foreach (var change in group)
            {
                var current = await CurrentAsync(place, change.Relative);
                // Listing has a side effect: changes whose file is back to its original state are
                // pruned from the store and not returned.
                if (Unchanged(change, current))
                {
                    _store.Remove(projectPath, change.Alias, change.Relative);
                    continue;
                }

                // Missing texts count as empty, so a created file diffs entirely as added lines
                // and a deleted one entirely as removed lines.
                result.Add(Summarize(change, current,
                    RootChangeHunks.Compute(change.OriginalText ?? "", current?.Text ?? "")));
            }
        }

        return result;
    }

    // Il post-stato coincide di nuovo con l'originale: niente da rivedere.
    private static bool Unchanged(RootChange change, RemoteResponse? current)
    {
        // For a file the assistant created, "unchanged" means it no longer exists; otherwise the
        // texts must match ordinally. Encoding and stamp are not compared.
        if (!change.OriginalExists)
            return current == null;
        return current != null
               && string.Equals(current.Text, change.OriginalText, StringComparison.Ordinal);
    }

    public async Task<RootChangeDetail> DetailAsync(
        string projectPath, string alias, string relative, CancellationToken ct)
    {
        var change = Get(projectPath, alias, relative);
        var place = await PlaceAsync(projectPath, alias, ct);
        var current = await CurrentAsync(place, change.Relative);
        var hunks = RootChangeHunks.Compute(change.OriginalText ?? "", current?.Text ?? "");

        // The encoding shown is the current file's, falling back to the one recorded with the
        // change when the file is gone.
        return new RootChangeDetail
        {
            Summary = Summarize(change, current, hunks),
            OriginalText = change.OriginalText,
            CurrentText = current?.Text,
            Encoding = current?.Encoding ?? change.Encoding,
            Hunks = hunks,
        };
    }

    private RootChange Get(string projectPath, string alias, string relative)
        => _store.Get(projectPath, alias, relative)
           ?? throw new InvalidOperationException(UiText.Say(
               $"@{alias}/{RootChangeStore.Normalize(relative)} non è fra i file da rivedere.",
               $"@{alias}/{RootChangeStore.Normalize(relative)} is not among the files to review."));

    /// <summary>
    /// Rejects an out-of-range index or a hash that differs from the freshly computed hunk, so an
    /// action made on a stale view fails with "changed" instead of hitting the wrong lines.
    /// </summary>
    private static ChangeHunk Hunk(IReadOnlyList<ChangeHunk> hunks, int index, string? hash)
    {
        if (index < 0 || index >= hunks.Count
            || !string.Equals(hunks[index].Hash, hash, StringComparison.Ordinal))
            throw new RemoteOperationException("changed", UiText.Say(
                "Il file è cambiato da quando la revisione è stata aperta: ricaricala.",
                "The file changed since the review was opened: reload it."));
        return hunks[index];
    }

    /// <summary>
    /// Approva una parte, o tutto il file quando manca <paramref name="hunk"/>.
    /// <para>
    /// «Approvarla» vuol dire che su disco ormai c'è quanto di buono, quindi il
    /// post-stato diventa la nuova base e la macchina non la annulla.
    /// </para>
    /// </summary>
    public async Task KeepAsync(
        string projectPath, string alias, string relative, int? hunk, string? hash, CancellationToken ct)
    {
        var change = Get(projectPath, alias, relative);

        // Keeping the whole file only drops the record; the disk is left as it is.
        if (hunk == null)
        {
            _store.Remove(projectPath, alias, change.Relative);
            return;
        }

        var current = await CurrentAsync(await PlaceAsync(projectPath, alias, ct), change.Relative);
        // Partial keep needs both an original and a current file; this check is what makes the
        // current! dereference below valid.
        OnlyWholeFile(change, current);

        var hunks = RootChangeHunks.Compute(change.OriginalText!, current!.Text!);
        var wanted = Hunk(hunks, hunk.Value, hash);

        // Folds the accepted hunk into the baseline so it no longer appears in later diffs; if the
        // baseline now equals the disk text there is nothing left to review.
        change.OriginalText = RootChangeHunks.Keep(change.OriginalText!, wanted);
        change.UpdatedAt = DateTime.Now;

        if (string.Equals(change.OriginalText, current.Text, StringComparison.Ordinal))
            _store.Remove(projectPath, alias, change.Relative);
        else
            _store.Save(projectPath, change);
    }

    /// <summary>
    /// Annulla una parte, o l'intero giro dell'assistente sul file quando manca
    /// <paramref name="hunk"/>. Una parte annullata è una scrittura come le altre:
    /// se nel frattempo vi si interviene si segnala «changed» invece di
    /// scrivere sul vuoto.
    /// </summary>
    public async Task UndoAsync(
        string projectPath, string alias, string relative, int? hunk, string? hash, CancellationToken ct)
    {
        var change = Get(projectPath, alias, relative);
        var place = await PlaceAsync(projectPath, alias, ct);
        var current = await CurrentAsync(place, change.Relative);

        if (hunk == null)
        {
            await RestoreAsync(place, change, current);
            _store.Remove(projectPath, alias, change.Relative);
            return;
        }

        // Partial undo is refused for created or deleted files, which guarantees current is
        // non-null for the lines below.
        OnlyWholeFile(change, current);

        var wanted = Hunk(RootChangeHunks.Compute(change.OriginalText!, current!.Text!), hunk.Value, hash);
        var text = RootChangeHunks.Undo(current.Text!, wanted);

        // Passing current.Stamp lets the write operation notice a change made after the read, as
        // described in the summary above.
        var written = await place.Real(new RemoteRequest
        {
            Op = "write",
            Path = change.Relative,
            Text = text,
            Stamp = current.Stamp,
        });

        // Undoing the last remaining hunk restores the original text exactly, so the record is
        // dropped.
        if (string.Equals(text, change.OriginalText, StringComparison.Ordinal))
        {
            _store.Remove(projectPath, alias, change.Relative);
            return;
        }

        // Recording the stamp of this write keeps ChangedOutside false for the review's own edit.
        change.LastStamp = written.Stamp;
        change.UpdatedAt = DateTime.Now;
        _store.Save(projectPath, change);
    }

    private static void OnlyWholeFile(RootChange change, RemoteResponse? current)
    {
        if (!change.OriginalExists || current == null)
            throw new InvalidOperationException(UiText.Say(
                "Un file creato o cancellato si tiene o si annulla intero.",
                "A created or deleted file is kept or undone as a whole."));
    }

    /// <summary>
    /// Handles the three whole-file cases: delete a created file if it still exists, recreate a
    /// deleted one, or overwrite a modified one with the original text.
    /// </summary>
    private static async Task RestoreAsync(Place place, RootChange change, RemoteResponse? current)
    {
        // Creato dall'assistente: annullarlo vuol dire toglierlo.
        if (!change.OriginalExists)
        {
            if (current != null)
                await place.Real(new RemoteRequest { Op = "delete", Path = change.Relative });
            return;
        }

        // Cancellato dall'assistente: va ricreato.
        if (current == null)
        {
            // Se la codifica del file ricreato non è quella originale, lo si
            // riscrive con quella.
            var created = await place.Real(new RemoteRequest
            {
                Op = "create",
                Path = change.Relative,
                Text = change.OriginalText,
            });

            // The file is read back to learn the encoding that create chose; if a recorded
            // encoding differs, it is rewritten with that encoding, guarded by the stamp from
            // create or, if absent, from the read.
            var after = await place.Real(new RemoteRequest { Op = "read", Path = change.Relative });
            if (!string.IsNullOrEmpty(change.Encoding)
                && !string.Equals(after.Encoding, change.Encoding, StringComparison.OrdinalIgnoreCase))
            {
                await place.Real(new RemoteRequest
                {
                    Op = "write",
                    Path = change.Relative,
                    Text = change.OriginalText,
                    Stamp = created.Stamp ?? after.Stamp,
                    Encoding = change.Encoding,
                });
            }
            return;
        }

        // Modified file: the original text is written back over the current one, guarded by the
        // stamp just read.
        await place.Real(new RemoteRequest
        {
            Op = "write",
            Path = change.Relative,
            Text = change.OriginalText,
            Stamp = current.Stamp,
        });
    }

    /// <summary>
    /// Tiene o annulla tutto ciò che è pendente nel progetto: una parte fra
    /// quelle da rivedere non deve sopravvivere a un'operazione che vale per
    /// l'intero giro.
    /// </summary>
    public async Task<IReadOnlyList<string>> AllAsync(
        string projectPath, bool keep, CancellationToken ct)
    {
        // Each pending change is handled whole; InvalidOperationException and ArgumentException
        // are collected as "logical path: message" so one failing file does not stop the rest.
        var problems = new List<string>();
        foreach (var change in _store.List(projectPath))
        {
            try
            {
                // Null hunk and hash select the whole-file path of KeepAsync and UndoAsync.
                if (keep) await KeepAsync(projectPath, change.Alias, change.Relative, null, null, ct);
                else await UndoAsync(projectPath, change.Alias, change.Relative, null, null, ct);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                problems.Add(CodeRootPaths.Format(change.Alias, change.Relative) + ": " + ex.Message);
            }
        }
        return problems;
    }

    /// <summary>
    /// Pairs the resolved root with the delegate that carries requests to it, so the review code
    /// does not branch on local or remote.
    /// </summary>
    private sealed class Place
    {
        public CodeRootState Root = null!;

        public Func<RemoteRequest, Task<RemoteResponse>> Real = null!;
    }
}
