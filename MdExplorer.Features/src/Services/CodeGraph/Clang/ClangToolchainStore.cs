using System.IO.Compression;
using System.Text.Json;
using MdExplorer.Features.Services.CodeGraph.Grammars;

namespace MdExplorer.Features.Services.CodeGraph.Clang;

/// <summary>
/// Where the Clang toolchain lives and what is installed there. Pure disk logic:
/// no HTTP, no logger, so install / locate / remove is testable against a temp folder.
/// </summary>
/// <remarks>
/// Two sources. Download puts the libraries under
/// <c>{AppData}/clang/{rid}/{version}/</c>. <see cref="ClangToolchain.HomeVariable"/>
/// names a Clang the host installed itself, and takes precedence when set.
/// </remarks>
public sealed class ClangToolchainStore
{
    private readonly string _root;
    private readonly Func<string> _variable;

    public ClangToolchainStore(string appDataPath)
        : this(appDataPath, () => Environment.GetEnvironmentVariable(ClangToolchain.HomeVariable)) { }

    /// <summary>
    /// This is fixed when the store is built. With the pinned version, DownloadHome for "linux-x64"
    /// is {appData}/clang/linux-x64/21.1.8.
    /// </summary>
    public string Rid { get; } = GrammarCatalog.CurrentRid();

    /// <summary>A test seam for the variable, which cannot be set without leaking state between tests.</summary>
    public ClangToolchainStore(string appDataPath, Func<string> variable)
    {
        if (string.IsNullOrWhiteSpace(appDataPath)) throw new ArgumentException("appDataPath is required", nameof(appDataPath));
        _root = Path.Combine(appDataPath, "clang");
        // A null delegate means the variable is never consulted, so only the download counts.
        _variable = variable ?? (() => null);
    }

