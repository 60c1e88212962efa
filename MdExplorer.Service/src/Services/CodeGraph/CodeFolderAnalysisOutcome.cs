using System;
using System.Collections.Generic;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph
{
    // L'esito dell'analisi di una cartella di codice: il modo, il motivo e i conteggi di quanto è stato fatto.
    public sealed class CodeFolderAnalysisOutcome
    {
        public string Folder { get; set; }
        public string Mode { get; set; }
        public string Reason { get; set; }
        public int FilesInPerimeter { get; set; }
        public int Candidates { get; set; }
        public int Reparsed { get; set; }
        public int Relinked { get; set; }
        public int CrossLinked { get; set; }
        public int SharedNames { get; set; }
        public int UnresolvedTargets { get; set; }
        public int DocsMigrated { get; set; }
        public int OrphanDescriptions { get; set; }
        public int ScriptsRemoved { get; set; }
        public int ScriptsRetired { get; set; }
        public int OutdatedScripts { get; set; }
        /// <summary>
        /// The collections and Warnings start non-null, so they can be enumerated without checks
        /// unless replaced; Load, Error and the strings stay null unless set.
        /// </summary>
        public List<string> Languages { get; set; } = new List<string>();
        public List<CodeBridge> Bridges { get; set; } = new List<CodeBridge>();
        public Dictionary<string, int> FilesWithoutExtractor { get; set; } = new Dictionary<string, int>();
        public CodeWarnings Warnings { get; set; } = new CodeWarnings();
        public CodeScriptLoadOutcome Load { get; set; }
        public string Error { get; set; }
    }

    // Uno script superato, col linguaggio e le versioni.
    public sealed class CodeOutdatedScript
    {
        /// <summary>
        /// Pairs a script's extractor and version with the current ones for reporting.
        /// </summary>
        public string Folder { get; set; }
        public string Source { get; set; }
        public string Language { get; set; }
        public string Extractor { get; set; }
        public string Version { get; set; }
        // L'estrattore e la versione attuali, con cui si confrontano quelli dello script.
        public string CurrentExtractor { get; set; }
        public string CurrentVersion { get; set; }
    }
}
