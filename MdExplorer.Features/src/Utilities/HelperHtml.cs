/*
 * Binds the shared Helper behaviour to the HTML helper interface, adding nothing of its own.
 */
using Markdig;
using Microsoft.Extensions.Logging;
using MdExplorer.Abstractions.Models;
using MdExplorer.Features;

namespace MdExplorer.Features.Utilities
{
  public class HelperHtml : Helper, IHelperHtml
  {
    public HelperHtml(ILogger<Helper> logger) : base(logger)
    {
    }
  }
}
