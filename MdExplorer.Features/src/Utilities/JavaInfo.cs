using System;
using System.IO;
using Ad.Tools.Dal.Abstractions.Interfaces;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;

namespace MdExplorer.Features.Utilities
{
    /// <summary>
    /// Risultato di una verifica del percorso Java salvato (vedi <see cref="JavaLocator.Probe"/>).
    /// </summary>
    public class JavaInfo
    {
        /// <summary>
        /// Only this bare result shape is declared here; nothing in these files fills it in.
        /// </summary>
        public bool IsValid { get; set; }
        public string? Path { get; set; }   // percorso effettivamente usato (es. "java")
        public string? Version { get; set; }   // numero di versione se disponibile
        public string? FullOutput { get; set; }
    }

    /// <summary>
    /// Result of running an external process, with the exit code and both captured streams kept
    /// apart.
    /// </summary>
    internal class ProcessResult
    {
        public bool Success { get; set; }
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
    }
}
