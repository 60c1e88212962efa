/*
 * String constants for the Code field of a failed response. The dispatcher and the decoding
 * helpers write these same values as string literals, so changing a value here does not change
 * what they send.
 */
namespace MdExplorer.RemoteProtocol;

/// <summary>Response error codes.</summary>
public static class RemoteErrorCodes
{
    public const string BadRequest = "bad_request";
    public const string Unsupported = "unsupported";
    public const string OutsideRoot = "outside_root";
    public const string Link = "link";
    public const string NotFound = "not_found";
    public const string Exists = "exists";
    public const string NotEmpty = "not_empty";
    public const string Changed = "changed";
    public const string Binary = "binary";
    public const string NotUtf8 = "not_utf8";
    public const string NotRepresentable = "not_representable";
    public const string Denied = "denied";
    public const string Timeout = "timeout";
    public const string Io = "io";
    /// <summary>
    /// Classify in the dispatcher falls back to this code for any exception type it does not
    /// recognise.
    /// </summary>
    public const string Internal = "internal";
}
