using System.Security.Cryptography;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Lettura di base del Codice: un file e' testo finche' la catena di decodifica
/// (<see cref="TextDecoding"/>) ne produce uno — cosi' ast e doc guardano lo STESSO testo.
/// </summary>
public static class CodeSourceText
{
    public static string Read(string path, IReadOnlyDictionary<string, string>? extensionEncodings = null)
    {
        var bytes = File.ReadAllBytes(path);
        // se c'e' una regola per l'estensione, decide lei la codifica
        var byRule = TextDecoding.ForExtension(path, bytes, extensionEncodings);
        // A rule for the extension replaces the automatic decoding chain instead of being tried
        // before it.
        var decoded = byRule != null ? TextDecoding.DecodeWithRule(bytes, byRule) : TextDecoding.Decode(bytes);
        // Returning null from either decoder means the file is not text, and it is reported with
        // the NUL count.
        return decoded?.Text ?? throw new InvalidDataException(NotText(path, bytes));
    }

    /// <summary>
    /// Il messaggio per un file che non si decodifica come testo: un file interamente a
    /// zero non e' una codifica sconosciuta, e' un file rovinato o mai scritto.
    /// </summary>
    internal static string NotText(string path, byte[] bytes)
    {
        var zeros = bytes.Count(b => b == 0);
        // An empty byte array also has zeros equal to its length, so it gets the all-zero message.
        return zeros != bytes.Length
            ? UiText.Say($"{path}: non è un file di testo (contiene {zeros} byte NUL su {bytes.Length})",
                         $"{path}: not a text file (it contains {zeros} NUL bytes out of {bytes.Length})")
            : UiText.Say($"{path}: non è un file di testo: è interamente a zero ({bytes.Length} byte NUL) — un file rovinato o mai scritto, non una codifica sconosciuta",
                         $"{path}: not a text file: it is entirely zero ({bytes.Length} NUL bytes) — a damaged or never written file, not an unknown encoding");
    }

    /// <summary>
    /// Hashes the decoded text, not the raw bytes.
    /// </summary>
    public static string Hash(string text) => CodeGraphStore.Sha256(text);
}
