using System.Security.Cryptography;
using System.Text;

namespace MdExplorer.Features.Utilities;

/// The shared helpers of the markdown pipeline; here only the hash that names per-project folders.
public class Helper
{
    /// The SHA-256 of the text (UTF-8 unless told otherwise), as upper-case hex.
    public static string HGetHashString(string value, Encoding encoding = null)
        => Convert.ToHexString(SHA256.HashData((encoding ?? Encoding.UTF8).GetBytes(value ?? string.Empty)));
}
