using MdExplorer.Service.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace MdExplorer.Utilities;

/// <summary>Why MDE wrote a file of the repository, in both languages, with an optional note for
/// the notice.</summary>
public sealed record MdeWhy(string It, string En, string? NoteIt = null, string? NoteEn = null)
{
    public static readonly MdeWhy Generic = new("file di MDE aggiornato", "MDE file updated");
}

/// <summary>
/// The one place MDE's writes of repository files go through: each write is announced on
/// <see cref="Written"/> with its reason, so the auto-commit can take it.
/// </summary>
public static class MdeRepoWriter
{
    /// <summary>The schema generation the written <c>.development.yml</c> declares in its head.</summary>
    public const int DevelopmentSchemaVersion = 8;

    /// <summary>The full path written and why.</summary>
    public static event Action<string, MdeWhy>? Written;

    private static readonly ISerializer Yaml = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull | DefaultValuesHandling.OmitEmptyCollections)
        .Build();

    public static string SerializeDevelopmentConfig(DevelopmentConfig config)
        => $"# mde-schema: {DevelopmentSchemaVersion}\n" + Yaml.Serialize(config).Replace("\r\n", "\n");

    public static void WriteDevelopmentConfig(string path, DevelopmentConfig config, MdeWhy why)
        => WriteIfChanged(path, SerializeDevelopmentConfig(config), why);

    /// <summary>Writes the text unless the file already holds it; true when it wrote.</summary>
    public static bool WriteIfChanged(string path, string text, MdeWhy why)
    {
        if (File.Exists(path) && File.ReadAllText(path) == text) return false;
        File.WriteAllText(path, text);
        NotifyWritten(path, why);
        return true;
    }

    /// <summary>Announces a write made elsewhere (a file copied, a folder filled).</summary>
    public static void NotifyWritten(string path, MdeWhy why) => Written?.Invoke(Path.GetFullPath(path), why);
}

/// <summary>The files of a repository that belong to MDE: it commits them itself.</summary>
public static class MdeOwnedFiles
{
    /// <summary>The names MDE owns in any folder of a repository.</summary>
    public static readonly IReadOnlyList<string> Names = [DevelopmentConfigFile.FileName];

    /// <summary>The owned name in <paramref name="folder"/> that is <paramref name="fullPath"/>, or null.</summary>
    public static string? Find(string folder, string fullPath)
        => Names.FirstOrDefault(n => string.Equals(Path.Combine(folder, n), Path.GetFullPath(fullPath), StringComparison.OrdinalIgnoreCase));

    /// <summary>An agent asset MDE writes (project-relative, '/' separated): a name with the reserved prefix
    /// under a folder the engines read, as <see cref="MdExplorer.Features.Services.GitIgnore.MdeHarnessAssets"/> says.</summary>
    public static bool IsMdeAsset(string relativePath)
    {
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2
            && MdExplorer.Features.Services.GitIgnore.MdeHarnessAssets.HarnessRoots.Contains(parts[0], StringComparer.OrdinalIgnoreCase)
            && parts.Skip(1).Any(p => p.StartsWith("mde-", StringComparison.OrdinalIgnoreCase));
    }
}
