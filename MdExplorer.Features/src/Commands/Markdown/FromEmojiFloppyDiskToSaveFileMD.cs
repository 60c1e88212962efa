/*
 * Turns the first floppy-disk emoji match in markdown into a level-one heading. It also derives
 * the file name to save under from the same captured text.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;
using MdExplorer.Abstractions.Models;
using MdExplorer.Abstractions.Databases;
using MdExplorer.Features.Utilities;
using MdExplorer.Features.Interfaces;
using MdExplorer.Abstractions.Interfaces;

namespace MdExplorer.Features.Commands.Markdown
{
    public class FromEmojiFloppyDiskToSaveFileMD : FromEmojiFloppyDiskToSaveFile, ICommandMD, ICommandSaveMD<String, String>
    {
        public FromEmojiFloppyDiskToSaveFileMD(ILogger<FromEmojiFloppyDiskToSaveFile> logger, IServerCache serverCache) : base(logger, serverCache)
        {
        }

        public (String, String) GetMDAndFileNameToSave(string markdown, string additionalInfo)
        {
            String result = markdown;
            MatchCollection matchCollectionEmoji = GetMatches(markdown);
            // With no match, the markdown is returned untouched and the file name is null, so
            // callers must handle a null name.
            if(matchCollectionEmoji.Count == 0)
                return (result, null);
            Int32 offsetCorrection = 0;
           
            Match match = matchCollectionEmoji[0];

            // Group 2 supplies both the heading text and the file name. Carriage returns are
            // stripped and the text is trimmed only for the name, so the heading keeps the raw
            // text.
            string fileName = match.Groups[2].Value.Replace("\r", string.Empty);
            string toReplace = match.Groups[2].Value;
            string markdownPart = $"# " + toReplace;
            
            (result, offsetCorrection) = ManageReplaceOnMD(result, offsetCorrection, match, markdownPart);
            fileName = fileName.Trim();
            // For example, a captured 'Notes\r' yields the file name 'Notes.md'.
            return (result, fileName + ".md");

        }
    }
}
