/*
 * Turns a recorded chat into proposed project skills and tracks what happens to each proposal. The
 * flow starts with Prepare, which builds the prompt from the chat's events and the project's skill
 * inventory without sending it anywhere. After the AI turn, Review parses the answer, shows each
 * proposal against the SKILL.md file on disk, and, when given a thread id, stores valid proposals
 * as pending ChatLearning rows. Approve or Reject then settles one of those rows by its record id;
 * Approve also writes the file with a `learned:` version block. All shared state lives in those
 * rows, and every database access opens its own scope and session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI.ChatHistory;
using MdExplorer.Features.Services.AI.SkillLearning;
using MdExplorer.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace MdExplorer.Services.SkillLearning;

/// Legge una chat già fatta e ne ricava _skill candidate_, che l'autore approva
/// o scarta. Ogni proposta è un record, in qualunque esito.
public sealed class SkillLearningService
{
    /// Il canale dei record di apprendimento: i suoi eventi non entrano
    /// nell'attività letta dalla chat.
    public const string Channel = "learn";

    /// <summary>
    /// Manifest resource name of the prompt template; LoadTemplate reads it.
    /// </summary>
    private const string PromptResource = "MdExplorer.Service.skills.mde_mark_learn.prompt.md";

    /// <summary>
    /// The template is loaded on the first Prepare and then shared by all instances, so a missing
    /// resource only shows up there.
    /// </summary>
    private static readonly Lazy<string> _template = new(LoadTemplate);

    /// <summary>
    /// Reads the chat file that a ChatThread row points to.
    /// </summary>
    private readonly IChatFileStore _files;
    /// <summary>
    /// Database sessions are opened per operation from a fresh scope rather than kept on the
    /// service.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;

    public SkillLearningService(IChatFileStore files, IServiceScopeFactory scopes)
    {
        _files = files;
        _scopes = scopes;
    }

    /// Il prompt e l'intervallo da mandare all'IA, senza mandarli: la UI mostra il
    /// prompt com'è prima del via.
    public LearnRequest Prepare(string projectPath, Guid threadId)
    {
        // Looks the thread up in its own short session, outside any transaction.
        ChatThread? thread = Row(threadId);
        if (thread is null)
        {
            throw new InvalidOperationException(UiText.Say($"La chat {threadId} non è nella cronologia.", $"The chat {threadId} is not in the history."));
        }

        // Ordinal comparison, so the same folder written with different casing counts as another
        // project.
        if (!string.Equals(thread.ProjectPath, projectPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(UiText.Say($"La chat è di un altro progetto ({thread.ProjectPath}).", $"The chat belongs to another project ({thread.ProjectPath})."));
        }

        // The inventory supplies the harness, the skills folder and the existing skills; a
        // non-null Unavailable message means none of these can be used.
        ProjectSkillList inventory = ProjectSkillInventory.For(projectPath);
        if (inventory.Unavailable is not null)
        {
            throw new InvalidOperationException(inventory.Unavailable);
        }

        ChatFileContent file = _files.Read(thread.FilePath);
        if (!file.Exists)
        {
            throw new InvalidOperationException(UiText.Say($"Il file della chat non c'è più: {thread.FilePath}.", $"The chat file is gone: {thread.FilePath}."));
        }

        // Events on the learn channel are dropped, so earlier learning records never feed back
        // into the activity; events with a null channel are kept.
        List<ChatRecordEvent> events = file.Events.Where(e => e.Channel is not Channel).ToList();
        // At least one user prompt is required; a chat holding only other kinds of events is
        // refused.
        if (!events.Any(e => e.Kind == "user_prompt"))
        {
            throw new InvalidOperationException(UiText.Say("In questa chat non c'è ancora un'attività da cui imparare.", "This chat has no activity to learn from yet."));
        }

        // The range is the lowest and highest Seq that remain: for seqs 3, 4 and 9 it is 3..9, and
        // any filtered learn events in the gaps still fall inside it.
        long from = events.Min(e => e.Seq);
        long to = events.Max(e => e.Seq);

        // Previous feeds already known proposals back to the model; the thread id uses the
        // hyphenated "D" format without braces.
        string prompt = _template.Value
            .Replace("{{harness}}", inventory.Harness)
            .Replace("{{skills}}", ProjectSkillInventory.ForPrompt(inventory))
            .Replace("{{previous}}", Previous(projectPath, threadId))
            .Replace("{{thread}}", threadId.ToString("D"))
            .Replace("{{from}}", from.ToString())
            .Replace("{{to}}", to.ToString())
            .Replace("{{activity}}", ChatActivityView.Compact(events));

        // The caller must pass From and To back to Review unchanged, because the parser checks the
        // answer against them.
        return new LearnRequest
        {
            ThreadId = threadId,
            Prompt = prompt,
            From = from,
            To = to,
            Harness = inventory.Harness,
            SkillsFolder = inventory.SkillsFolder,
        };
    }

    /// Legge la risposta di un turno già eseguito e la confronta con le skill del
    /// progetto. Una proposta malformata non diventa un errore ma una proposta non
    /// valida, col suo perché. Con un `threadId` le proposte valide si registrano.
    public LearnReview Review(string projectPath, long from, long to, string answer) =>
        Review(projectPath, Guid.Empty, from, to, answer);

    /// <summary>
    /// With Guid.Empty nothing is stored, and the proposals come back without a record id.
    /// </summary>
    public LearnReview Review(string projectPath, Guid threadId, long from, long to, string answer)
    {
        ProjectSkillList inventory = ProjectSkillInventory.For(projectPath);
        if (inventory.Unavailable is not null)
        {
            throw new InvalidOperationException(inventory.Unavailable);
        }

        // Maps each existing skill name to whether MdExplorer owns it; a duplicate name in the
        // inventory makes ToDictionary throw.
        IReadOnlyDictionary<string, bool> existing = inventory.Skills.ToDictionary(s => s.Name, s => s.IsMde, StringComparer.Ordinal);
        // Hands the parser the existing skills and the From..To range; problems come back inside
        // the result rather than as exceptions.
        SkillLearningAnswer parsed = SkillLearningBlock.Read(answer, new SkillLearningContext { ExistingSkills = existing, From = from, To = to });

        List<ReviewedProposal> proposals = parsed.Proposals.Select(p =>
        {
            // A path is built only for a name that NameProblem accepts, so an invalid name never
            // reaches the disk; with SkillsFolder "skills" and skill "deploy" it is
            // "skills/deploy/SKILL.md".
            string? target = p.Skill is not null && SkillLearningBlock.NameProblem(p.Skill) is null
                ? $"{inventory.SkillsFolder}/{p.Skill}/SKILL.md"
                : null;
            string? disk = target is null ? null : Path.Combine(projectPath, target);
            // When no file exists, current stays null and the diff runs against nothing.
            string? current = disk is not null && File.Exists(disk) ? File.ReadAllText(disk, Encoding.UTF8) : null;

            return new ReviewedProposal
            {
                Index = p.Index,
                Action = p.Action,
                Skill = p.Skill,
                Why = p.Why,
                Evidence = p.Evidence,
                Content = p.Content,
                Problems = p.Problems,
                TargetPath = target,
                CurrentContent = current,
                Diff = LineDiff.Compute(current, p.Content),
            };
        }).ToList();

        // Prose and BlockProblem pass through unchanged; only the proposals go through Remember.
        return new LearnReview
        {
            Prose = parsed.Prose,
            BlockProblem = parsed.BlockProblem,
            Proposals = threadId == Guid.Empty ? proposals : Remember(projectPath, threadId, proposals),
        };
    }

    /// Registra gli esiti del giro e restituisce le stesse proposte col loro id.
    /// Un giro nuovo chiude quello vecchio come _superseded_: una proposta superata
    /// non si promuove più, altrimenti la lista di quelle in sospeso cresce a ogni
    /// chiamata.
    private List<ReviewedProposal> Remember(string projectPath, Guid threadId, List<ReviewedProposal> proposals)
    {
        // Superseding and inserting share one transaction, so either both are committed or both
        // are rolled back.
        WithSession(session =>
        {
            IDAL<ChatLearning> dal = session.GetDal<ChatLearning>();
            DateTime now = DateTime.UtcNow;

            List<ChatLearning> superseded = dal.GetList()
                .Where(l => l.ThreadId == threadId && l.Outcome == "pending")
                .ToList();
            // Old pending rows become superseded, and Record refuses them from then on.
            foreach (ChatLearning old in superseded)
            {
                old.Outcome = "superseded";
                old.DecidedAt = now;
                dal.Save(old);
            }

            // An index loop, because each recorded proposal is replaced in place in the same list.
            for (int i = 0; i < proposals.Count; i++)
            {
                ReviewedProposal proposal = proposals[i];
                // Invalid proposals are shown to the author but never stored, so they cannot be
                // approved.
                if (!proposal.IsValid)
                {
                    continue;
                }

                // Evidence is stored as one comma-joined string. The null-forgiving operators
                // assume that a valid proposal has both a skill name and a target path.
                var row = new ChatLearning
                {
                    ThreadId = threadId,
                    ProjectPath = projectPath,
                    Action = proposal.Action,
                    Skill = proposal.Skill!,
                    Why = proposal.Why,
                    Evidence = string.Join(",", proposal.Evidence),
                    Content = proposal.Content,
                    TargetPath = proposal.TargetPath!,
                    Outcome = "pending",
                    CreatedAt = now,
                };
                // row.Id is read only after Save, so the returned RecordId is the id of the stored
                // row.
                dal.Save(row);
                // The proposal is copied field by field, so a field added to ReviewedProposal must
                // be copied here as well.
                proposals[i] = new ReviewedProposal
                {
                    Index = proposal.Index,
                    Action = proposal.Action,
                    Skill = proposal.Skill,
                    Why = proposal.Why,
                    Evidence = proposal.Evidence,
                    Content = proposal.Content,
                    Problems = proposal.Problems,
                    TargetPath = proposal.TargetPath,
                    CurrentContent = proposal.CurrentContent,
                    Diff = proposal.Diff,
                    RecordId = row.Id,
                };
            }
        });

        return proposals;
    }

    /// Scrive una proposta approvata come skill del progetto. `correctedContent` è
    /// il testo come _arriva dall'autore dopo averlo corretto a mano_; vuoto, vale
    /// il testo proposto.
    public LearnDecision Approve(string projectPath, Guid recordId, string? correctedContent)
    {
        // Record has already checked that the row exists, belongs to this project and is still
        // pending.
        ChatLearning row = Record(recordId, projectPath);

        // CRLF is turned into LF, so the stored text, the written file and the comparison further
        // down all use LF.
        string content = string.IsNullOrWhiteSpace(correctedContent)
            ? row.Content
            : correctedContent.Replace("\r\n", "\n");

        // The content is checked against the recorded skill name before anything touches the disk.
        string? problem = SkillLearningBlock.ContentProblem(content, row.Skill);
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }

        ProjectSkillList inventory = ProjectSkillInventory.For(projectPath);
        if (inventory.Unavailable is not null)
        {
            throw new InvalidOperationException(inventory.Unavailable);
        }

        // Il percorso è quello che il prompt ha mostrato, e si riverifica qui: il
        // motore potrebbe essere cambiato tra il prompt e l'approvazione, e scrivere
        // lo stesso in un altro posto è peggio di rifiutare.
        string target = $"{inventory.SkillsFolder}/{row.Skill}/SKILL.md";
        if (!string.Equals(target, row.TargetPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(UiText.Say(
                $"Il motore del progetto è cambiato: la skill andrebbe in {target}, non più in {row.TargetPath}. Premi di nuovo «Impara».",
                $"The project's engine changed: the skill would go to {target}, no longer to {row.TargetPath}. Press «Learn» again."));
        }

        ProjectSkill? existing = inventory.Skills.FirstOrDefault(s => s.Name == row.Skill);
        // Skills owned by MdExplorer are never overwritten, whatever the proposal says.
        if (existing?.IsMde == true)
        {
            throw new InvalidOperationException(UiText.Say($"«{row.Skill}» è di MdExplorer: non si scrive.", $"«{row.Skill}» belongs to MdExplorer: not written."));
        }

        // Creating a skill that now exists is refused; any other action goes ahead whether or not
        // the file is there.
        if (row.Action == "create" && existing is not null)
        {
            throw new InvalidOperationException(UiText.Say($"Nel frattempo la skill «{row.Skill}» è nata: premi di nuovo «Impara» per avere una correzione invece di una skill nuova.", $"Meanwhile the skill «{row.Skill}» was created: press «Learn» again to get an update instead of a new skill."));
        }

        string disk = Path.Combine(projectPath, row.TargetPath);
        // The version continues from the file on disk: a file whose learned block says version 2
        // gets 3, and a missing file or a file without that block gets 1.
        int previous = File.Exists(disk) ? LearnedVersion(File.ReadAllText(disk, Encoding.UTF8)) : 0;
        int version = previous + 1;
        // WithLearned throws when the content has no front-matter, so that case fails before
        // anything is written.
        string final = WithLearned(content, version, row.ThreadId);

        // Creates the skill's own folder the first time.
        Directory.CreateDirectory(Path.GetDirectoryName(disk)!);
        MdeRepoWriter.WriteIfChanged(disk, final, new MdeWhy(
            $"skill «{row.Skill}» imparata da una chat (versione {version})",
            $"skill «{row.Skill}» learned from a chat (version {version})",
            null,
            null));

        // An edited text that is identical to the proposal after CRLF normalisation still counts
        // as approved; only a real change is recorded as corrected.
        string outcome = string.IsNullOrWhiteSpace(correctedContent) || correctedContent.Replace("\r\n", "\n") == row.Content
            ? "approved"
            : "corrected";

        WithSession(session =>
        {
            // The row is loaded again in a new session, because the session used by Record is
            // already closed; Single throws if the row has disappeared in between.
            ChatLearning saved = session.GetDal<ChatLearning>().GetList().Single(l => l.Id == recordId);
            saved.Outcome = outcome;
            saved.Content = content;
            saved.WrittenVersion = version;
            saved.DecidedAt = DateTime.UtcNow;
            session.GetDal<ChatLearning>().Save(saved);
        });
        return new LearnDecision { RecordId = recordId, Outcome = outcome, TargetPath = row.TargetPath, Version = version };
    }

    /// La proposta scartata resta: entra nei prompt successivi, così lo stesso
    /// non viene riproposto all'infinito.
    public LearnDecision Reject(string projectPath, Guid recordId)
    {
        // Called only for its checks: just a pending proposal of this project can be rejected.
        ChatLearning row = Record(recordId, projectPath);

        WithSession(session =>
        {
            ChatLearning saved = session.GetDal<ChatLearning>().GetList().Single(l => l.Id == recordId);
            saved.Outcome = "rejected";
            saved.DecidedAt = DateTime.UtcNow;
            session.GetDal<ChatLearning>().Save(saved);
        });
        return new LearnDecision { RecordId = recordId, Outcome = "rejected" };
    }

    /// Le precedenti di questo progetto: le rifiutate, e quelle di questa chat in
    /// sospeso o approvate.
    private string Previous(string projectPath, Guid threadId)
    {
        List<ChatLearning> rows = [];
        WithSession(session =>
        {
            // Rejections come from any chat of the project, while pending and approved rows come
            // only from this thread; superseded rows are never listed. Oldest first.
            rows = [.. session.GetDal<ChatLearning>().GetList()
                .Where(l => l.ProjectPath == projectPath && (l.Outcome == "rejected" || (l.ThreadId == threadId && (l.Outcome == "pending" || l.Outcome == "approved" || l.Outcome == "corrected"))))
                .OrderBy(l => l.CreatedAt)];
        });

        // Returns a localised "(none)" so the placeholder is never left empty.
        if (rows.Count == 0)
        {
            return UiText.Say("(nessuna)", "(none)");
        }

        // The labels are always Italian, whatever the UI language. The default arm covers
        // "approved".
        static string Label(ChatLearning l) => l.Outcome switch
        {
            "rejected" => "rifiutata",
            "pending" => "in sospeso",
            "corrected" => $"approvata dopo una correzione dell'utente (versione {l.WrittenVersion})",
            _ => $"approvata (versione {l.WrittenVersion})",
        };

        // Fra le pendenti c'è il testo della proposta: senza, il modello non sa
        // cosa non deve riproporre.
        return string.Join("\n", rows.Select(l =>
        {
            string label = Label(l);
            // Only pending rows include their full proposed text, fenced as a code block.
            string text = l.Outcome == "pending" ? $"\n  Testo proposto:\n  ```\n{l.Content}\n  ```" : "";
            // A line looks like "- rifiutata: create `deploy` — reason", with the proposed text
            // added after it for pending rows.
            return $"- {label}: {l.Action} `{l.Skill}` — {l.Why}{text}";
        }));
    }

    private ChatLearning Record(Guid recordId, string projectPath)
    {
        ChatLearning? row = null;
        WithSession(session =>
        {
            row = session.GetDal<ChatLearning>().GetList().SingleOrDefault(l => l.Id == recordId);
        });

        if (row is null)
        {
            throw new InvalidOperationException(UiText.Say($"La proposta {recordId} non c'è.", $"The proposal {recordId} does not exist."));
        }

        if (!string.Equals(row.ProjectPath, projectPath, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(UiText.Say("La proposta è di un altro progetto.", "The proposal belongs to another project."));
        }

        // Anything not pending, including superseded rows, is refused as already decided.
        if (row.Outcome != "pending")
        {
            throw new InvalidOperationException(UiText.Say($"La proposta è già decisa ({row.Outcome}).", $"The proposal is already decided ({row.Outcome})."));
        }

        return row;
    }

    /// Il `version` del `learned:` del front-matter, o 0 se non c'è/non è leggibile.
    internal static int LearnedVersion(string text)
    {
        // The front-matter must open at the very first character; the lazy match stops at the
        // first line that starts with "---". A null text is treated as empty.
        Match frontmatter = Regex.Match(text ?? string.Empty, @"\A---[ \t]*\r?\n(.*?)\r?\n---", RegexOptions.Singleline);
        if (!frontmatter.Success)
        {
            return 0;
        }

        // Finds a `learned:` line and then the first indented `version:` among the lines below it:
        // "learned:\n  version: 4\n  updated: …" gives 4. A number too large for int makes
        // int.Parse throw.
        Match m = Regex.Match(frontmatter.Groups[1].Value, @"^learned:\s*\r?\n(?:[ \t]+.*\r?\n)*?[ \t]+version:\s*(\d+)", RegexOptions.Multiline);
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    /// Inserisce `learned:` nel front-matter, _in coda_, col blocco indentato di
    /// due spazi.
    internal static string WithLearned(string content, int version, Guid threadId)
    {
        // The groups are the opening fence line, the body, and the closing fence with its line
        // break or the end of the text.
        Match match = Regex.Match(content, @"\A(---[ \t]*\r?\n)(.*?)(\r?\n---[ \t]*(\r?\n|\z))", RegexOptions.Singleline);
        if (!match.Success)
        {
            throw new InvalidOperationException(UiText.Say("Il testo non comincia con il frontmatter.", "The text does not start with the frontmatter."));
        }

        // The block goes after the last line of the body and uses the local date.
        string learned = $"\nlearned:\n  version: {version}\n  updated: {DateTime.Now:yyyy-MM-dd}\n  chat: {threadId:D}";
        // Everything after the closing fence is kept unchanged.
        string final = match.Groups[1].Value + match.Groups[2].Value + learned + match.Groups[3].Value + content[match.Length..];

        // Guarantees exactly one trailing line break when there was none.
        return final.EndsWith("\n") ? final : final + "\n";
    }

    /// Una sottosessione per lavoro, in una transazione.
    private void WithSession(Action<IUserSettingsDB> work)
    {
        using IServiceScope scope = _scopes.CreateScope();
        using IUserSettingsDB session = scope.ServiceProvider.GetRequiredService<Ad.Tools.Dal.Abstractions.Interfaces.IDALFactory<IUserSettingsDB>>().OpenSession();
        // On any exception the transaction is rolled back and the exception is rethrown to the
        // caller.
        session.BeginTransaction();
        try
        {
            work(session);
            session.Commit();
        }
        catch
        {
            session.Rollback();
            throw;
        }
    }

    /// <summary>
    /// A read-only lookup without a transaction; it returns null for an unknown id.
    /// </summary>
    private ChatThread? Row(Guid id)
    {
        using IServiceScope scope = _scopes.CreateScope();
        using IUserSettingsDB session = scope.ServiceProvider.GetRequiredService<Ad.Tools.Dal.Abstractions.Interfaces.IDALFactory<IUserSettingsDB>>().OpenSession();
        return session.GetDal<ChatThread>().GetList().SingleOrDefault(t => t.Id == id);
    }

    /// Il testo è nel pacchetto, compilato come _resource_.
    private static string LoadTemplate()
    {
        using Stream stream = typeof(SkillLearningService).Assembly.GetManifestResourceStream(PromptResource)
            ?? throw new InvalidOperationException("Manca la risorsa " + PromptResource + ": il pacchetto non è completo.");
        // StreamReader detects the encoding, defaulting to UTF-8.
        using var reader = new StreamReader(stream);
        string text = reader.ReadToEnd();

        // Il front-matter della risorsa non va nel prompt.
        Match frontmatter = Regex.Match(text, @"^---[ \t]*\r?\n.*?\r?\n---[ \t]*\r?\n", RegexOptions.Singleline);
        // The block is stripped only when it starts at position 0.
        if (frontmatter.Success && frontmatter.Index == 0)
        {
            text = text[frontmatter.Length..];
        }

        // HTML comments in the template are removed and the surrounding whitespace is trimmed, so
        // neither reaches the model.
        return Regex.Replace(text, @"<!--.*?-->", string.Empty, RegexOptions.Singleline).Trim();
    }
}
