// Stand-in for the hosts the OCR install downloads from. GET /llama.cpp/releases/latest answers a release in
// the form of the GitHub API (tag_name, assets with name, browser_download_url and size), whose one asset,
// for this machine, is a zip of the llama-server stand-in (stubs/llama-server, built beside this program)
// under build/bin/. GET /models/{file} serves the small GGUF files of models/.
using System.IO.Compression;
using System.Runtime.InteropServices;

const string Tag = "b0-standin";
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var asset = $"llama-{Tag}-bin-ubuntu-{(RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64")}.zip";
var archive = new Lazy<byte[]>(() =>
{
    using var memory = new MemoryStream();
    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
    {
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "llama-server*"))
        {
            var entry = zip.CreateEntryFromFile(file, "build/bin/" + Path.GetFileName(file));
            entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
        }
    }
    return memory.ToArray();
});

app.MapGet("/llama.cpp/releases/latest", (HttpRequest request) => Results.Json(new
{
    tag_name = Tag,
    assets = new[]
    {
        new { name = asset, size = archive.Value.Length, browser_download_url = $"{request.Scheme}://{request.Host}/llama.cpp/download/{Tag}/{asset}" }
    }
}));

app.MapGet("/llama.cpp/download/{tag}/{name}", (string tag, string name) =>
    tag == Tag && name == asset ? Results.File(archive.Value, "application/zip", name) : Results.NotFound());

app.MapGet("/models/{name}", (string name) =>
{
    var path = Path.Combine(AppContext.BaseDirectory, "models", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
