using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using Ad.Tools.Dal.Abstractions.Entities;
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using LibGit2Sharp;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.ChatHistory;
using MdExplorer.Services.Git.Interfaces;
using NHibernate.Criterion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.ChatHistory;

/// <summary>
/// Traccia ogni chat comandata dall'utente: per ciascuna connessione esiste la
/// <i>chat in corso</i>, che si può anche riprendere da una passata.
/// Una connessione senza progetto non registra nulla.
/// </summary>
public sealed class ChatHistoryRecorder
{
    /// <summary>
    /// Shared by every thread this recorder opens; each write goes to the file at
    /// ThreadState.RelativePath under the project.
    /// </summary>
    private readonly IChatFileStore _files;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ChatHistoryRecorder> _logger;

    /// <summary>
    /// La risorsa incorporata con le istruzioni che il programma aggiunge alle chat registrate.
    /// </summary>
    private const string ThreadPromptResource = "MdExplorer.Service.skills.mde_mark_thread.prompt.md";

    private readonly ConcurrentDictionary<string, ThreadState> _threads =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Le connessioni a cui abbiamo già detto che la chat senza progetto non mette niente
    /// in cronologia: si dice una volta per connessione.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _toldNoProject =
        new(StringComparer.Ordinal);

    public ChatHistoryRecorder(
        IChatFileStore files,
        IServiceScopeFactory scopes,
        ILogger<ChatHistoryRecorder> logger)
    {
        _files = files ?? throw new ArgumentNullException(nameof(files));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _logger = logger;
    }

    /// <summary>
    /// Le istruzioni della risorsa, senza il blocco di intestazione e senza i commenti.
    /// </summary>
    internal static string ThreadPrompt => _threadPrompt.Value;

    /// <summary>
    /// Loaded once on first use. If the resource is missing, Lazy keeps the exception and every
    /// later read of ThreadPrompt throws it again.
    /// </summary>
    private static readonly Lazy<string> _threadPrompt = new(LoadThreadPrompt);

    private static string LoadThreadPrompt()
    {
        using var stream = typeof(ChatHistoryRecorder).Assembly
                .GetManifestResourceStream(ThreadPromptResource)
            ?? throw new InvalidOperationException(
                $"Manca la risorsa {ThreadPromptResource}: il pacchetto non è completo.");
        using var reader = new StreamReader(stream);
        var prompt = reader.ReadToEnd();

        // Il blocco di intestazione «---»: per chi lavora la procedura, non per chi la legge.
        var header = Regex.Match(prompt, @"^---[ \t]*\r?\n.*?\r?\n---[ \t]*\r?\n", RegexOptions.Singleline);
        // Only a block at the very start is removed; the lazy match stops at the first closing
        // line.
        if (header.Success && header.Index == 0)
            prompt = prompt[header.Length..];

        // Le note fra «<!--» e «-->»: per chi lavora la procedura, non per chi la legge.
        prompt = Regex.Replace(prompt, @"<!--.*?-->", string.Empty, RegexOptions.Singleline);
        return prompt.Trim();
    }

    // === La chat aperta, se ce l'ha e se no la apre ========================

