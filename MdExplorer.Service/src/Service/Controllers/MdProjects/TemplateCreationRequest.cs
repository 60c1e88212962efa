using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MdExplorer.Service.Controllers.MdProjects
{
    public class TemplateCreationRequest
    {
        [Required]
        public string Path { get; set; }

        [Required]
        public string TemplateUrl { get; set; }

        /// <summary>
        /// Omitting the field keeps "None". An explicit null or empty string fails Required.
        /// Otherwise the whole value must be exactly "None" or "Csharp", case included.
        /// </summary>
        [Required]
        [RegularExpression("None|Csharp", ErrorMessage = "Valid case are: None, CSharp")]
        public string Language { get; set; } = "None";

        public bool Example { get; set; } = false;

        // Optional per-project repository identification (MD-436 follow-up).
        // Old MDE clients don't send this field.
        public string OriginUrl { get; set; }

        // 2026.6.7: MDE binary SemVer recorded in allowedTemplates[].mdeVersion.
        public string MdeVersion { get; set; }

        /// <summary>
        /// These start as empty lists, so a request that leaves them out binds to empty lists
        /// rather than null.
        /// </summary>
        public List<string> Methods { get; set; } = new List<string>();

        public List<string> Theory { get; set; } = new List<string>();

        // Slice-anzia — opt-in flag for Agent City extensions (DECISION-69).
        // Default: false = standard template. Old MDE clients don't send this
        // field.
        public bool AgentCity { get; set; } = false;

        // MD-443 chain — optional: generate `.MDE-Explorer/agent-city/guide.md`
        // (condensed AC retrieval map). Only honoured when AgentCity=true.
        public bool AgentCityGuide { get; set; } = false;

        // MD-437j — onboarding harness.
        // Valid values: "none", "lang", "agentcity".
        // Default null = defer to the default harness.
        public string Harness { get; set; }
    }
}
