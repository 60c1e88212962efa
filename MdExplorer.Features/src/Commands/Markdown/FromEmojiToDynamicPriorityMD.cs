/*
 * Edits priority-emoji bullet lists in markdown. One overload swaps a single emoji match for its
 * shortcode; the other moves one list item to a new position inside a chosen list. A list is a run
 * of '- :shortcode:' lines ending at a blank line, found in document order. Items are split out of
 * the list by a second regex, the moved item is cut out, and it is reinserted beside the neighbour
 * the caller names. The move overload also returns index information describing where the item now
 * sits.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MdExplorer.Abstractions.Models;
using MdExplorer.Abstractions.Databases;
using MdExplorer.Features.Utilities;
using MdExplorer.Features.Interfaces;
using MdExplorer.Features.Commands.FunctionParameters;
using MdExplorer.Abstractions.Interfaces;

namespace MdExplorer.Features.Commands.Markdown
{
    public class FromEmojiToDynamicPriorityMD : FromEmojiToDynamicPriority, ICommandMD,
        ICommandsSpecificContext.IReplaceSingleItemMD<EmojiPriorityOrderInfo, EmojiPriorityOrderInfo>,
        ICommandsSpecificContext.IReplaceSingleItemMD<EmojiReplaceInfo>
    {
        /// <summary>
        /// Maps each priority symbol to its shortcode; only these seven keys are usable by the
        /// single-emoji overload.
        /// </summary>
        Dictionary<string, string> EmojiContextDictionary = new Dictionary<String, String>(){
            {"❔", ":grey_question:"},
            {"❗", ":exclamation:"},
            {"❕", ":grey_exclamation:"},
            {"❓", ":question:"},
            {"⛔", ":no_entry:"},
            {"❌", ":x:"},
            {"❎", ":negative_squared_cross_mark:"} };
        public FromEmojiToDynamicPriorityMD(ILogger<FromEmojiToDynamicPriorityMD> logger, IServerCache serverCache) : base(logger, serverCache)
        {

        }
        /// <summary>
        /// Replaces only the match at position emojiProcess.Index among the GetMatches results. An
        /// out-of-range index leaves the markdown unchanged.
        /// </summary>
        public string ReplaceSingleItem(string markdown, RequestInfo requestinfo, EmojiReplaceInfo emojiProcess)
        {
            string result = markdown;
            MatchCollection matchCollectionEmoji = GetMatches(markdown);
            Int32 offsetCorrection = 0;
            for (int i = 0; i < matchCollectionEmoji.Count; i++)
            {
                Match match = matchCollectionEmoji[i];

                if (i == emojiProcess.Index)
                {
                    // The indexer throws KeyNotFoundException for a ToReplace value that is not
                    // one of the dictionary keys.
                    string toReplace = EmojiContextDictionary[emojiProcess.ToReplace] ?? "";

                    int index = match.Index + offsetCorrection;
                    result = result.Remove(index, match.Groups[0].Value.Length).Insert(index, toReplace);
                    offsetCorrection += (toReplace.Length - match.Groups[0].Value.Length);
                }
            }
            return result;

        }


        /// <summary>
        /// CurrentNodeIndex is the item's original position. PreviousNodeIndex and NextNodeIndex
        /// name the items that should end up above and below it, with null meaning the list top or
        /// bottom. All of these indices refer to items as they were before the move.
        /// </summary>
        public (string markdown, EmojiPriorityOrderInfo result) ReplaceSingleItem(string markdown, RequestInfo requestinfo, EmojiPriorityOrderInfo emojiPriorityOrderInfo)
        {
            EmojiPriorityOrderInfo result = new EmojiPriorityOrderInfo();
            Direction direction = GetDirection(emojiPriorityOrderInfo);
            // An item already between its neighbours gets the caller's own info object back, with
            // the markdown untouched.
            if (direction == Direction.Stay) { return (markdown, emojiPriorityOrderInfo); }
            string result_markdown = markdown;
            int offsetCorrection = 0;
            // Each match is one list: a CRLF, a '- :shortcode:' bullet, then everything lazily up
            // to the first blank line. Singleline lets the dot span lines, and the closing CRLF
            // CRLF is consumed by the match.
            Regex regexMarkdown = new Regex(@"\r\n- :(question|exclamation|grey_exclamation|grey_question|no_entry|x|negative_squared_cross_mark):(.+?(?=\r\n\r\n))\r\n\r\n", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            MatchCollection matchCollectionMarkdown = regexMarkdown.Matches(markdown);

            for (int i = 0; i < matchCollectionMarkdown.Count; i++)
            {
                Match matchMarkdown = matchCollectionMarkdown[i];
                // Only the list whose order equals TableGameIndex is edited. If none does, the
                // markdown is returned with a fresh, default-filled result.
                if (i == emojiPriorityOrderInfo.TableGameIndex)
                {
                    //At this point I can work for Node inside the choose Table 
                    Regex regex = new Regex(@"\r\n- :(question|exclamation|grey_exclamation|grey_question|no_entry|x|negative_squared_cross_mark):(.+?(?=\r\n-)|.+?(?=\r\n\r\n))", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
                    // The inner regex splits items, each running from its bullet to the next
                    // CRLF-dash or to the blank line. Item positions are relative to the list
                    // text, hence the matchMarkdown.Index addition below.
                    MatchCollection matchCollectionEmoji = regex.Matches(matchMarkdown.Groups[0].Value);
                    string toStore = string.Empty;
                    string toStore2 = string.Empty;

                    for (int j = 0; j < matchCollectionEmoji.Count; j++)
                    {
                        if (j == emojiPriorityOrderInfo.CurrentNodeIndex)
                        {
                            Match match = matchCollectionEmoji[j];

                            // offsetCorrection is still 0 here, so this is the item's absolute
                            // position in the original markdown.
                            int index = matchMarkdown.Index + match.Index + offsetCorrection;
                            result_markdown = result_markdown.Remove(index, match.Groups[0].Value.Length);

                            // Text after the cut has shifted left by the item's length; for
                            // example, removing a 20-character item makes offsetCorrection -20.
                            offsetCorrection += (int)(-match.Groups[0].Value.Length);
                            toStore = match.Groups[0].Value;
                            break;
                        }

                    }
                    // When moving down, the target lies after the cut, so its position needs the
                    // negative offset. When moving up, the target lies before the cut and keeps
                    // its original position, which is why that branch ignores offsetCorrection.
                    if (direction == Direction.MovingDown)
                    {
                        // With no next neighbour, the item goes after the item at
                        // PreviousNodeIndex, which must then be set. That neighbour moves up one
                        // slot, so the item takes its index.
                        if (!emojiPriorityOrderInfo.NextNodeIndex.HasValue)
                        {
                            result.CurrentNodeIndex = emojiPriorityOrderInfo.PreviousNodeIndex.Value;
                            result.NextNodeIndex = null;
                            result.PreviousNodeIndex = emojiPriorityOrderInfo.PreviousNodeIndex == null ? null : emojiPriorityOrderInfo.PreviousNodeIndex - 1;
                            Match match = matchCollectionEmoji[(emojiPriorityOrderInfo.PreviousNodeIndex ?? 0)];

                            int indexIns = matchMarkdown.Index + match.Index + offsetCorrection;
                            result_markdown = result_markdown.Insert(indexIns + match.Groups[0].Value.Length, toStore);
                        }
                        else
                        {
                            for (int j = 0; j < matchCollectionEmoji.Count; j++)
                            {
                                if (j == (emojiPriorityOrderInfo.NextNodeIndex ?? -999))
                                {
                                    // The item is inserted just before the next neighbour. Because
                                    // one item above was removed, NextNodeIndex 4 gives the item
                                    // index 3 and previous 2.
                                    result.CurrentNodeIndex = j - 1;
                                    result.NextNodeIndex = j;
                                    result.PreviousNodeIndex = j - 2;

                                    Match match2 = matchCollectionEmoji[j];

                                    int indexIns = matchMarkdown.Index + match2.Index + offsetCorrection;
                                    result_markdown = result_markdown.Insert(indexIns, toStore);
                                }
                            }
                        }

                    }
                    else if (direction == Direction.MovingUp)
                    {
                        // With no previous neighbour, the item goes before the first item. It
                        // takes NextNodeIndex, which must then be set, as its own index.
                        if (!emojiPriorityOrderInfo.PreviousNodeIndex.HasValue)
                        {
                            result.CurrentNodeIndex = emojiPriorityOrderInfo.NextNodeIndex.Value;
                            result.NextNodeIndex = emojiPriorityOrderInfo.NextNodeIndex == null ? null : emojiPriorityOrderInfo.NextNodeIndex + 1;
                            result.PreviousNodeIndex = null;
                            Match match = matchCollectionEmoji[0];

                            int indexIns = matchMarkdown.Index + match.Index;
                            result_markdown = result_markdown.Insert(indexIns, toStore);
                        }
                        else
                        {
                            for (int j = 0; j < matchCollectionEmoji.Count; j++)
                            {
                                if (j == (emojiPriorityOrderInfo.PreviousNodeIndex ?? -999))
                                {
                                    // The item is inserted right after the previous neighbour,
                                    // whose index is unchanged by the cut below it. For example,
                                    // PreviousNodeIndex 1 gives current 2 and next 3.
                                    result.CurrentNodeIndex = j + 1;
                                    result.NextNodeIndex = j + 2;
                                    result.PreviousNodeIndex = j;
                                    Match match2 = matchCollectionEmoji[j];

                                    int indexIns = matchMarkdown.Index + match2.Index;
                                    result_markdown = result_markdown.Insert(indexIns + match2.Groups[0].Value.Length, toStore);
                                }
                            }
                        }
                    }
                    // Lists after the edited one are not examined.
                    break;
                }
            }
            return (result_markdown, result);
        }

        /// <summary>
        /// Stay when CurrentNodeIndex lies strictly between its neighbours, with a missing
        /// neighbour treated as -999 or 999. Otherwise a null neighbour compares false. For
        /// example, current 1 with previous 3 is MovingDown, and current 3 with next 0 and no
        /// previous is MovingUp.
        /// </summary>
        private Direction GetDirection(EmojiPriorityOrderInfo emojiPriorityOrderInfo)
        {
            Direction result = Direction.Stay;
            if (emojiPriorityOrderInfo.CurrentNodeIndex > (emojiPriorityOrderInfo.PreviousNodeIndex ?? -999)
                && emojiPriorityOrderInfo.CurrentNodeIndex < (emojiPriorityOrderInfo.NextNodeIndex ?? 999))
            {
                return Direction.Stay;
            }
            if (emojiPriorityOrderInfo.CurrentNodeIndex < emojiPriorityOrderInfo.PreviousNodeIndex)
            {
                return Direction.MovingDown;
            }
            if (emojiPriorityOrderInfo.CurrentNodeIndex > emojiPriorityOrderInfo.NextNodeIndex)
            {
                return Direction.MovingUp;
            }
            return result;
        }
    }
}
