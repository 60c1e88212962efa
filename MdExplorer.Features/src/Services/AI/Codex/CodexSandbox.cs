namespace MdExplorer.Features.Services.AI.Codex;

/// <summary>Il recinto della shell di Codex in una sessione.</summary>
public enum CodexSandbox
{
    ReadOnly,
    WorkspaceWrite,
    FullAccess,
}
