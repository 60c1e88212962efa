namespace MdExplorer.Features.Services.CodeGraph;

using System.IO.Compression;
using System.Text;

/// <summary>
/// Esporta un pacchetto di linguaggio come un file .zip singolo: il `.mde-languages/<id>/`
/// di un progetto diventa un pacchetto scambiabile (mail, rete, USB). Il nome segue la convenzione
/// `mde-language-<id>-v<versione>.zip` — sul bordo del file sta la versione di cui il pacchetto parla.
/// Lo zip ha il pacchetto in cima (`<id>/language.yml`, ...), così si estrae in
/// `<progetto>/.mde-languages/<id>/` senza assemblaggi.
///
/// Deterministico: le voci in ordine ordinale, ogni voce con la data fissa 2000-01-01, il livello
/// di compressione Optimal — su un pacchetto invariato i byte dello zip sono invariati.
/// </summary>
public static class LanguagePackageExport
{
    /// <summary>2000-01-01 UTC: la data fissa delle voci, per avere lo stesso zip a ogni esportazione.</summary>
    private static readonly DateTimeOffset FixedTime = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Il nome dello zip: convenzione `mde-language-<id>-v<versione>.zip`.</summary>
    public static string ZipName(string id, int version) => $"mde-language-{id}-v{version}.zip";

    /// <summary>
    /// Esporta il pacchetto `id` del progetto `projectPath` su `destinationFolder`, con il nome
    /// della convenzione. Rigenera `tbox.ttl` prima di zippare — la tbox è sempre quella delle regole
    /// e degli schemi correnti, e il pacchetto che esce è coerente con sé stesso. Il `.mde-languages/<id>/tbox.ttl`
    /// del progetto viene anche rigenerato (è il suo stato dichiarato).
    /// Lancia se il progetto non è una cartella; se `id` è vuoto; se non esiste `.mde-languages/<id>/` nel progetto; se la
    /// cartella di destinazione non c'è; e — soprattutto — se il file di destinazione esiste già con
    /// contenuto diverso (`LanguagePackageExportExistsException`): un nome è una versione, e due contenuti
    /// diversi sotto un nome vorrebbero dire che una versione è cambiata. Con lo stesso nome e lo stesso
    /// contenuto (byte a byte) non è un errore: l'esportazione è ripetibile, e il risultato dice
    /// `Unchanged`.
    /// </summary>
    public static Result Export(string projectPath, string id, string destinationFolder)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
        {
            throw new DirectoryNotFoundException(UiText.Say("progetto non trovato: " + projectPath, "project not found: " + projectPath));
        }
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException(UiText.Say("id è obbligatorio: il linguaggio da esportare", "id is required: the language to export"));
        }
        if (string.IsNullOrWhiteSpace(destinationFolder) || !Directory.Exists(destinationFolder))
        {
            throw new DirectoryNotFoundException(UiText.Say("cartella di destinazione non trovata: " + destinationFolder, "destination folder not found: " + destinationFolder));
        }
        var folder = Path.Combine(DeclarativeLanguage.FolderOf(projectPath), id);
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException(UiText.Say(
                $"il progetto non ha il pacchetto di linguaggio '{id}' (.mde-languages/{id}/)",
                $"the project has no language package '{id}' (.mde-languages/{id}/)"));
        }
        // The tbox is rewritten before loading and listing files, so the zip carries the
        // regenerated `tbox.ttl`. The project's copy is rewritten even when the export then stops
        // on a version clash.
        LanguageTBox.Write(folder);                 // la tbox è sempre quella delle regole e degli schemi correnti

        var package = LanguagePackage.Load(folder); // le regole e i testi che escono sono quelli che l'analisi legge oggi
        // Paths use '/' and are sorted ordinally, so entry names and order don't depend on the OS
        // or the enumeration order. For example, `rules\a.yml` becomes the entry
        // `<id>/rules/a.yml`. Any path with a segment starting with '.' is left out, files and
        // folders alike.
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(f => (Path: f, Rel: Path.GetRelativePath(folder, f).Replace('\\', '/')))
            .Where(f => !f.Rel.Split('/').Any(p => p.StartsWith('.')))
            .OrderBy(f => f.Rel, StringComparer.Ordinal)
            .ToList();
        var zip = Build(id, files.Select(f => (f.Rel, File.ReadAllBytes(f.Path))));
        // The file name comes from the version in `language.yml`, not from the folder. Changed
        // content under an unchanged version therefore lands on the same name and hits the check
        // below.
        var destination = Path.Combine(destinationFolder, ZipName(id, package.Language.Version));
        var result = new Result
        {
            Id = id,
            DisplayName = package.Language.DisplayName,
            Version = package.Language.Version,
            ZipPath = destination,
            Files = files.Count,
        };
        if (File.Exists(destination))
        {
            // Both zips are deterministic, so a byte-for-byte comparison is enough to tell "same
            // export again" from "different content under this version".
            if (File.ReadAllBytes(destination).AsSpan().SequenceEqual(zip))
            {
                // `Result` is init-only, so the unchanged case is a copy with `Unchanged` set.
                return new Result
                {
                    Id = result.Id,
                    DisplayName = result.DisplayName,
                    Version = result.Version,
                    ZipPath = destination,
                    Files = result.Files,
                    Unchanged = true,
                };
            }
            throw new LanguagePackageExportExistsException(destination, UiText.Say(
                $"{destination} c'è già, con un contenuto diverso: è un'altra versione {package.Language.Version} del pacchetto. Alza «version» in language.yml se il pacchetto è cambiato, oppure scegli un'altra cartella",
                $"{destination} already exists with different content: it is another version {package.Language.Version} of the package. Raise «version» in language.yml if the package changed, or choose another folder"));
        }

        // Nome libero: scrive nel file di destinazione, atomico nello stesso filesystem.
        var temp = destination + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temp, zip);
            File.Move(temp, destination);
        }
        finally
        {
            // After a successful move the temp file no longer exists. This only removes what a
            // failed write or move left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
        return result;
    }

    private static byte[] Build(string id, IEnumerable<(string Rel, byte[] Bytes)> files)
    {
        using var memory = new MemoryStream();
        // `leaveOpen` keeps the `MemoryStream` usable after the archive is disposed. The central
        // directory is written on dispose, so `ToArray` must come after this block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true, Encoding.UTF8))
        {
            foreach (var (rel, bytes) in files)
            {
                var entry = zip.CreateEntry(id + "/" + rel, CompressionLevel.Optimal);
                // Without this, each entry would get the current time, and two exports of the same
                // package would differ in bytes.
                entry.LastWriteTime = FixedTime;
                // Each entry stream is closed at the end of its iteration. In Create mode only one
                // entry can be open at a time.
                using var stream = entry.Open();
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        return memory.ToArray();
    }

    /// <summary>Il risultato dell'esportazione: il pacchetto e la sua versione.</summary>
    public sealed class Result
    {
        public string Id { get; init; }
        public string DisplayName { get; init; }
        public int Version { get; init; }
        public string ZipPath { get; init; }
        public int Files { get; init; }

        /// <summary>
        /// Vero se il file c'era già con gli stessi byte: l'esportazione è ripetibile e non ha
        /// scritto nulla.
        /// </summary>
        public bool Unchanged { get; init; }
    }
}
