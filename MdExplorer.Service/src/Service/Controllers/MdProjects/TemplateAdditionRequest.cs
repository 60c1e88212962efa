using System.ComponentModel.DataAnnotations;

namespace MdExplorer.Service.Controllers.MdProjects
{
    /// <summary>
    /// MD-436 ext — payload for add-only template scaffolding. The URL
    /// travels in the body as an atomic value.
    /// </summary>
    public class TemplateAdditionRequest
    {
        [Required]
        public string Path { get; set; }

        [Required]
        public string TemplateUrl { get; set; }

        /// <summary>
        /// As in template creation, an omitted value stays "None". Any sent value must match "None"
        /// or "Csharp" whole and case-sensitively.
        /// </summary>
        [Required]
        [RegularExpression("None|Csharp", ErrorMessage = "Valid case are: None, CSharp")]
        public string Language { get; set; } = "None";

        public bool Example { get; set; } = false;

        // MD-436 ext 2026-05-11 Slice-scaffold: per-template opt-in for
        // theory templates; false (default) keeps them out.
        public bool Theory { get; set; } = false;

        // 2026.6.7: MDE binary SemVer recorded in allowedTemplates[].mdeVersion.
        public string MdeVersion { get; set; }
    }
}
