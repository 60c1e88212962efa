using System.Security.Cryptography;

namespace MdExplorer.Services;

/// <summary>What MDE writes of its own in a new project's metadata.</summary>
public static class ProjectMetadataService
{
    /// <summary>The secret of the project's chat room: 32 random bytes, base64url.</summary>
    public static string GenerateRoomSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