    /// <summary>
    /// Apre il turno nella chat in corso della connessione, aprendone una nuova se non c'è
    /// o se il progetto è cambiato. Senza progetto il turno non si registra.
    /// </summary>
    public ChatTurnRecording BeginTurn(
        string connectionId, string? projectPath, string engine, string? modelId, string channel)
    {
        if (string.IsNullOrEmpty(connectionId))
            throw new ArgumentException(UiText.Say("Manca la connessione della chat.", "Chat connection missing."), nameof(connectionId));

        if (string.IsNullOrWhiteSpace(projectPath))
        {
            _logger.LogWarning("[ChatHistory] turno di {ConnectionId} non registrato: nessun progetto", connectionId);
            // tell is true only on this connection's first projectless turn. Forget and Resume
            // reset it.
            return ChatTurnRecording.NotRecorded(
                UiText.Say("Questa chat non viene salvata nella cronologia: non è legata a un progetto aperto.", "This chat is not saved in the history: it is not tied to an open project."),
                tell: _toldNoProject.TryAdd(connectionId, 0));
        }

        try
        {
            // A changed project path, compared ordinally, replaces the connection's state with a
            // newly opened thread. The old thread keeps its row and file but is no longer current
            // for this connection.
            var state = _threads.AddOrUpdate(
                connectionId,
                _ => OpenThread(projectPath, engine, modelId),
                (_, existing) => string.Equals(existing.ProjectPath, projectPath, StringComparison.Ordinal)
                    ? existing
                    : OpenThread(projectPath, engine, modelId));

            int turn;
            long start;
            // This uses the same lock as Write, so the turn starts at the sequence number after
            // the last event already written. A new thread starts at turn 1 and sequence 1.
            lock (state)
            {
                turn = ++state.Turn;
                start = state.NextSeq;
            }

            var accumulator = new ChatTurnAccumulator(start, turn, channel, engine);
            return new ChatTurnRecording(this, state, accumulator, engine, modelId);
        }
        catch (Exception ex)
        {
            // Any failure while opening gives an unrecorded turn that is reported; the chat itself
            // goes on.
            _logger.LogError(ex, "[ChatHistory] apertura della chat fallita per {ConnectionId}", connectionId);
            return ChatTurnRecording.NotRecorded(Unsaved(ex), tell: true);
        }
    }

    /// <summary>Al distacco: la connessione se n'è andata, e con lei l'apertura della chat.</summary>
    public void Forget(string connectionId)
    {
        if (string.IsNullOrEmpty(connectionId)) return;
        _threads.TryRemove(connectionId, out _);
        _toldNoProject.TryRemove(connectionId, out _);
    }

    /// <summary>
    /// La chat della connessione diventa una passata della cronologia, che riprende dal
    /// progressivo dopo l'ultimo evento del suo file. Il file non si cambia.
    /// Se la riga non c'è più, è di un altro progetto o il file è sparito, non si riprende.
    /// </summary>
    public ResumeOutcome Resume(string connectionId, Guid threadId, string? projectPath)
    {
        if (string.IsNullOrEmpty(connectionId))
            throw new ArgumentException(UiText.Say("Manca la connessione della chat.", "Chat connection missing."), nameof(connectionId));
        if (string.IsNullOrWhiteSpace(projectPath))
            return new ResumeOutcome { Reason = UiText.Say("Nessun progetto aperto per questa chat.", "No project open for this chat.") };

        ChatThread? row;
        using (var scope = _scopes.CreateScope())
        using (var session = scope.ServiceProvider.GetRequiredService<IDALFactory<IUserSettingsDB>>().OpenSession())
            row = session.GetDal<ChatThread>().GetList().SingleOrDefault(t => t.Id == threadId);

        if (row is null) return new ResumeOutcome { Reason = UiText.Say($"La chat {threadId} non è nella cronologia.", $"The chat {threadId} is not in the history.") };
        // Ordinal comparison: paths differing only in case count as different projects, matching
        // BeginTurn.
        if (!string.Equals(row.ProjectPath, projectPath, StringComparison.Ordinal))
            return new ResumeOutcome { Reason = UiText.Say($"La chat {threadId} è di un altro progetto ({row.ProjectPath}).", $"The chat {threadId} belongs to another project ({row.ProjectPath}).") };

        var file = _files.Read(row.FilePath);
        if (!file.Exists)
            return new ResumeOutcome { Reason = UiText.Say($"Il file della chat non c'è più: {row.FilePath}.", $"The chat file is gone: {row.FilePath}.") };

        var state = new ThreadState
        {
            Id = row.Id,
            RelativePath = row.FilePath,
            ProjectPath = row.ProjectPath,
            NextSeq = file.Events.Count == 0 ? 1 : file.Events.Max(e => e.Seq) + 1,
            Turn = file.Events.Count == 0 ? 0 : file.Events.Max(e => e.Turn),
            EngineSessionId = row.EngineSessionId,
            Title = row.Title,
            Detail = row.Detail
        };

        // This replaces any current thread unconditionally. Announce stays false, so a resumed
        // thread is not announced as new. Clearing the notice flag means a later turn without a
        // project tells the user again.
        _threads[connectionId] = state;
        _toldNoProject.TryRemove(connectionId, out _);

        foreach (var problem in file.Problems)
            _logger.LogWarning("[ChatHistory] chat {ThreadId} ripresa con una riga illeggibile: {Problem}", threadId, problem);
        _logger.LogInformation("[ChatHistory] chat {ThreadId} ripresa su {ConnectionId} dal progressivo {Seq}",
            threadId, connectionId, state.NextSeq);

        // Unreadable lines do not block the resume; they are returned for display.
        return new ResumeOutcome { Resumed = true, Problems = file.Problems, Engine = row.Engine, EngineSessionId = row.EngineSessionId };
    }

