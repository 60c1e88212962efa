namespace MdExplorer.Utilities;

/// <summary>
/// Where a project keeps MDE's own assets: its prompts sit in the prompts folder of the project's engine
/// (<see cref="HarnessLayout.PromptsFolder"/>), as <c>&lt;name&gt;.md</c>. The program carries each one
/// (<c>Resources/mde-prompts</c>) and writes it into a project that lacks it, where the project may then change it.
/// </summary>
public static class MdeAssetResolver
{
    private const string Resources = "MdExplorer.Service.mde-prompts/";

    /// <summary>The full path of the prompt <paramref name="name"/> in the project, written there first when the
    /// project lacks it. A project with no engine, or a name the program does not carry, is a
    /// <see cref="FileNotFoundException"/>.</summary>
    public static string PromptFullPath(string projectPath, string name)
    {
        var target = HarnessSettings.Read(projectPath) is { } t && t != HarnessTarget.None ? t
            : throw new FileNotFoundException(MdExplorer.Features.Services.UiText.Say(
                $"il progetto non ha un motore (harness: target nel .development.yml), né quindi la cartella del prompt {name}",
                $"the project has no engine (harness: target in .development.yml), hence no folder for the prompt {name}"));
        var path = Path.Combine(projectPath, HarnessLayout.For(target).PromptsFolder.Replace('/', Path.DirectorySeparatorChar), name + ".md");
        if (File.Exists(path)) return path;
        using var carried = typeof(MdeAssetResolver).Assembly.GetManifestResourceStream(Resources + name + ".md")
            ?? throw new FileNotFoundException(MdExplorer.Features.Services.UiText.Say(
                $"MdExplorer non ha il prompt {name}", $"MdExplorer has no prompt {name}"), path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var output = File.Create(path))
            carried.CopyTo(output);
        MdeRepoWriter.NotifyWritten(path, new MdeWhy($"prompt {name} di MDE installato", $"MDE's prompt {name} installed"));
        return path;
    }
}
