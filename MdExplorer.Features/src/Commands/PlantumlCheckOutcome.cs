namespace MdExplorer.Features.Commands
{
    /// <summary>Esito di un controllo PlantUML: codice di uscita e stderr del processo,
    /// oppure il motivo per cui lo strumento non era disponibile.</summary>
    public sealed class PlantumlCheckOutcome
    {
        /// <summary>
        /// Private, so an outcome is built only through FromProcess or Unavailable.
        /// </summary>
        private PlantumlCheckOutcome(bool ok, int exitCode, string stderr, string toolUnavailable)
        {
            Ok = ok;
            ExitCode = exitCode;
            Stderr = stderr;
            ToolUnavailable = toolUnavailable;
        }

        public bool Ok { get; }

        public int ExitCode { get; }

        public string Stderr { get; }

        public string ToolUnavailable { get; }

        public static PlantumlCheckOutcome FromProcess(int exitCode, string stderr)
        {
            // Ok only for exit code 0; ToolUnavailable stays null.
            return new PlantumlCheckOutcome(exitCode == 0, exitCode, stderr, null);
        }

        public static PlantumlCheckOutcome Unavailable(string reason)
        {
            // No process ran: ExitCode is -1, Stderr is null and Ok is false.
            return new PlantumlCheckOutcome(false, -1, null, reason);
        }
    }
}
