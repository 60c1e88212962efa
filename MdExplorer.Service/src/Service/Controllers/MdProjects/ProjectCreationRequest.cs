using System.ComponentModel.DataAnnotations;

namespace MdExplorer.Service.Controllers.MdProjects
{

    public class FolderPath
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only values, so a blank path fails model
        /// validation before the action uses it.
        /// </summary>
        [Required]
        public string Path { get; set; }      
    }

    public class ProjectCreationRequest
    {
        [Required]
        public string Path { get; set; }

        // Default: true so a "git init"-style repo with an initial commit + main
        // branch is created. Set to false to skip Git entirely (old behaviour).
        public bool? InitializeGit { get; set; } = true;

        // MD-437j slice 2 — onboarding harness. Valid : "none", "lang", "agentcity".
        // Default null = use "lang" (backward-compatible).
        public string Harness { get; set; }

        // Deprecated since MD-437j i2: use Harness="agentcity" instead.
        public bool? AddCopilotInstructions { get; set; } = false;
    }
}
