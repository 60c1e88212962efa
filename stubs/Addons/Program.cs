// Stand-in for the add-on server the code graph installs its add-ons from (CodeGraphOptions.GrammarApiUrl, here
// http://<host>/api/addons): GET {id}/manifest answers {name, version, downloadUrl, size, checksum}, and GET
// {id}/download the zip, whose SHA-256 the checksum is. The add-ons, for this machine (linux-<arch>):
// - grammar-<id>-linux-<arch>: libtree-sitter-<id>.so as stubs/TreeSitter/build-native.sh built it, versioned as
//   the npm package it was built from;
// - clang-linux-<arch>: libclang.so and libClangSharp.so from their NuGet runtime packages, and clang's resource
//   headers (include/) from Debian's libclang-common-<N>-dev, the newest installed whose N is not past libclang's.
// POST {id}/bad-checksum makes the next manifest of that add-on name a checksum that its zip does not have.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var rid = "linux-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
var catalogue = new Dictionary<string, Addon>(StringComparer.OrdinalIgnoreCase);

var grammars = Path.Combine(AppContext.BaseDirectory, "grammars");
var versionsFile = Path.Combine(grammars, "versions.txt");
var versions = (File.Exists(versionsFile) ? File.ReadAllLines(versionsFile) : [])
    .Select(line => line.Split(' ')).Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1]);
foreach (var file in Directory.Exists(grammars) ? Directory.EnumerateFiles(grammars, "libtree-sitter-*.so") : [])
{
    var id = Path.GetFileNameWithoutExtension(file)["libtree-sitter-".Length..];
    catalogue[$"grammar-{id}-{rid}"] = new Addon("tree-sitter grammar " + id, versions.GetValueOrDefault(id), [(Path.GetFileName(file), file)]);
}

var clangVersion = Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LibClangVersion").Value!;
var native = Path.Combine(AppContext.BaseDirectory, "runtimes", rid, "native");
var headers = ClangHeaders(int.Parse(clangVersion.Split('.')[0]));
if (headers != null && File.Exists(Path.Combine(native, "libclang.so")) && File.Exists(Path.Combine(native, "libClangSharp.so")))
{
    var files = new List<(string, string)> { ("libclang.so", Path.Combine(native, "libclang.so")), ("libClangSharp.so", Path.Combine(native, "libClangSharp.so")) };
    files.AddRange(Directory.EnumerateFiles(headers, "*", SearchOption.AllDirectories)
        .Select(f => ("include/" + Path.GetRelativePath(headers, f).Replace('\\', '/'), f)));
    catalogue["clang-" + rid] = new Addon("clang " + clangVersion, clangVersion, files);
}
app.Logger.LogInformation("Add-ons: {Ids}", string.Join(", ", catalogue.Keys));

// Each zip is made once, at its first manifest or download, in zips/ beside this program, emptied at each start.
var zips = Path.Combine(AppContext.BaseDirectory, "zips");
if (Directory.Exists(zips)) Directory.Delete(zips, true);
var made = new ConcurrentDictionary<string, Lazy<Zip>>(StringComparer.OrdinalIgnoreCase);
Zip ZipOf(string id) => made.GetOrAdd(id, _ => new Lazy<Zip>(() =>
{
    Directory.CreateDirectory(zips);
    var path = Path.Combine(zips, id + ".zip");
    using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        foreach (var (name, file) in catalogue[id].Files) zip.CreateEntryFromFile(file, name, CompressionLevel.Fastest);
    using var stream = File.OpenRead(path);
    return new Zip(path, stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
})).Value;

var badChecksum = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
app.MapGet("/api/addons/{id}/manifest", (string id) =>
{
    if (!catalogue.TryGetValue(id, out var addon)) return Results.NotFound();
    var zip = ZipOf(id);
    var checksum = badChecksum.TryRemove(id, out _) ? new string('0', 64) : zip.Checksum;
    return Results.Json(new { name = addon.Name, version = addon.Version, downloadUrl = id + "/download", size = zip.Size, checksum });
});
app.MapGet("/api/addons/{id}/download", (string id) =>
    catalogue.ContainsKey(id) ? Results.File(ZipOf(id).Path, "application/zip", id + ".zip") : Results.NotFound());
app.MapPost("/api/addons/{id}/bad-checksum", (string id) =>
{
    if (!catalogue.ContainsKey(id)) return Results.NotFound();
    badChecksum[id] = true;
    return Results.Ok();
});

app.Run();

// The resource include folder of Debian's newest clang whose major version is not past the given one.
static string? ClangHeaders(int major) =>
    (Directory.Exists("/usr/lib") ? Directory.EnumerateDirectories("/usr/lib", "llvm-*") : [])
        .Select(llvm => (Version: int.TryParse(Path.GetFileName(llvm)["llvm-".Length..], out var v) ? v : 0, Folder: Path.Combine(llvm, "lib", "clang")))
        .Where(c => c.Version > 0 && c.Version <= major && Directory.Exists(c.Folder))
        .OrderByDescending(c => c.Version)
        .SelectMany(c => Directory.EnumerateDirectories(c.Folder).Select(d => Path.Combine(d, "include")))
        .FirstOrDefault(include => File.Exists(Path.Combine(include, "stddef.h")));

record Addon(string Name, string? Version, List<(string Name, string File)> Files);
record Zip(string Path, long Size, string Checksum);
