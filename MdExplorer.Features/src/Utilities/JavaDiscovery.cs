namespace MdExplorer.Features.Utilities;

/// <summary>
/// Dove di solito si trova <c>java</c>: JAVA_HOME, il PATH e le cartelle in cui si installano i JDK.
/// </summary>
public static class JavaDiscovery
{
    private static string JavaName => OperatingSystem.IsWindows() ? "java.exe" : "java";

    /// <summary>Il primo candidato che esiste; null se non ce n'è nessuno.</summary>
    public static string DiscoverJavaPath() => EnumerateCandidates().FirstOrDefault();

    /// <summary>
    /// Existing java executables, each once, in this order: JAVA_HOME, the PATH, then the JDK folders
    /// of the system (Linux /usr/lib/jvm, macOS JavaVirtualMachines, Windows Program Files vendors).
    /// </summary>
    public static IEnumerable<string> EnumerateCandidates()
    {
        var found = new List<string>();
        void Add(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path) && !found.Contains(path))
                found.Add(path);
        }

        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
            Add(Path.Combine(javaHome, "bin", JavaName));
        Add(ExecutableProbe.FindOnPath(Environment.GetEnvironmentVariable("PATH"), JavaName));

        var jdkFolders = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                foreach (var vendor in new[] { "Eclipse Adoptium", "Java", "Microsoft", "Zulu", "Amazon Corretto" })
                    jdkFolders.AddRange(Subfolders(Path.Combine(programFiles, vendor)));
        }
        else if (OperatingSystem.IsMacOS())
        {
            jdkFolders.AddRange(Subfolders("/Library/Java/JavaVirtualMachines").Select(d => Path.Combine(d, "Contents", "Home")));
        }
        else
        {
            jdkFolders.AddRange(Subfolders("/usr/lib/jvm"));
        }

        foreach (var folder in jdkFolders)
            Add(Path.Combine(folder, "bin", JavaName));
        return found;
    }

    private static IEnumerable<string> Subfolders(string folder)
        => Directory.Exists(folder) ? Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal) : [];
}
