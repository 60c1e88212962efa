namespace MdExplorer.Utilities;

/// <summary>
/// MDE's own skill catalogs, compiled into the program (<c>mde-skills/base/</c> always, <c>mde-skills/city/</c>
/// with the agent city), installed into an engine's skills folder of a project.
/// </summary>
public static class MdeSkillUpdater
{
    private const string Resources = "MdExplorer.Service.mde-skills/";

    /// <summary>Writes the catalogs' files that the project lacks, or all of them with <paramref name="replace"/>;
    /// gives the files written, project-relative.</summary>
    public static List<string> EnsureCatalogsInstalled(string projectPath, HarnessLayout layout, bool replace, bool agentCity)
    {
        var written = new List<string>();
        var code = typeof(MdeSkillUpdater).Assembly;
        foreach (var resource in code.GetManifestResourceNames())
        {
            var name = resource.Replace('\\', '/');
            if (!name.StartsWith(Resources, StringComparison.Ordinal)) continue;
            var rest = name[Resources.Length..];
            var catalog = rest[..rest.IndexOf('/')];
            if (catalog != "base" && !(catalog == "city" && agentCity)) continue;
            var relative = layout.SkillsFolder + "/" + rest[(catalog.Length + 1)..];
            var target = Path.Combine(projectPath, relative.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(target) && !replace) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (var stream = code.GetManifestResourceStream(resource)!)
            using (var output = File.Create(target))
                stream.CopyTo(output);
            MdeRepoWriter.NotifyWritten(target, new MdeWhy("skill di MDE installate", "MDE's skills installed"));
            written.Add(relative);
        }
        return written;
    }
}