    /// <summary>What <c>MDE_CLANG_HOME</c> points at, or null when it is not set.</summary>
    private string VariableHome
    {
        get
        {
            var raw = _variable();
            // A value that is only whitespace counts as unset. Trimming keeps stray spaces out of
            // the paths built from it.
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
    }

    /// <summary>Where a downloaded toolchain goes, regardless of what is installed right now.</summary>
    public string DownloadHome => Path.Combine(_root, Rid, ClangToolchain.Version);

    /// <summary>
    /// The folder whose bin and lib MdExplorer recognises as Clang: the
    /// environment variable first, then the download.
    /// </summary>
    public string Home => VariableHome ?? DownloadHome;

    public string LibClangPath => Path.Combine(Home, ClangToolchain.LibClangFile(Rid));
    public string LibClangSharpPath => Path.Combine(Home, ClangToolchain.LibClangSharpFile(Rid));

    /// <summary>The resource directory passed to libclang, containing the include folder for the version the library expects.</summary>
    public string ResourceDir => Home;

    private string MarkerPath => Path.Combine(DownloadHome, ClangToolchain.MarkerFile);

    /// <summary>What is wrong, naming the file, or null when the toolchain is complete.</summary>
    public string Missing()
    {
        // The marker is what ties a download to this version, so without it we do
        // not know what version the loose files are, even if they all exist.
        if (VariableHome == null && !File.Exists(MarkerPath))
            return UiText.Say("compilatore C/C++ non scaricato", "C/C++ compiler not downloaded");
        // These are checked for the variable home too: both libraries and include/stddef.h must
        // sit directly under Home.
        foreach (var required in new[] { LibClangPath, LibClangSharpPath, Path.Combine(Home, ClangToolchain.IncludeFolder, ClangToolchain.ProbeHeader) })
            if (!File.Exists(required)) return UiText.Say("manca " + required, required + " is missing");
        return null;
    }

    public bool IsInstalled => Missing() == null;

    /// <summary>
    /// The install's own record, or null when nothing is installed. A download writes
    /// <c>clang.json</c>; a Clang named by the environment variable has none, so the
    /// record is made from the version this build supports.
    /// </summary>
    public InstalledClang Installed()
    {
        if (!IsInstalled) return null;
        // When the variable is set, any marker under DownloadHome is ignored, even if a download
        // exists.
        if (VariableHome != null) return new InstalledClang { Version = ClangToolchain.Version, Home = Home, FromVariable = true };
        try
        {
            // If the marker is not valid JSON, the record falls back to the pinned version. Read
            // errors other than JSON errors still propagate. Home is always overwritten because
            // the marker never stores it.
            var fromDisk = JsonSerializer.Deserialize<InstalledClang>(File.ReadAllText(MarkerPath));
            if (fromDisk != null) { fromDisk.Home = Home; return fromDisk; }
        }
        catch (JsonException) { }
        return new InstalledClang { Version = ClangToolchain.Version, Home = Home };
    }

    /// <summary>
    /// Unpack a downloaded add-on into <see cref="DownloadHome"/>, replacing what was there,
    /// and write the marker. Refuses another version, an entry leaving the folder, and a
    /// zip that lacks a required file.
    /// </summary>
    public InstalledClang InstallFromZip(string zipPath, string version, string checksum)
    {
        // This check runs before anything is deleted, so a mismatched add-on leaves the current
        // install untouched.
        if (!string.Equals(version, ClangToolchain.Version, StringComparison.Ordinal))
            throw new InvalidOperationException(UiText.Say(
                $"L'add-on del compilatore è della versione {version}, questo MdExplorer vuole la {ClangToolchain.Version}: non installato.",
                $"The compiler add-on is version {version}, this MdExplorer needs {ClangToolchain.Version}: not installed."));

        var home = DownloadHome;
        // The old install is wiped first. If a later entry fails the path check, the folder is
        // left without a marker, and Missing then reports it as not downloaded.
        if (Directory.Exists(home)) Directory.Delete(home, true);
        Directory.CreateDirectory(home);
        // The trailing separator stops a sibling folder such as ".../23.1.5x" from passing the
        // prefix test.
        var root = Path.GetFullPath(home) + Path.DirectorySeparatorChar;

        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in zip.Entries)
            {
                // Directory entries are skipped. Folders are created from each file's own path
                // below.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                // GetFullPath resolves ".." segments before the containment check.
                var target = Path.GetFullPath(Path.Combine(home, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new InvalidOperationException(UiText.Say(
                        "Lo zip del compilatore ha un percorso che esce dalla cartella: " + entry.FullName,
                        "The compiler zip has a path leaving the folder: " + entry.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target, true);
            }
        }

        // This is the same required set as Missing, taken relative to the download folder.
        var absent = new[] { ClangToolchain.LibClangFile(Rid), ClangToolchain.LibClangSharpFile(Rid), ClangToolchain.IncludeFolder + "/" + ClangToolchain.ProbeHeader }
            .Where(f => !File.Exists(Path.Combine(home, f.Replace('/', Path.DirectorySeparatorChar))))
            .ToList();
        if (absent.Count > 0)
        {
            // The folder is dropped so a partial unpack can never look installed.
            Directory.Delete(home, true);
            throw new InvalidOperationException(UiText.Say(
                "Lo zip del compilatore non contiene " + string.Join(", ", absent) + ": non installato.",
                "The compiler zip does not contain " + string.Join(", ", absent) + ": not installed."));
        }

        var installed = new InstalledClang { Version = version, Checksum = checksum, InstalledAt = DateTime.UtcNow.ToString("o"), Home = home };
        // The marker is written last, only after every check has passed, because its presence is
        // what marks a download as installed.
        File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new { installed.Version, installed.Checksum, installed.InstalledAt }));
        return installed;
    }

    /// <summary>Remove the downloaded toolchain. Idempotent.</summary>
    public void Remove()
    {
        // Only the download folder is touched. While the variable names a complete Clang,
        // IsInstalled stays true.
        if (Directory.Exists(DownloadHome)) Directory.Delete(DownloadHome, true);
    }
}
