using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Serializer dell'unica forma del Codice: Turtle (.ttl)</summary>
public static class CodeScriptWriter
{
    public static string Serialize(CodeScript script) => CodeScriptTurtle.Write(script);

    /// <summary>
    /// Scrive su disco solo se il contenuto e' cambiato: un reindex a sorgente immutato
    /// non deve produrre rumore. Vale per ast e doc.
    /// </summary>
    public static bool WriteIfChanged(string absolutePath, string content)
    {
        // Reads with UTF-8 and compares ordinally. An unchanged file is left alone, so its
        // timestamp does not move on a reindex.
        if (File.Exists(absolutePath) && string.Equals(File.ReadAllText(absolutePath, Encoding.UTF8), content, StringComparison.Ordinal))
            return false;
        // The path is a full file path, so it has a parent folder; this builds the mirrored folder
        // tree under the scripts root.
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        // Written without a BOM.
        File.WriteAllText(absolutePath, content, new UTF8Encoding(false));
        return true;
    }

    // Lo script sta sotto la radice degli script con lo stesso percorso della sorgente e
    // suffisso esplicito: il nome del file (Auth.cs.ast.ttl) dice cosa contiene e quale
    // sorgente descrive.
    public static string ScriptPathFor(string projectPath, string sourceProjectRelative, CodeScriptKind kind)
        => Path.Combine(CodeGraphPaths.GetScriptsRoot(projectPath),
            sourceProjectRelative.Replace('/', Path.DirectorySeparatorChar)
            + (kind == CodeScriptKind.Ast ? ".ast.ttl" : ".doc.ttl"));
}
