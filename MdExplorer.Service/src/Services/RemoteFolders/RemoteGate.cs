using MdExplorer.Features.Services;
using MdExplorer.Features.Services.RemoteFolders;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// Members without a value take 0 to 4 by position, so inserting one shifts the numbers after it.
/// Unexpected stays 6 regardless.
/// </summary>
public enum RemoteGate
{
    /// <summary>ssh cannot even connect (key, host, network).</summary>
    Access,

    /// <summary>We got in, but the MDE Remote process did not start.</summary>
    Execution,

    /// <summary>We got in, but the folder is not there (or is on the other discipline).</summary>
    Folder,

    /// <summary>
    /// We got in, but the remote account only gets an SFTP subsystem: sh and
    /// /bin/true both answer ForceCommand internal-sftp and never run. Without
    /// a shell there is no probe and no agent — the folder cannot work.
    /// </summary>
    Commands,

    /// <summary>
    /// We got in and can run commands, but MDE cannot keep its agent on the
    /// server: the MDE Remote folder is not writable there (read-only home,
    /// full quota, an account without one), so the connection never becomes
    /// Connected and, for an execute action, the action does not run.
    /// </summary>
    AgentFolder,

    /// <summary>The channel to a running MDE Remote answered something unreadable, another
    /// protocol, or broke off.</summary>
    Channel,

    /// <summary>MDE Remote did not start, with an exit code that tells nothing more.</summary>
    Unexpected = 6,
}

/// <summary>The remote host is not reachable now; <see cref="Gate"/> says why.</summary>
public sealed class RemoteUnavailableException : InvalidOperationException
{
    /// <summary>
    /// Set once at construction. The message carries the explanation, and Gate carries only the
    /// category.
    /// </summary>
    public RemoteGate Gate { get; }

    public RemoteUnavailableException(RemoteGate gate, string message)
        : base(message) => Gate = gate;
}

/// <summary>
/// A fileactions invocation over a remote connection without the operator's
/// consent to upload MDE Remote to that host first (Roleplay-Remote.pdf, §5
/// question 2). Carries what the UI needs to ask.
/// </summary>
public sealed class RemoteUploadConsentRequiredException : InvalidOperationException
{
    public string Destination { get; }
    public long Size { get; }
    public string Folder { get; }

    /// <summary>
    /// All three values are stored as given, without checks.
    /// </summary>
    public RemoteUploadConsentRequiredException(string destination, long size, string folder, string message)
        : base(message)
    {
        Destination = destination;
        Size = size;
        Folder = folder;
    }
}

/// <summary>
/// The local MDE Remote (or ssh) rejected the request. <see cref="Code"/> is
/// the wire's error tag, so the caller maps it to an HTTP status.
/// </summary>
public sealed class RemoteOperationException : InvalidOperationException
{
    public string Code { get; }

    public RemoteOperationException(string code, string message)
        : base(message)
    {
        Code = code;
    }
}
