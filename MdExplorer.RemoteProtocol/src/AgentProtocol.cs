namespace MdExplorer.RemoteProtocol;

/// <summary>
/// Version and exit codes of the remote agent protocol.
/// </summary>
public static class AgentProtocol
{
    /// <summary>Protocol version.</summary>
    public const int Version = 2;

    /// <summary>Exit status when the root is not reached.</summary>
    public const int ExitRootNotFound = 3;

    /// <summary>Exit status for bad arguments.</summary>
    public const int ExitBadArguments = 2;
}
