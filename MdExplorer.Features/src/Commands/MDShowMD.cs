/*
 * Defines an "mdShowMd" markdown command that is enabled by default with priority 10. It declares
 * no supported modes of its own and uses whatever CommandBase provides. Its three hooks return
 * their input unchanged, so only subclasses overriding the virtual ones alter any output.
 * GetMatches finds each call and captures its single argument text.
 */
using MdExplorer.Abstractions.Interfaces;
using MdExplorer.Abstractions.Models;
using Markdig.Extensions.Footnotes;
using Microsoft.Extensions.Logging;
using static System.Net.Mime.MediaTypeNames;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Commands
{
    public class MDShowMD : CommandBase, ICommand
    {
        protected readonly string _serverAddress;
        protected readonly ILogger<MDShowMD> _logger;

        public bool Enabled { get; set; } = true;
        public int Priority { get; set; } = 10;
        public string Name { get; set; } = "MDShowMD";

        public MDShowMD(string ServerAddress, ILogger<MDShowMD> logger)
        {
            _serverAddress = ServerAddress;
            _logger = logger;
        }

        public  virtual string TransformInNewMDFromMD(string markdown, RequestInfo requestInfo)
        {
            return markdown;
        }

        public MatchCollection GetMatches(string markdown)
        {
            // The capture stops at the first ')' and may cross line breaks. For example,
            // "mdShowMd(a(b))" captures "a(b". IgnoreCase also accepts "MDShowMD".
            Regex rx = new Regex(@"mdShowMd\(([^)]*)\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Find matches.
            MatchCollection matches = rx.Matches(markdown);
            return matches;
        }

        public virtual string TransformAfterConversion(string text, RequestInfo requestInfo)
        {
           return text;
        }

        /// <summary>
        /// Not virtual, so subclasses cannot change this passthrough.
        /// </summary>
        public string PrepareMetadataBasedOnMD(string markdown, RequestInfo requestInfo)
        {
            return markdown;
        }
    }
}
