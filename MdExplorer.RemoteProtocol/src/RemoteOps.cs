/*
 * String constants naming each op a request may carry. The dispatcher's switch matches these
 * values as literals, and any other op fails as unsupported.
 */
namespace MdExplorer.RemoteProtocol;

/// <summary>Remote mode operations.</summary>
public static class RemoteOps
{
    public const string List = "list";
    public const string Stat = "stat";
    public const string Read = "read";
    public const string Write = "write";
    public const string Create = "create";
    public const string Mkdir = "mkdir";
    public const string Delete = "delete";
    public const string Move = "move";
    public const string Grep = "grep";
    /// <summary>
    /// Matched case-sensitively, so a request must send exactly gitInfo.
    /// </summary>
    public const string GitInfo = "gitInfo";
    public const string Tree = "tree";
    public const string Find = "find";
}
