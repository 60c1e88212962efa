/*
 * Helper for PDF output that keeps the base behaviour except for the back path.
 */
using System.Security.Cryptography;
using System.Text.Json;
using MdExplorer.Abstractions.Models;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Utilities
{
  public class HelperPdf : Helper, IHelperPdf
  {
    public HelperPdf(ILogger<Helper> logger) : base(logger)
    {
    }

    /// <summary>
    /// Ignores the request and always returns the same relative path.
    /// </summary>
    public override string GetBackPath(RequestInfo requestInfo)
    {
      return @".\.md";
    }
  }
}
