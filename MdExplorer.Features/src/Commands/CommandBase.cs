using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Commands
{

    public class CommandBase
    {
        /// <summary>
        /// The compatibility modes this converter's output is valid in. Defaults to every mode;
        /// a converter that emits GitHub-only syntax overrides this.
        /// </summary>
        public virtual List<MdExplorer.Features.Configuration.Models.CompatibilityMode> SupportedModes
            => null!; // null = all modes

        /// <summary>
        /// Matches must be applied in ascending Index order against the original text.
        /// currentIncrement is the net length change so far, and it shifts later indexes. For
        /// example, replacing a 3-character match with 5 characters adds 2 to every later index.
        /// </summary>
        protected (string, int) ManageReplaceOnMD(string stringToReturn, int currentIncrement, System.Text.RegularExpressions.Match item, string raplaceWith)
        {
            var indexToInsert = item.Index + currentIncrement;
            stringToReturn = stringToReturn.Remove(indexToInsert, item.Groups[0].Value.Length)
                .Insert(indexToInsert, raplaceWith);
            currentIncrement += raplaceWith.Length - item.Groups[0].Value.Length;
            return (stringToReturn, currentIncrement);
        }
    }
}
