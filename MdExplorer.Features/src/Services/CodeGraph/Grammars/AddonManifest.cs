/*
 * Holds an addon manifest deserialized from JSON; downloading reads DownloadUrl, Checksum and
 * Version, and absent strings stay null.
 */
namespace MdExplorer.Features.Services.CodeGraph.Grammars;

public sealed class AddonManifest
{
public string? Name { get; set; }
    public string? Version { get; set; }
    public string? MinAppVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public long Size { get; set; }
    public string? Checksum { get; set; }
    public string? ReleaseNotes { get; set; }
}
