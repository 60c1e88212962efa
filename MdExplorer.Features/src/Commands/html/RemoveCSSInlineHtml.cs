/*
 * Exposes the inherited RemoveCSSInline command, with its logger and helper, as an HTML command
 * usable in slides.
 */
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Utilities;

namespace MdExplorer.Features.Commands.html;
public class RemoveCSSInlineHtml(ILogger<RemoveCSSInline> logger, IHelper helper) : RemoveCSSInline(logger, helper), Interfaces.ICommandHtml
{
    public new bool WorksInSlides => true;
}
