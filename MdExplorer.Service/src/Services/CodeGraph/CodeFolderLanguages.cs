using System.Collections.Generic;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    // Una cartella del programma, coi suoi linguaggi dichiarati e con quelli riconosciuti dai file
    // che contiene.
    public sealed class CodeFolderLanguages
    {
        public string Folder { get; set; }
        public bool IsProgramFolder { get; set; }
        public string ScanMode { get; set; }
        public List<string> Selected { get; set; } = new List<string>();
        /// <summary>
        /// The lists start empty instead of null, so they can be enumerated without checks unless
        /// reassigned.
        /// </summary>
        public IReadOnlyList<DetectedLanguage> Detected { get; set; } = new DetectedLanguage[0];
        // I file di definizione dei linguaggi che non si sono potuti leggere.
        public IReadOnlyList<LanguageDefinitionProblem> DefinitionProblems { get; set; } = new LanguageDefinitionProblem[0];
        public int DescriptionParallel { get; set; }
        // Gli avvisi del rilevamento dei linguaggi.
        public IReadOnlyList<string> LanguageNotices { get; set; } = new string[0];
        public string Describe { get; set; }
    }
}