    public sealed class ResumeOutcome
    {
        public bool Resumed { get; init; }
        public string? Reason { get; init; }
        public IReadOnlyList<string> Problems { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Il motore della chat ripresa e la sua sessione, per continuare la conversazione.
        /// </summary>
        public string? Engine { get; init; }
        public string? EngineSessionId { get; init; }
    }

    /// <summary>
    /// La chat è sparita dalla cronologia: nessuna connessione la tiene più in corso.
    /// </summary>
    public void ForgetThread(Guid threadId)
    {
        // Every connection whose current thread is this one loses it; the next BeginTurn opens a
        // new thread.
        foreach (var connection in _threads.Where(p => p.Value.Id == threadId).ToList())
            _threads.TryRemove(connection.Key, out _);
    }

    /// <summary>
    /// La chat in corso della connessione, se c'è.
    /// </summary>
    public Guid? CurrentThreadId(string? connectionId)
        => connectionId is not null && _threads.TryGetValue(connectionId, out var existing)
            ? existing.Id
            : null;

    internal static string Unsaved(Exception ex)
        => UiText.Say(
            "La chat non viene salvata nella cronologia: ",
            "The chat is not being saved in the history: ") + ex.Message;

    /// <summary>
    /// Una nuova chat in cronologia: la sua riga in <see cref="ChatThread"/> e il percorso
    /// del suo file nel progetto <paramref name="projectPath"/>.
    /// </summary>
    private ThreadState OpenThread(string projectPath, string engine, string? modelId)
    {
        using var scope = _scopes.CreateScope();
        using var session = scope.ServiceProvider.GetRequiredService<IDALFactory<IUserSettingsDB>>().OpenSession();
        using var transaction = session.BeginTransaction();

        var now = DateTime.UtcNow;
        var row = new ChatThread
        {
            ProjectPath = projectPath,
            FilePath = "-",
            Engine = engine,
            ModelId = modelId,
            StartedAt = now,
            LastActivityAt = now
        };

        // The file path is built from row.Id, so it is computed after the first Save and stored by
        // the second. Both run in one transaction, so nothing is committed if either fails.
        session.GetDal<ChatThread>().Save(row);
        row.FilePath = _files.RelativePathFor(projectPath, row.Id);
        session.GetDal<ChatThread>().Save(row);

        transaction.Commit();
        _logger.LogInformation("[ChatHistory] chat {ThreadId} aperta ({Engine}) in {File}", row.Id, engine, row.FilePath);

        return new ThreadState
        {
            Id = row.Id,
            RelativePath = row.FilePath,
            ProjectPath = projectPath,
            Announce = true
        };
    }

    // === Scrittura: è il punto dell'hub che la chiama ======================

