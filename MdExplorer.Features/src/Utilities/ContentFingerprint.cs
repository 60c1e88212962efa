using System;
using System.Security.Cryptography;
using System.Text;

namespace MdExplorer.Features.Utilities
{
  public static class ContentFingerprint
  {
    /// <summary>Short hash of a file's text content — lets two copies of a file be compared without comparing timestamps (which copying, restoring or cloning does not preserve).</summary>
    public static string ComputeHash(string content)
    {
      using (var sha = SHA256.Create())
      {
        // A null content throws here, since GetBytes rejects null.
        byte[] bytes = Encoding.UTF8.GetBytes(content);
        // Keeps the first 16 of the 44 Base64 characters of the SHA-256 digest, which is 96 of its
        // 256 bits.
        return Convert.ToBase64String(sha.ComputeHash(bytes)).Substring(0, 16);
      }
    }

    /// <summary>Path comparison matching the platform's file-system semantics: case-insensitive on Windows, case-sensitive elsewhere.</summary>
    public static StringComparer PathComparer =>
      OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
  }
}
