/*
 * Marks the inherited ProtectEmojiInUrls command as an HTML command that also runs in slides.
 */
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Commands.html;
internal class ProtectEmojiInUrlsHtml(ILogger<ProtectEmojiInUrls> logger) : ProtectEmojiInUrls(logger)
    , Interfaces.ICommandHtml
{
    public new bool WorksInSlides => true;
}
