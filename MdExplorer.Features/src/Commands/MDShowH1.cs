/*
 * Defines an "MDShowH1" markdown command that is enabled by default, has priority 10 and declares
 * support for the MdExplorer and CommonMark modes. Its three processing hooks return their input
 * unchanged, so it only does something when a subclass overrides the virtual ones. GetMatches
 * locates calls that take three comma-separated arguments.
 */
using MdExplorer.Abstractions.Interfaces;
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.Configuration.Models;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Commands
{
    public class MDShowH1 : CommandBase, ICommand
    {
        protected readonly string _serverAddress;
        protected readonly ILogger<MDShowH1> _logger;

        public bool Enabled { get; set; } = true;
        public int Priority { get; set; } = 10;
        public string Name { get; set; } = "MDShowH1";
        /// <summary>
        /// A new list is built on every read, so changing the returned list does not affect later
        /// reads.
        /// </summary>
        public override List<CompatibilityMode> SupportedModes => new() { CompatibilityMode.MdExplorer, CompatibilityMode.CommonMark };
        public MDShowH1(string ServerAddress, ILogger<MDShowH1> logger)
        {
            _serverAddress = ServerAddress;
            _logger = logger;
        }

        public  virtual string TransformInNewMDFromMD(string markdown,RequestInfo requestInfo)
        {
            return markdown;
        }

        public MatchCollection GetMatches(string markdown)
        {
            // The capture groups are greedy, so "MDShowH1(a,b,c,d)" gives "a,b", "c" and "d".
            // Because "." skips newlines, two calls on one line merge into one match.
            Regex rx = new Regex(@"MDShowH1\((.*),(.*),(.*)\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Find matches.
            MatchCollection matches = rx.Matches(markdown);
            return matches;
        }

        public virtual string TransformAfterConversion(string text,RequestInfo requestInfo)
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
