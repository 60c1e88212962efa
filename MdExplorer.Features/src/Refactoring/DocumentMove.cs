namespace MdExplorer.Features.Refactoring;

/// <summary>
/// A single candidate file move inside a folder cluster relocation.
/// IsFolder flags a folder move.
/// </summary>
public sealed record DocumentMove(string From, string To, bool IsFolder);
