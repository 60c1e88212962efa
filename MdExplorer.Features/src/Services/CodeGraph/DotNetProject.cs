using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Un progetto .NET letto dal suo file: SDK-style (`<Project Sdk>`), legacy
/// (`ToolsVersion`/`DefaultTargets`) e VisualStudioProject di Visual Studio .NET 2002/2003.
/// </summary>
public sealed class DotNetProject
{
  public required string File { get; init; }
  public string Directory => Path.GetDirectoryName(File)!;
  public string? RootNamespace { get; init; }
  public string? MyType { get; init; }
  /// <summary>
  ///  I sorgenti che il progetto elenca (`Compile`); null se l'elenco manca,
  ///  nei progetti SDK-style o con caratteri jolly.
  /// </summary>
  public System.Collections.Generic.IReadOnlySet<string>? CompiledFiles { get; init; }
  public bool? OptionStrict { get; init; }
  public bool? OptionInfer { get; init; }
  public bool? OptionExplicit { get; init; }
  public string AssemblyName { get; init; }
  /// <summary>
  /// When AssemblyName is blank, `src/App.vbproj` yields `App`.
  /// </summary>
  public string EffectiveAssemblyName => !string.IsNullOrWhiteSpace(AssemblyName)
    ? AssemblyName
    : Path.GetFileNameWithoutExtension(File);
  public string? FrameworkVersion { get; init; }
  public bool IsNetFramework => FrameworkVersion != null;
  public System.Collections.Generic.IReadOnlyList<string> Imports { get; init; } = System.Array.Empty<string>();
  public System.Collections.Generic.IReadOnlyList<string> Libraries { get; init; } = System.Array.Empty<string>();
  /// <summary>
  ///  Le `HintPath` delle librerie dichiarate il cui file non c'è.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<string> MissingLibraries { get; init; } = System.Array.Empty<string>();
  public string ProjectGuid { get; init; }
  /// <summary>
  ///  Progetti a cui questo fa riferimento: le dipendenze della soluzione.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<string> ProjectReferences { get; init; } = System.Array.Empty<string>();
  /// <summary>
  ///  GUID e nome dei progetti a cui un VisualStudioProject fa riferimento.
  /// </summary>
  public System.Collections.Generic.IReadOnlyList<(string Project, string Hint)> ProjectReferenceGuids { get; init; } = System.Array.Empty<(string, string)>();

