/*
 * Request body carrying only a folder's full path, which may be null.
 */
namespace MdExplorer.Controllers;

public class TocGenerationRequest
{
    public string? FolderFullPath { get; set; }
}
