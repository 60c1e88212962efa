namespace MdExplorer.Service.Models;

/// <summary>
/// The project's <c>.development.yml</c>: what the project says about its folders and code, shared
/// through its repository. Keys are the camelCase names of the properties. Each area adds its
/// section in a file of its own.
/// </summary>
public partial class DevelopmentConfig
{
    /// <summary>The project's folders that say something of themselves (a program, its languages).</summary>
    public List<DevelopmentFolder> Folders { get; set; } = new();

    /// <summary>The code outside the project, named by alias (<c>@alias/…</c>).</summary>
    public List<CodeRootConfig>? CodeRoots { get; set; }

    /// <summary>The seed files of the code graph and what their closure leaves out or takes in.</summary>
    public List<CodeSeedConfig>? Seeds { get; set; }
}

/// <summary>A folder of the project, by its path relative to the project.</summary>
public class DevelopmentFolder
{
    public string Path { get; set; }
    public List<string>? Tags { get; set; }
    public FolderCodeGraphConfig? CodeGraph { get; set; }
}

/// <summary>How the code graph treats a folder: its languages, and whether its symbols are
/// described for all or on demand.</summary>
public class FolderCodeGraphConfig
{
    public List<string> Languages { get; set; } = new();
    public string? Describe { get; set; }
}

/// <summary>An external code root: a repository (and a subfolder of it) that each machine links
/// to its own clone.</summary>
public class CodeRootConfig
{
    public string Alias { get; set; }
    public string? Repository { get; set; }
    public string? Subpath { get; set; }
    public List<string>? Tags { get; set; }
    public FolderCodeGraphConfig? CodeGraph { get; set; }
    public List<CodeRootProgramConfig>? Programs { get; set; }
    public List<CodeRootEncodingRule>? Encodings { get; set; }
}

/// <summary>A folder of a code root marked as a program of its own.</summary>
public class CodeRootProgramConfig
{
    public string Path { get; set; }
    public FolderCodeGraphConfig? CodeGraph { get; set; }
}

/// <summary>The encoding the files with these extensions are read and written in.</summary>
public class CodeRootEncodingRule
{
    public List<string> Extensions { get; set; } = new();
    public string Encoding { get; set; }
}

/// <summary>A seed of the code graph: a file whose closure is analysed.</summary>
public class CodeSeedConfig
{
    public string Path { get; set; }
    public List<string>? Pruned { get; set; }
    public List<string>? Included { get; set; }
}
