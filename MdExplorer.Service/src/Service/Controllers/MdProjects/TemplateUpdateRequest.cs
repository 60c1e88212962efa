using System.ComponentModel.DataAnnotations;

namespace MdExplorer.Service.Controllers.MdProjects
{
    public class AgentCityEnableRequest
    {
        [Required]
        public string Path { get; set; }

        /// <summary>
        /// Unlike the creation requests, there is no "None" default here, so omitting Language
        /// fails validation. Only exactly "None" or "Csharp" passes.
        /// </summary>
        [Required]
        [RegularExpression("None|Csharp", ErrorMessage = "Valid case are: None, CSharp")]
        public string Language { get; set; }

        // Optional MD-443 chain — also generate `.MDE-Explorer/agent-city/guide.md`.
        public bool Guide { get; set; } = false;
    }

    public class TemplateTheoryHttpRequest
    {
        [Required]
        public string Path { get; set; }

        [Required]
        public string Id { get; set; }
    }

    public class TemplateUpdateHttpRequest
    {
        [Required]
        public string Path { get; set; }

        [Required]
        public string Id { get; set; }

        public bool AcceptIncompatible { get; set; } = false;

        // 2026.6.7: explicit MDE release recorded in allowedTemplates[].mdeVersion.
        // Null = fall back to the binary version (legacy behaviour).
        public string MdeVersion { get; set; }
    }
}
