/*
 * Marks RemoveCSSInline as a PDF command via ICommandPdf. The constructor just forwards its logger
 * and helper to the base.
 */
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Utilities;
using MdExplorer.Features.Interfaces;

namespace MdExplorer.Features.Commands.pdf
{
    public class RemoveCSSInlinePdf : RemoveCSSInline, ICommandPdf
    {
        public RemoveCSSInlinePdf(ILogger<RemoveCSSInline> logger, IHelper helper)
            : base(logger, helper)
        {
        }
    }
}
