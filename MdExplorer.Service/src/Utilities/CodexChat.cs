namespace MdExplorer.Utilities;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using MdExplorer.Features.Services;
using MdExplorer.Features.Services.AI;
using MdExplorer.Features.Services.AI.Codex;

using MdExplorer.Service;

/// <summary>
/// Wiring and call-back policy of Codex acting as AI assistant: the session starts MdExplorer's MCP server as
/// its tool backend and writes only within its own sandbox (<c>workspace-write</c>). The approval call-back
/// refuses <c>network shell</c> commands and the change of a file in a linked code root (kept through the
/// remote_* tools).
/// </summary>
public static class CodexChat
{
    /// <summary>
    /// Returns null when the MdExplorer.Mcp executable is not found, so callers must handle a
    /// missing server. A blank groups argument starts the server with no arguments at all.
    /// </summary>
    public static CodexMcpServer MdExplorerServer(
        string mcpGroupsArgument,
        IReadOnlyDictionary<string, string>? environment = null,
        IReadOnlyList<string>? disabledTools = null)
    {
        // The executable is looked up relative to the application's base directory, not the
        // current working directory.
        string? mcpExecutable = ProjectsManager.ResolveMcpExecutable(AppDomain.CurrentDomain.BaseDirectory);
        if (mcpExecutable == null)
        {
            Console.WriteLine("[CodexChat] MdExplorer.Mcp non trovato: la sessione Codex parte senza gli strumenti di MdExplorer.");
            return null;
        }

        return new CodexMcpServer
        {
            Name = "mdexplorer",
            Command = mcpExecutable,
            Args = String.IsNullOrWhiteSpace(mcpGroupsArgument) ? Array.Empty<string>() : new[] { "--groups", mcpGroupsArgument },
            Env = environment,
            DisabledTools = disabledTools
        };
    }

    /// <summary>The session call options of one chat: the workspace-write sandbox, MdExplorer's MCP server as
    /// the tool backend when it is found, and the shared approval policy.</summary>
    /// <param name="mcpGroupsArgument">The projects the MCP server may reach.</param>
    public static CodexSessionOptions ChatOptions(string mcpGroupsArgument, IReadOnlyList<string> codeRoots = null, bool webAccess = false)
    {
        CodexMcpServer server = MdExplorerServer(mcpGroupsArgument);
        // A null list of code roots is treated as empty. The roots are also joined into
        // ExtraRootsKey.
        IReadOnlyList<string> roots = codeRoots ?? Array.Empty<string>();
        return new CodexSessionOptions
        {
            Sandbox = CodexSandbox.WorkspaceWrite,
            Approve = ApproveForChat(roots),
            McpServers = server == null ? Array.Empty<CodexMcpServer>() : new[] { server },
            WebSearch = webAccess,
            // Newline, never a path char.
            McpGroups = mcpGroupsArgument ?? String.Empty,
            ExtraRootsKey = String.Join("\n", roots)
        };
    }

    /// <summary>
    /// The policy the call-back applies when a command or a file change comes up.
    /// <para>
    /// Refused outright: <c>network shell</c> (<c>ssh</c>/<c>scp</c>/<c>sftp</c>/<c>rsync</c>) — files of remote
    /// roots are read and changed with MdExplorer's remote_* tools.
    /// </para>
    /// <para>
    /// A file change in a file of a linked code root is refused too: remote_edit/remote_write keep its original
    /// for the review. Everything else is passed through.
    /// </para>
    /// </summary>
    public static Func<CodexApprovalRequest, CodexApprovalDecision> ApproveForChat(IReadOnlyList<string> codeRoots)
    {
        // Roots are normalised once, when the policy is built. Blank entries are dropped and each
        // root gets a trailing separator.
        List<string> roots = (codeRoots ?? Array.Empty<string>())
            .Where(r => !String.IsNullOrWhiteSpace(r))
            .Select(FullDirectory)
            .ToList();

        return request =>
        {
            // The remote-copy check runs only for command requests. A file change is never tested
            // against it.
            if (request.Kind == "command" && RemoteCopyShellRules.IsRemoteCopy(request.Command))
            {
                return CodexApprovalDecision.No(UiText.Say(
                    "ssh/scp/sftp/rsync non si usano: i file delle radici remote si leggono e si cambiano con gli strumenti remote_* di MdExplorer.",
                    "ssh/scp/sftp/rsync are not used: files of remote roots are read and changed with MdExplorer's remote_* tools."));
            }

            if (request.Kind == "fileChange")
            {
                // One path inside any root refuses the whole change. A change with no paths
                // passes.
                string hit = request.Paths.FirstOrDefault(p => roots.Any(root => IsInside(p, root)));
                if (hit != null)
                {
                    return CodexApprovalDecision.No(UiText.Say(
                        $"{hit} sta in una radice di codice collegata: si cambia con remote_edit o remote_write, che ne tengono l'originale per la revisione.",
                        $"{hit} is in a linked code root: change it with remote_edit or remote_write, which keep its original for the review."));
                }
            }

            return CodexApprovalDecision.Yes;
        };
    }

    /// <summary>
    /// Paths compare case-insensitively only on Windows.
    /// </summary>
    private static StringComparison OrdinalPath =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string FullDirectory(string path)
    {
        string full = Path.GetFullPath(path);
        // Prefix-matching a root that does not end in the separator would let it match a similarly named
        // sibling directory.
        return full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
    }

    private static bool IsInside(string path, string directory)
    {
        // A relative path resolves against the process's current directory. A path that
        // GetFullPath cannot resolve counts as outside every root. With root "/repo/app/",
        // "/repo/app2/x" is outside.
        try { return Path.GetFullPath(path).StartsWith(directory, OrdinalPath); }
        catch (Exception) { return false; }
    }
}
