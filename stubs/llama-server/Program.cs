// Stand-in for llama.cpp's llama-server: the same arguments (-m, --mmproj, --host, --port, -c, --temp, -t),
// GET /health, and the OpenAI-style POST /v1/chat/completions that the OCR engine sends. Instead of a
// vision model it reads the images of the request with Debian's tesseract-ocr; the model file (-m) must be
// a GGUF file, and its metadata key "tesseract.language" names the language tesseract reads ("eng" if absent).
// max_tokens caps the answer in words, with finish_reason "length" when it cuts.
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

var options = new Dictionary<string, string>();
for (var i = 0; i < args.Length; i++)
    if (args[i].StartsWith('-')) options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";

var model = options.GetValueOrDefault("-m") ?? options.GetValueOrDefault("--model");
foreach (var file in new[] { model, options.GetValueOrDefault("--mmproj") }.Where(file => file != null))
{
    if (Gguf.Strings(file!) == null)
    {
        Console.Error.WriteLine($"error: failed to load model '{file}': not a GGUF file");
        return 1;
    }
}
if (model == null)
{
    Console.Error.WriteLine("error: no model (-m)");
    return 1;
}
var language = Gguf.Strings(model)!.GetValueOrDefault("tesseract.language", "eng");

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://{options.GetValueOrDefault("--host", "127.0.0.1")}:{options.GetValueOrDefault("--port", "8080")}");
var app = builder.Build();

app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var images = (body?["messages"]?.AsArray() ?? [])
        .SelectMany(message => message?["content"] as JsonArray ?? [])
        .Where(part => (string?)part?["type"] == "image_url")
        .Select(part => (string?)part?["image_url"]?["url"])
        .Where(url => url != null && url.StartsWith("data:") && url.Contains(','))
        .ToList();
    if (images.Count == 0)
        return Results.Json(new { error = new { code = 400, message = "this stand-in reads images only: the request has none" } }, statusCode: 400);

    var text = new StringBuilder();
    foreach (var url in images)
    {
        var (read, error) = await Tesseract(Convert.FromBase64String(url![(url.IndexOf(',') + 1)..]), language);
        if (error != null)
            return Results.Json(new { error = new { code = 500, message = error } }, statusCode: 500);
        text.Append(read.Trim()).Append("\n\n");
    }

    // Words stand for tokens.
    var answer = text.ToString().Trim();
    var maxTokens = (int?)body?["max_tokens"] ?? -1;
    var words = answer.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    var cut = maxTokens > 0 && words.Length > maxTokens;
    if (cut) answer = string.Join(" ", words.Take(maxTokens));
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = Path.GetFileName(model),
        choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = cut ? "length" : "stop" } },
        usage = new { prompt_tokens = 0, completion_tokens = Math.Min(words.Length, maxTokens > 0 ? maxTokens : words.Length) }
    });
});

app.Run();
return 0;

static async Task<(string Text, string? Error)> Tesseract(byte[] image, string language)
{
    var file = Path.Combine(Path.GetTempPath(), "llama-server-" + Guid.NewGuid().ToString("N") + ".png");
    await File.WriteAllBytesAsync(file, image);
    try
    {
        var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
        // One page at a time: tesseract's own threads only slow it down on a busy machine.
        start.Environment["OMP_THREAD_LIMIT"] = "1";
        foreach (var arg in new[] { file, "stdout", "-l", language }) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode == 0 ? (await output, null) : ("", $"tesseract failed ({process.ExitCode}): {await errors}");
    }
    catch (Win32Exception)
    {
        return ("", "tesseract is not installed (Debian: apt-get install tesseract-ocr)");
    }
    finally
    {
        File.Delete(file);
    }
}

/// The string values of a GGUF file's metadata, read up to the first value of another kind; null when
/// the file is not GGUF.
static class Gguf
{
    public static Dictionary<string, string>? Strings(string path)
    {
        if (!File.Exists(path)) return null;
        using var reader = new BinaryReader(File.OpenRead(path));
        if (reader.BaseStream.Length < 24 || Encoding.ASCII.GetString(reader.ReadBytes(4)) != "GGUF") return null;
        reader.ReadUInt32(); // version
        reader.ReadUInt64(); // tensors
        var count = reader.ReadUInt64();
        var values = new Dictionary<string, string>();
        for (ulong i = 0; i < count; i++)
        {
            var key = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt64()));
            if (reader.ReadUInt32() != 8) break; // 8: string
            values[key] = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt64()));
        }
        return values;
    }
}
