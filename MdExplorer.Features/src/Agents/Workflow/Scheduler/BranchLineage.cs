using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MdExplorer.Features.Services;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// The coordinator's account of where a branch comes from — the one thing no proof of
/// work can recover: a merge commit whose second parent has left the history has
/// already forgotten it, and the work under the branch is told the line it started
/// from, never the place.
///
/// It is written at the moment of the cut, only on this side of the document — on
/// HEAD, before the round begins, like the cut itself — and is never committed to git,
/// because git is where every coordinator and every checkout shares the same copy, and
/// the whole point is that they do not.
/// </summary>
public class BranchOrigin
{
    [JsonPropertyName("mde_branch")]
    public int Format { get; set; } = 1;

    /// <summary>The branch the round is prepared on — its file is named after it.</summary>
    [JsonPropertyName("branch")]
    public string Branch { get; set; } = "";

    /// <summary>What the branch is made on — which may itself be a branch this file did not mention.</summary>
    [JsonPropertyName("from")]
    public string? From { get; set; }

    /// <summary>The commit the branch leaves from — read from its own subject, never guessed.</summary>
    [JsonPropertyName("commit")]
    public string? Commit { get; set; }

    [JsonPropertyName("by")]
    public string? By { get; set; }

    [JsonPropertyName("at")]
    public DateTime At { get; set; }

    /// <summary>What the branch is FOR — «giro» a round, «progetto» a title bar — so
    /// the coordinator can leave alone what is a title bar instead of preparing it.</summary>
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }

    /// <summary>The round this was written for — letter-bounded shadows mean more than one round can be on what looks like the same one.</summary>
    [JsonPropertyName("round")]
    public string? Round { get; set; }
}

/// <summary>
/// One file per branch, in its own folder, so two coordinators working in two
/// checkouts never write the same file, and losing one entry never loses the rest.
/// </summary>
public static class BranchLineage
{
    public const string Folder = ".mde/rami";

    /// <summary>
    /// Disallow turns any property this class lacks into a JsonException on load, which LoadAll
    /// reports as an error naming the file. Null members are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Ogni ramo sa il proprio nome, e il nome porta una barra — «p/i001|r02» — quindi
    /// non si mette in un nome di file cosi com'e: percorsi annidati nessuno si aspetta,
    /// e su Windows il ramo «dev/x» e il ramo «dev/x/r01» non possono avere l'uno SOTTO
    /// l'altro, che e esattamente il rapporto di un progetto e dei suoi giri.
    ///
    /// Il nome deve sopravvivere alla lettura cosi com'e — e che dentro c'e il giro da
    /// scegliere — quindi si scrive in un modo in cui entra e del quale nessuno legge
    /// nient'altro: la barra e «~», che non compare in nessun nome di ramo, e qualunque
    /// altro carattere entra come «%XX» per i byte, senza decodificare, cosi il percorso
    /// non dipende dalla codifica dei caratteri di chi lo scrive.
    /// </summary>
    public static string FileName(string branch)
    {
        if (string.IsNullOrWhiteSpace(branch))
        {
            throw new ArgumentException(UiText.Say("Manca il nome del ramo.", "The branch name is missing."));
        }

        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(branch))
        {
            // Bytes of 128 and above become %XX even when (char)b is a letter, so the file name
            // stays ASCII.
            var c = (char)b;
            // A «~» in the name itself becomes %7E, so every «~» in a file name stands for a slash
            // and the mapping stays one-to-one.
            if (c == '/')
            {
                sb.Append('~');
            }
            else if (b < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))
            {
                sb.Append(c);
            }
            else
            {
                // For example, «p/i001|r02» becomes «p~i001%7Cr02.json», and «%» itself becomes
                // %25.
                sb.Append('%').Append(b.ToString("X2"));
            }
        }

        return sb + ".json";
    }

    public static string RelativePath(string branch) => Folder + "/" + FileName(branch);

    public static void Write(string root, BranchOrigin origin)
    {
        if (origin == null)
        {
            throw new ArgumentNullException(nameof(origin));
        }

        // A record must carry its commit and a known kind; nothing is written otherwise.
        if (string.IsNullOrWhiteSpace(origin.Commit))
        {
            throw new ArgumentException(UiText.Say(
                $"Manca il commit da cui nasce il ramo «{origin.Branch}».",
                $"The commit the branch «{origin.Branch}» starts from is missing."));
        }

        if (!BranchKind.IsKnown(origin.Kind))
        {
            throw new ArgumentException(UiText.Say(
                $"«{origin.Kind}» non è un tipo di ramo di MDE.",
                $"«{origin.Kind}» is not an MDE branch kind."));
        }

        // This overwrites any earlier record for the same branch, and the folder is created on
        // first write.
        var file = Path.Combine(root, RelativePath(origin.Branch).Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(origin, Strict) + "\n");
    }

    /// <summary>
    /// Keyed by branch; an absent folder is an empty map, a file that does not read back
    /// is an error that names it — the coordinator acts on this, a missing entry is not
    /// a fact to work around.
    /// </summary>
    public static IReadOnlyDictionary<string, BranchOrigin> LoadAll(string root)
    {
        var dir = Path.Combine(root, Folder.Replace('/', Path.DirectorySeparatorChar));
        var map = new Dictionary<string, BranchOrigin>(StringComparer.Ordinal);
        if (!Directory.Exists(dir))
        {
            return map;
        }

        // Ordinale, non la culinara del sistema: i nomi sono fatti di chiavi e di «~»,
        // e «~» e «-» non si ordinano allo stesso modo in tutte le culture.
        foreach (var file in Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            BranchOrigin? origin;
            try
            {
                origin = JsonSerializer.Deserialize<BranchOrigin>(File.ReadAllText(file), Strict);
            }
            catch (JsonException e)
            {
                throw new InvalidOperationException(UiText.Say(
                    $"Il registro dei rami non si legge: {Path.GetFileName(file)} ({e.Message})",
                    $"The branch log cannot be read: {Path.GetFileName(file)} ({e.Message})"));
            }

            // The file name must be exactly the one FileName gives for the branch inside. A copied
            // or renamed file therefore stops the load instead of filing a record under the wrong
            // name, and a file holding JSON null fails here too.
            if (origin?.Branch == null || FileName(origin.Branch) != Path.GetFileName(file))
            {
                throw new InvalidOperationException(UiText.Say(
                    $"Il registro dei rami non torna: {Path.GetFileName(file)} non è il file del ramo «{origin?.Branch}».",
                    $"The branch log does not add up: {Path.GetFileName(file)} is not the file of the branch «{origin?.Branch}»."));
            }

            // Names map to file names one-to-one, so no entry overwrites another.
            map[origin.Branch] = origin;
        }

        return map;
    }
}
