using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Services.AI.ChatHistory;

/// <summary>
/// La chat su file di testo, uno per thread, sotto la cartella delle chat (ADR-0014 §2).
///
/// Ognuna ha una sottocartella con l'hash SHA-256 del PERCORSO del progetto (§3), la stessa formula dei file
/// .md dei task (Helper.HGetHashString con UTF8): due thread altrimenti identici restano separati perché cambia
/// solo il progetto, e di conseguenza non condividono né la memoria che scalda la prossima richiesta né la
/// retention — le regole di uno non toccano mai la chat dell'altro.
///
/// Niente dipendenze, niente che possa bloccare l'apertura dell'applicazione, e il file si copia a mano per il
/// passaggio a un altro computer. La compatibilità in avanti è garantita dentro il file stesso: ogni evento è un
/// oggetto JSON autonomo e i campi sconosciuti vengono ignorati, per cui una versione futura può aggiungere campi
/// senza toccare quelli che legge oggi.
/// </summary>
public sealed class ChatFileStore : IChatFileStore
{
    private readonly string _root;
    /// <summary>
    /// One lock object per normalized full path, compared ordinally. Append and Delete on the same
    /// file in this process never overlap.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _locks = new(StringComparer.Ordinal);

    // JSON in UNA sola riga: è ciò che rende l'accodamento atomico sul posto (§2) e il file leggibile a mano.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    public ChatFileStore(string root)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("La cartella delle chat è obbligatoria.", nameof(root));
        _root = Path.GetFullPath(root); // assoluto e normalizzato, per il confronto delle radici (§14)
    }

    /// <summary>Solo qui nasce il percorso del file: la forma non è opinione del chiamante (§2).</summary>
    public string RelativePathFor(string projectPath, Guid threadId)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) throw new ArgumentException("Il progetto della chat è obbligatorio.", nameof(projectPath));
        if (threadId == Guid.Empty) throw new ArgumentException("La chat non ha ancora un identificativo.", nameof(threadId));
        // GetFullPath makes relative and absolute spellings of one project produce the same hash
        // folder. The file name is the GUID in "D" form with a .jsonl extension.
        return Helper.HGetHashString(Path.GetFullPath(projectPath), Encoding.UTF8) + "/" + threadId.ToString("D") + ".jsonl";
    }

    public void Append(string relativePath, IReadOnlyList<ChatRecordEvent> events)
    {
        // A null or empty batch is a no-op. No directory or file is created.
        if (events == null || events.Count == 0) return;
        var full = FullPath(relativePath);

        // The whole batch is serialized before taking the lock. A null event throws before any
        // byte is written, so the file never gets part of a batch from that failure.
        var payload = new StringBuilder();
        foreach (var e in events)
        {
            if (e == null) throw new ArgumentException("Un evento della chat è null.", nameof(events));
            // With indentation off, each serialized event is a single line, because JSON escapes
            // newlines inside strings.
            payload.Append(JsonSerializer.Serialize(e, Json)).Append('\n'); // QUI e non in Helper (§2): UTF-8, CRLF mai
        }
        var bytes = Utf8NoBom.GetBytes(payload.ToString());

        // Il lock serializza gli scrittori DI UN PROCESSO SOLO: due processi che scrivono contemporaneamente
        // potrebbero tagliarsi a metà una riga, e per questo il lettore scarta quella conclusa male (§2).
        lock (_locks.GetOrAdd(full, _ => new object()))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            // FileMode.Append always writes at the current end. FileShare.Read lets Read open the
            // file during the write.
            using (var stream = new FileStream(full, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes past the OS cache, not only out of the stream
                // buffer.
                stream.Flush(true); // su disco prima di segnalare il turno come scritto
            }
        }
    }

    public ChatFileContent Read(string relativePath)
    {
        var full = FullPath(relativePath);
        // A missing file is not an error. Exists is false and both lists stay empty.
        if (!File.Exists(full)) return new ChatFileContent { Exists = false };

        string raw;
        // FileShare.ReadWrite: si può aprire anche mentre una scrittura lo sta allungando.
        using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Utf8NoBom))
            raw = reader.ReadToEnd();

        var events = new List<ChatRecordEvent>();
        var problems = new List<string>();
        // "a\nb\n" splits into "a", "b" and a final empty element that stands for the terminating
        // newline.
        var lines = raw.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Only that final empty element is skipped. A file without a trailing newline still
            // has its last line parsed.
            var lastAndEmpty = i == lines.Length - 1 && line.Length == 0; // il terminatore finale del file
            if (lastAndEmpty) break;

            // n is the 1-based line number reported in Problems.
            var n = i + 1;
            if (line.Length == 0) { problems.Add($"riga {n}: vuota"); continue; } // una riga vuota in mezzo è stato tagliato o CRLF

            try
            {
                var e = JsonSerializer.Deserialize<ChatRecordEvent>(line, Json);
                // A line that parses but has no Kind, including the JSON literal null, is reported
                // and not kept.
                if (e == null || string.IsNullOrEmpty(e.Kind)) { problems.Add($"riga {n}: evento senza tipo"); continue; }
                events.Add(e);
            }
            catch (JsonException ex)
            {
                // Rifiuto esplicito e silenzioso delle righe guaste (§2): l'ultima di un file può essere una scrittura
                // interrotta — la più comune dopo un crash — e non deve impedire di riaprire la chat.
                var isLast = i == lines.Length - 1;
                // The last element is non-empty only when the file does not end in '\n'. So only a
                // line with no terminator is labelled an interrupted write.
                problems.Add(isLast ? $"riga {n}: incompleta, scrittura interrotta ({ex.Message})"
                                    : $"riga {n}: non è JSON valido ({ex.Message})");
            }
        }
        return new ChatFileContent { Exists = true, Events = events, Problems = problems };
    }

    public bool Delete(string relativePath)
    {
        var full = FullPath(relativePath);
        // The same per-path lock as Append, so a delete cannot land in the middle of a write from
        // this process.
        lock (_locks.GetOrAdd(full, _ => new object()))
        {
            if (!File.Exists(full)) return false; // mai archiviata: niente da cancellare
            File.Delete(full);
            return true;
        }
    }

    /// <summary>Il numero di sopra non deve aprire il file di qualcun altro: radice prima, sempre (§14).</summary>
    private string FullPath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) throw new ArgumentException("Il percorso della chat è obbligatorio.", nameof(relativePath));
        if (Path.IsPathRooted(relativePath))
            throw new ArgumentException("Il percorso della chat deve essere relativo alla cartella delle chat: «" + relativePath + "».", nameof(relativePath));

        // GetFullPath resolves ".." before the containment check, so "../x.jsonl" is rejected. A
        // path that resolves to the root itself, such as ".", is rejected too.
        var full = Path.GetFullPath(Path.Combine(_root, relativePath));
        if (!PathContainment.IsInside(_root, full) || string.Equals(full, _root, PathContainment.Comparison))
            throw new ArgumentException("Il percorso della chat esce dalla cartella delle chat: «" + relativePath + "».", nameof(relativePath));
        return full;
    }
}
