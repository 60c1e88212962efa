using System.Text.Json;
using System.Text.Json.Nodes;

namespace MdExplorer.Features.Services.Atlassian;

/// <summary>Costruisce un documento ADF (Atlassian Document Format) a partire da testo semplice.</summary>
public static class AdfBuilder
{
    /// <summary>Ogni riga non vuota del testo diventa un paragrafo dell'ADF; le righe vuote non
    /// producono nodi. Un testo vuoto dà un documento con un solo paragrafo vuoto.</summary>
    public static string FromPlainText(string? text)
    {
        var paragraphs = new JsonArray();
        var any = false;
        // Le righe vuote non creano un paragrafo nuovo.
        foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            // A line of spaces is not empty and becomes a paragraph.
            if (line.Length == 0) continue;
            paragraphs.Add(new JsonObject
            {
                ["type"] = "paragraph",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = line })
            });
            any = true;
        }
        // Un documento senza contenuto porta comunque un paragrafo vuoto.
        if (!any) paragraphs.Add(new JsonObject { ["type"] = "paragraph", ["content"] = new JsonArray() });
        // The content array is never empty.
        return new JsonObject { ["type"] = "doc", ["version"] = 1, ["content"] = paragraphs }.ToJsonString();
    }
}
