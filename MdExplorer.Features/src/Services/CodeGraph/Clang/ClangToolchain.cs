using System.Collections.Concurrent;
using System.IO.Compression;
using MdExplorer.Features.Services.CodeGraph.Grammars;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>
/// The Clang toolchain itself: pinned version and file names.
/// Kept apart from the store and the downloader so it can be looked at
/// and tested without a disk or a network.
/// </summary>
public static class ClangToolchain
{
    /// <summary>
    /// The one compiler version MdExplorer is built and tested against: the libclang that the ClangSharp
    /// binding of this build (21.1.8.3, whose libClangSharp links libclang.so.21.1) is made for.
    /// </summary>
    public const string Version = "21.1.8";

    /// <summary>Environment variable pointing at an already installed Clang.</summary>
    public const string HomeVariable = "MDE_CLANG_HOME";

    /// <summary>Folder holding the compiler's own headers.</summary>
    public const string IncludeFolder = "include";

    /// <summary>Present in every Clang resource directory, never in anything unrelated.</summary>
    public const string ProbeHeader = "stddef.h";

    /// <summary>The marker written by the download, recording what it installed.</summary>
    public const string MarkerFile = "clang.json";

    /// <summary>The add-on id for a platform, matching what the server serves.</summary>
    public static string AddonId(string rid) => "clang-" + rid;

    /// <summary>The file name of libclang itself for a platform.</summary>
    public static string LibClangFile(string rid) => Native(rid, "libclang");

    /// <summary>The file name of libClangSharp for a platform.</summary>
    public static string LibClangSharpFile(string rid) => Native(rid, "libClangSharp");

    /// <summary>
    /// Chosen by runtime identifier prefix, case-insensitively: "win-x64" gives "libclang.dll",
    /// "osx-arm64" gives "libclang.dylib", and any other prefix, such as "linux-x64", gives
    /// "libclang.so".
    /// </summary>
    private static string Native(string rid, string name)
        => rid.StartsWith("win", StringComparison.OrdinalIgnoreCase) ? name + ".dll"
         : rid.StartsWith("osx", StringComparison.OrdinalIgnoreCase) ? name + ".dylib"
         : name + ".so";

    /// <summary>The size to show before downloading, in megabytes.</summary>
    public static int ApproxDownloadMb(string rid)
        => rid.StartsWith("win", StringComparison.OrdinalIgnoreCase) ? 40 : 85;
}

/// <summary>What is installed, as last written by the download.</summary>
public sealed class InstalledClang
{
    /// <summary>
    /// The marker stores only Version, Checksum and InstalledAt. Home and FromVariable are filled
    /// in when the record is read back.
    /// </summary>
    public string Version { get; set; }
    public string Checksum { get; set; }
    /// <summary>
    /// Round-trip UTC text. It stays null for a Clang named by the environment variable.
    /// </summary>
    public string InstalledAt { get; set; }
    public string Home { get; set; }
    public bool FromVariable { get; set; }
}
