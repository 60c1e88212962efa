/*
 * Inlines the contents of project text files, referenced by text(file) labels, into PDF markdown
 * as fenced code blocks. Each label match is resolved through ExternalFileResolver. A readable
 * file becomes a bold name line plus a fence, and any failure becomes a warning blockquote.
 * ManageReplaceOnMD splices each replacement in and carries the running offset.
 */
using MdExplorer.Abstractions.Models;
using MdExplorer.Features.Interfaces;
using MdExplorer.Features.Utilities;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Commands.pdf
{
    /// <summary>
    /// A <c>text(file)</c> label becomes a fenced code block of the language inferred from the
    /// extension.
    /// </summary>
    public class FromTextCodeBlockToPreviewPdf : FromTextCodeBlockToPreview, ICommandPdf
    {
        public FromTextCodeBlockToPreviewPdf(ILogger<FromTextCodeBlockToPreview> logger, IHelper helper)
            : base(logger, helper)
        {
        }

        public override string TransformInNewMDFromMD(string markdown, RequestInfo requestInfo)
        {
            MatchCollection matches = GetMatches(markdown);

            if (matches.Count == 0)
                return markdown;

            MarkdownCodeRegions codeRegions = MarkdownCodeRegions.Of(markdown);

            int offsetCorrection = 0;
            foreach (Match match in matches)
            {
                // Labels at positions that MarkdownCodeRegions reports as code are left as
                // written. The regions come from the unedited markdown, so they are queried with
                // the original match indexes.
                if (codeRegions.IsCode(match.Index))
                    continue;

                string declaredPath = match.Groups[1].Value.Trim();

                string replacement;
                try
                {
                    // A null content means the file could not be read; the resolver's failure text
                    // is shown in its place.
                    string content = ExternalFileResolver.ReadInsideProject(declaredPath, requestInfo, 512000, out string extension, out string failure);
                    replacement = content == null
                        ? $"\n\n> ⚠\uFE0F `text({declaredPath})`: {failure}\n\n"
                        : Block(declaredPath, TextFileView.LanguageFor(extension), content);
                }
                catch (System.Exception ex)
                {
                    // Any exception is logged and turned into the same kind of warning, so one bad
                    // label does not stop the remaining ones.
                    _logger.LogError(ex, "[FromTextCodeBlockToPreviewPdf] {File}", declaredPath);
                    replacement = $"\n\n> ⚠\uFE0F `text({declaredPath})`: {ex.Message}\n\n";
                }

                (markdown, offsetCorrection) = ManageReplaceOnMD(markdown, offsetCorrection, match, replacement);
            }

            return markdown;
        }

        internal static string Block(string declared, string language, string content)
        {
            // The fence is one backtick longer than the longest backtick run in the content, and
            // at least three long, so the content cannot close the block early. For example, a run
            // of 5 gives a 6-backtick fence.
            int longestRun = Regex.Matches(content, "`+").Cast<Match>().Select(m => m.Length).DefaultIfEmpty(0).Max();
            string fence = new string('`', Math.Max(3, longestRun + 1));
            // CRLF becomes LF and trailing newlines are dropped, so the closing fence follows the
            // last line directly.
            string body = content.Replace("\r\n", "\n").TrimEnd('\n');

            return $"\n\n**{Path.GetFileName(declared)}** — `{declared}`\n\n{fence}{language}\n{body}\n{fence}\n\n";
        }
    }
}
