/*
 * Rewrites one calendar emoji match in markdown as a ':calendar:' shortcode followed by
 * caller-supplied text. The match is chosen by its position among the matches returned by the base
 * class's GetMatches.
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
    public class FromEmojiCalendarToDatepickerMD : FromEmojiCalendarToDatepicker, ICommandMD, ICommandsSpecificContext.IReplaceSingleItemMD<EmojiReplaceInfo>
    {
        public FromEmojiCalendarToDatepickerMD(ILogger<FromEmojiCalendarToDatepickerMD> logger, IServerCache serverCache) : base(logger, serverCache)
        {
            
        }

        /// <summary>
        /// Only the match whose zero-based position equals emojiInfo.Index is replaced. An index
        /// outside the match range returns the markdown unchanged.
        /// </summary>
        public string ReplaceSingleItem(string markdown, RequestInfo requestinfo, EmojiReplaceInfo emojiInfo)
        {
            string result = markdown;
            MatchCollection matchCollectionEmoji = GetMatches(markdown);
            Int32 offsetCorrection = 0;
            for (int i = 0; i < matchCollectionEmoji.Count; i++)
            {
                Match match = matchCollectionEmoji[i];

                if (i == emojiInfo.Index)
                {
                    string toReplace = $":calendar: {emojiInfo.ToReplace}";
                    
                    int index = match.Index + offsetCorrection;
                    result = result.Remove(index, match.Groups[0].Value.Length).Insert(index, toReplace);
                    // Match positions refer to the original markdown, so each replacement's length
                    // change is carried forward. For example, swapping 10 characters for 25 moves
                    // every later position by +15.
                    offsetCorrection += (toReplace.Length - match.Groups[0].Value.Length);
                }
            }
            return result;
        }
    }
}