    /// <summary>Aggiunge gli eventi di un turno al file della chat, evento dopo evento.</summary>
    internal void Write(ThreadState state, IReadOnlyList<ChatRecordEvent> events, long nextSeq)
    {
        // No events: the file is not touched and NextSeq is unchanged.
        if (events.Count == 0) return;

        lock (state)
        {
            // Appending and advancing NextSeq under the state lock keeps two writers of one thread
            // from interleaving. Max keeps NextSeq from moving backwards.
            _files.Append(state.RelativePath, events);
            state.NextSeq = Math.Max(state.NextSeq, nextSeq);
        }
    }

    /// <summary>
    /// Il ramo corrente del repository e la sua testa. Nessuno quando manca
    /// <see cref="IModernGitService"/> o la cartella non è un repository.
    /// </summary>
    public static (string? Branch, string? HeadSha) RepositoryPosition(IModernGitService? git, string repositoryPath)
    {
        // A folder that is not a repository returns no position without calling the git service.
        if (git is null || string.IsNullOrWhiteSpace(repositoryPath) || !Repository.IsValid(repositoryPath))
            return (null, null);
        // Blocks on the asynchronous call.
        var branch = git.GetCurrentBranchAsync(repositoryPath).GetAwaiter().GetResult();
        return (branch?.Name, branch?.CommitHash);
    }

    /// <summary>
    /// Aggiorna la riga della chat a fine turno e, se c'è un punto, lo registra
    /// con la posizione del repository.
    /// </summary>
    internal void Touch(ThreadState state, string engine, string? modelId, string? engineSessionId,
        string? title, string? detail, string? point = null)
    {
        using var scope = _scopes.CreateScope();

        // La posizione del repository serve solo se c'è un punto da registrare.
        var (branch, head) = point is null
            ? ((string?)null, (string?)null)
            : RepositoryPosition(scope.ServiceProvider.GetService<IModernGitService>(), state.ProjectPath);
        using var session = scope.ServiceProvider
            .GetRequiredService<IDALFactory<IUserSettingsDB>>().OpenSession();
        using var transaction = session.BeginTransaction();

        // Throws when the row was deleted meanwhile; Complete catches it and the recording is
        // marked as failed.
        var row = session.GetDal<ChatThread>().GetList().SingleOrDefault(t => t.Id == state.Id)
            ?? throw new InvalidOperationException(UiText.Say($"la riga della chat {state.Id} non è più nella cronologia.", $"the chat row {state.Id} is no longer in the history."));

        row.LastActivityAt = DateTime.UtcNow;
        // Engine, model and session are only overwritten by non-empty values. Title and detail are
        // overwritten by any non-null value, so an empty string clears them.
        if (!string.IsNullOrEmpty(engine)) row.Engine = engine;
        if (!string.IsNullOrEmpty(modelId)) row.ModelId = modelId;
        if (!string.IsNullOrEmpty(engineSessionId))
        {
            row.EngineSessionId = engineSessionId;
            state.EngineSessionId = engineSessionId;
        }

        // Title and Detail are read under this lock by ThreadInstruction and ApplyThreadBlock.
        if (title is not null) { row.Title = title; lock (state) state.Title = title; }
        if (detail is not null) { row.Detail = detail; lock (state) state.Detail = detail; }

        session.GetDal<ChatThread>().Save(row);

        // The point's time is the row's LastActivityAt. It is committed in the same transaction as
        // the row update.
        if (point is not null)
        {
            session.GetDal<ChatThreadPoint>().Save(new ChatThreadPoint
            {
                ThreadId = state.Id,
                ProjectPath = state.ProjectPath,
                Point = point,
                At = row.LastActivityAt,
                Branch = branch,
                HeadSha = head
            });
        }

        transaction.Commit();
    }

    internal ILogger Logger => _logger;

    /// <summary>La chat in corso di una connessione.</summary>
    internal sealed class ThreadState
    {
        /// <summary>
        /// The instance itself is the lock for Turn, NextSeq, Announce, Title and Detail.
        /// </summary>
        public Guid Id;
        public string RelativePath = null!;
        public string ProjectPath = null!;
        public int Turn;
        public bool Announce;
        public string? EngineSessionId;
        public string? Title;
        public string? Detail;
        public long NextSeq = 1;
    }
}
