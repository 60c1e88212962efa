namespace MdExplorer.Features.Diagnostics;

/// <summary>Name and path of an analysed file.</summary>
public sealed record DiagnosticsFindingFile(string Name, string Path);
