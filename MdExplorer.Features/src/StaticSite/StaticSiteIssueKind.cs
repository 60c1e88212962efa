/*
 * Lists the kinds of static-site issue, with values pinned explicitly from 0 to 9, so the numbers
 * do not depend on declaration order.
 */
using Markdig;
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.Services;
using MdExplorer.Features.Yaml.Models;

namespace MdExplorer.Features.StaticSite;

public enum StaticSiteIssueKind
{
    Missing = 0,
    OutsideProject = 1,
    NeedsNetwork = 2,
    DiagramNotGenerated = 3,
    Mermaid = 4,
    NeedsService = 5,
    RenderFailed = 6,
    StartPageRenamed = 7,
    LocalPath = 8,
    YouTubeRelay = 9
}