  public static DotNetProject Load(string path)
  {
    System.Xml.Linq.XDocument doc;
    try
    {
      doc = System.Xml.Linq.XDocument.Load(path);
    }
    catch (System.Exception ex) when (ex is System.Xml.XmlException or IOException or System.UnauthorizedAccessException)
    {
      throw new InvalidDataException(UiText.Say(
        $"{path}: il file di progetto non si legge ({ex.Message})",
        $"{path}: the project file cannot be read ({ex.Message})"), ex);
    }
    var dir = Path.GetDirectoryName(path)!;
    if (doc.Root?.Name.LocalName == "VisualStudioProject")
      return LoadVisualStudio7(path, doc,
        relative => Path.GetFullPath(Path.Combine(dir, relative.Replace('\\', Path.DirectorySeparatorChar))));
    string full(string relative) =>
      Path.GetFullPath(Path.Combine(dir, relative.Replace('\\', Path.DirectorySeparatorChar)));

    // Only direct children of a PropertyGroup count. The first non-empty one in document order
    // wins, whatever its `Condition` says.
    string? value(string name) => doc.Descendants()
      .Where(e => e.Name.LocalName == name && e.Parent?.Name.LocalName == "PropertyGroup")
      .Select(e => e.Value?.Trim())
      .FirstOrDefault(v => !string.IsNullOrEmpty(v));
    // `On` or `true`, in any case, gives true; any other non-empty text gives false; absence gives
    // null.
    bool? Switch(string name) { var raw = value(name); return raw == null ? null : On(raw); }

    // HintPaths holding `$(` are dropped because the property cannot be expanded here. Backslashes
    // become the local separator before resolving against the project folder.
    var declared = doc.Descendants()
      .Where(e => e.Name.LocalName == "HintPath")
      .Select(e => e.Value?.Trim())
      .Where(v => !string.IsNullOrEmpty(v) && !v.Contains("$(")).Select(full)
      .Where(h => !IsFrameworkLibrary(h))
      .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    // Either `<Project Sdk="...">` or an `<Sdk>` element anywhere marks the project as SDK-style.
    bool sdk = doc.Root?.Attribute("Sdk") != null
      || doc.Descendants().Any(e => e.Name.LocalName == "Sdk");
    var compiled = doc.Descendants()
      .Where(e => e.Name.LocalName == "Compile" && e.Parent?.Name.LocalName == "ItemGroup")
      .SelectMany(e => (e.Attribute("Include")?.Value ?? string.Empty)
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();
    // The list is kept only when it is exact: not SDK-style, at least one entry, no wildcard or
    // unexpanded property. Otherwise it is null.
    HashSet<string>? compiledFiles = !sdk && compiled.Count > 0
      && !compiled.Any(i => i.Contains('*') || i.Contains('?') || i.Contains("$("))
      ? new HashSet<string>(compiled.Select(full), StringComparer.OrdinalIgnoreCase) : null;
    return new DotNetProject
    {
      File = path,
      CompiledFiles = compiledFiles,
      RootNamespace = value("RootNamespace"),
      AssemblyName = value("AssemblyName"),
      Imports = doc.Descendants()
        .Where(e => e.Name.LocalName == "Import" && e.Parent?.Name.LocalName == "ItemGroup")
        .Select(e => e.Attribute("Include")?.Value?.Trim()).Where(v => !string.IsNullOrEmpty(v))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
      MyType = value("MyType"),
      OptionStrict = Switch("OptionStrict"),
      OptionInfer = Switch("OptionInfer"),
      OptionExplicit = Switch("OptionExplicit"),
      FrameworkVersion = NetFrameworkVersion(value("TargetFrameworkVersion"),
        value("TargetFramework") ?? value("TargetFrameworks")),
      Libraries = declared.Where(System.IO.File.Exists).ToList(),
      MissingLibraries = declared.Where(h => !System.IO.File.Exists(h)).ToList(),
      ProjectReferences = doc.Descendants()
        .Where(e => e.Name.LocalName == "ProjectReference")
        .Select(e => e.Attribute("Include")?.Value?.Trim())
        .Where(v => !string.IsNullOrEmpty(v) && !v.Contains("$(")).Select(full)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
    };
  }

  private static bool On(string v) => v.Equals("On", StringComparison.OrdinalIgnoreCase)
    || v.Equals("true", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  ///  Vero se il percorso passa per `Microsoft.NET/Framework` o `Microsoft.NET/Framework64`:
  ///  il .NET Framework stesso, che per la navigazione non è una libreria del progetto.
  /// </summary>
  internal static bool IsFrameworkLibrary(string fullPath)
  {
    // Splitting on both separators handles either path style. For example,
    // `C:\Windows\Microsoft.NET\Framework64\v4.0.30319\System.dll` returns true.
    var parts = fullPath.Split('\\', '/');
    for (var i = 0; i + 1 < parts.Length; i++)
      if (parts[i].Equals("Microsoft.NET", StringComparison.OrdinalIgnoreCase)
        && (parts[i + 1].Equals("Framework", StringComparison.OrdinalIgnoreCase)
          || parts[i + 1].Equals("Framework64", StringComparison.OrdinalIgnoreCase)))
        return true;
    return false;
  }

  /// <summary>
  ///  I progetti di Visual Studio .NET 2002/2003 (VisualStudioProject): niente MSBuild,
  ///  il formato nativo è l'XML di Visual Studio (7.0 / 7.10), in cui maiuscole e
  ///  minuscole dei nomi non contano e i valori si leggono come attributi.
  /// </summary>
  private static DotNetProject LoadVisualStudio7(string path, System.Xml.Linq.XDocument doc,
    System.Func<string, string> full)
  {
    // The language element is simply the first child of the root, whatever its name. Root is
    // non-null here because the caller matched its name.
    var config = doc.Root.Elements().FirstOrDefault()
      ?? throw new InvalidDataException(UiText.Say(
        $"{path}: VisualStudioProject senza l'elemento del linguaggio (VisualBasic, CSHARP)",
        $"{path}: VisualStudioProject without the language element (VisualBasic, CSHARP)"));
    static bool Named(System.Xml.Linq.XElement e, string name) =>
      e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase);
    // A null element, such as a missing Build or Settings, gives null. An empty or whitespace-only
    // attribute counts as absent.
    static string attribute(System.Xml.Linq.XElement e, string name) =>
      e?.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?.Value?.Trim() is { Length: > 0 } v ? v : null;

    var build = config.Elements().FirstOrDefault(e => Named(e, "Build"));
    var settings = build?.Elements().FirstOrDefault(e => Named(e, "Settings"));
    var referenceElements = build?.Elements().Where(e => Named(e, "References"))
      .SelectMany(e => e.Elements().Where(r => Named(r, "Reference")))
      .ToList() ?? new System.Collections.Generic.List<System.Xml.Linq.XElement>();
    bool? Switch(string name)
    {
      var raw = attribute(settings, name);
      return raw == null ? null : On(raw);
    }
    // References carrying a `Project` attribute are project references and go to
    // `ProjectReferenceGuids`. Only the others contribute a HintPath.
    var declared = referenceElements
      .Where(r => attribute(r, "Project") == null)
      .Select(r => attribute(r, "HintPath")).Where(h => h != null).Select(full)
      .Where(h => !IsFrameworkLibrary(h))
      .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // La versione del target si legge dalla versione del prodotto che l'ha scritto
    // (7.0.xxxx 2002, 7.1x 2003): ogni altra versione non si legge.
    var productVersion = attribute(config, "ProductVersion");
    // `7.0` or `7.0.9466` map to `1.0`; `7.10.3077` starts with `7.1` and maps to `1.1`. A missing
    // ProductVersion also ends in the exception below.
    var frameworkVersion = productVersion == null ? null
      : productVersion.StartsWith("7.0.", StringComparison.Ordinal) || productVersion == "7.0" ? "1.0"
      : productVersion.StartsWith("7.1", StringComparison.Ordinal) ? "1.1"
      : null;
    if (frameworkVersion == null)
      throw new InvalidDataException(UiText.Say(
        $"{path}: VisualStudioProject con ProductVersion '{productVersion}': "
        + "si leggono Visual Studio .NET 2002 (7.0) e 2003 (7.10)",
        $"{path}: VisualStudioProject with ProductVersion '{productVersion}': "
        + "Visual Studio .NET 2002 (7.0) and 2003 (7.10) are read"));

    // Solo i file con `BuildAction=Compile` sono sorgenti compilati.
    var compiled = config.Elements().Where(e => Named(e, "Files")).SelectMany(f => f.Elements())
      .Where(e => Named(e, "Include")).SelectMany(i => i.Elements()).Where(e => Named(e, "File"))
      .Where(f => string.Equals(attribute(f, "BuildAction"), "Compile", StringComparison.OrdinalIgnoreCase))
      .Select(f => attribute(f, "RelPath")).Where(r => r != null).ToList();
    return new DotNetProject
    {
      File = path,
      CompiledFiles = compiled.Count == 0 ? null
        : new HashSet<string>(compiled.Select(full), StringComparer.OrdinalIgnoreCase),
      RootNamespace = attribute(settings, "RootNamespace"),
      AssemblyName = attribute(settings, "AssemblyName"),
      Imports = build?.Elements().Where(e => Named(e, "Imports"))
        .SelectMany(e => e.Elements().Where(i => Named(i, "Import")))
        .Select(i => attribute(i, "Namespace")).Where(v => v != null)
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new System.Collections.Generic.List<string>(),
      OptionStrict = Switch("OptionStrict"),
      OptionExplicit = Switch("OptionExplicit"),
      OptionInfer = false,
      FrameworkVersion = frameworkVersion,
      Libraries = declared.Where(System.IO.File.Exists).ToList(),
      MissingLibraries = declared.Where(h => !System.IO.File.Exists(h)).ToList(),
      ProjectGuid = NormalGuid(attribute(config, "ProjectGuid")),
      ProjectReferenceGuids = referenceElements
        .Where(r => attribute(r, "Project") != null)
        .Select(r => (NormalGuid(attribute(r, "Project")), attribute(r, "Name") ?? attribute(r, "Project")))
        .Distinct().ToList(),
    };
  }

  /// <summary>
  ///  GUID normalizzato per il confronto: senza spazi né graffe, in maiuscolo.
  /// </summary>
  internal static string NormalGuid(string guid)
  {
    // A null input returns null. `{ab12-...}` and `AB12-...` normalize to the same string.
    return guid?.Trim().Trim('{', '}').ToUpperInvariant();
  }

  /// <summary>
  ///  Versione del .NET Framework del progetto (`4.8`, `4.7.2`):
  ///  `TargetFrameworkVersion` è la guida dei progetti legacy (`v4.7.2`),
  ///  `TargetFramework(s)` quella del SDK (`net48;net472`). Null se il progetto non
  ///  è .NET Framework, anche quando il valore non è leggibile.
  /// </summary>
  internal static string NetFrameworkVersion(string targetFrameworkVersion, string targetFramework)
  {
    // When `TargetFrameworkVersion` is present it decides alone: an unreadable value returns null
    // without consulting `TargetFramework(s)`.
    if (!string.IsNullOrWhiteSpace(targetFrameworkVersion))
    {
      var numbers = targetFrameworkVersion.Trim().TrimStart('v', 'V');
      // `Version.TryParse` needs at least two parts, so `v4.7.2` gives `4.7.2` but `v4` or
      // `$(Ver)` gives null.
      return System.Version.TryParse(numbers, out _) ? numbers : null;
    }
    foreach (var target in (targetFramework ?? string.Empty)
      .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      // Entries not starting with `net` are skipped, so the first .NET Framework entry wins:
      // `netstandard2.0;net472;net48` gives `4.7.2`.
      if (!target.StartsWith("net", StringComparison.OrdinalIgnoreCase)) continue;
      var numbers = target[3..];
      // The length bound skips `net5`, `net10.0` and names like `netstandard2.0`; `net8.0` passes
      // it but fails the all-digit test below because of the dot.
      if (numbers.Length is < 2 or > 3) continue;
      // `net481` è `4.8.1` e `net48` è `4.8`: una cifra per parte della versione.
      if (numbers.All(char.IsDigit)) return string.Join(".", numbers.Select(c => c.ToString()));
    }
    return null;
  }
}
