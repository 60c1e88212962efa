/*
 * Builds a throwaway git repository in its own temporary folder for tests. The constructor
 * initialises it on branch main and commits the given files, and later Commit calls add further
 * commits. Each git command goes through Run, which starts the git executable and returns its
 * output. Manifest only produces YAML text for a template's mde-template.yml.
 */
using System.Diagnostics;

namespace MdExplorer.Tests.Templates;

/// A template repository made with git in a temporary folder: its files on the branch main, one commit.
public sealed class TemplateRepo
{
    /// <summary>
    /// Evaluated once per instance, so every repository gets a fresh, separate folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("mde-template").FullName;

    public TemplateRepo(Dictionary<string, string> files)
    {
        Git("init", "-q", "-b", "main");
        // Runs after init, which has to create the repository before anything can be committed.
        Commit(files, "first");
    }

    public void Commit(Dictionary<string, string> files, string message)
    {
        foreach (var (name, text) in files)
        {
            var full = System.IO.Path.Combine(Path, name);
            // Creates parent folders so that nested names such as ".mde-template/demo/slides.md"
            // can be written.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
        // -A stages new, changed and deleted files alike.
        Git("add", "-A");
        Git("commit", "-q", "-m", message);
    }

    public string Git(params string[] args) => Run(Path, args);

    public static string Run(string folder, params string[] args)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        // The -c settings come before the subcommand, so commits work even where git has no user
        // name or email configured.
        foreach (var a in (string[])["-c", "user.name=Test", "-c", "user.email=test@localhost", .. args]) psi.ArgumentList.Add(a);
        using var git = Process.Start(psi)!;
        var output = git.StandardOutput.ReadToEnd();
        var error = git.StandardError.ReadToEnd();
        git.WaitForExit();
        // Returns standard output on exit code 0; otherwise it throws with the arguments and git's
        // standard error.
        return git.ExitCode == 0 ? output : throw new InvalidOperationException($"git {string.Join(' ', args)}: {error}");
    }

    /// The manifest of the template <paramref name="id"/>, with <paramref name="more"/> YAML lines after the common ones.
    public static string Manifest(string id, string kind, string version, string more = "") => $"""
        mde_template: 1
        id: {id}
        kind: {kind}
        title: Template {id}
        description: The template {id}
        version: {version}
        languages:
          en:
            structure: main
        {more}
        """;
}
