namespace MdExplorer.Features.Yaml.Models
{
  public class WordSection
  {
    public static class DocumentHeaderEnum
    {
      public const string None = "None";

      public const string Project = "Project";

      public const string Custom = "Custom";
    }
    
    public bool WriteToc { get; set; }
    
    public string DocumentHeader { get; set; }

    /// <summary>
    /// Initialized, so an absent template block still means inheriting the "project" template.
    /// </summary>
    public TemplateSection TemplateSection { get; set; } = new();
    
    /// <summary>
    /// Optional: cover / disclaimer / appendix pages.
    /// Legacy docs (templates.type custom/inherits) don't have this field → produces null.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "predefined_pages")]
    public PredefinedPagesDescriptor PredefinedPages { get; set; }
  }
  
  public class TemplateSection
  { 
    public static class TemplateTypeEnum
    {
      /// <summary>
      /// The constant names are lowercase to match the YAML values; TemplateType compares against
      /// these strings.
      /// </summary>
      public const string inherits = "inherits";

      public const string custom = "custom";
    }

    /// <summary>
    /// These defaults make inheriting from the project template the behaviour when the keys are
    /// absent.
    /// </summary>
    public string InheritFromTemplate { get; set; } = "project";

    public string TemplateType { get; set; } = "inherits";
    
    public string CustomTemplate { get; set; }
  }

  /// <summary>
  /// The three optional predefined pages (cover / disclaimer / appendix).
  /// Each page is self-contained: the `tags` object directly
  /// contains `{{ placeholder }}` values, exactly like the legacy
  /// word_section template_tags.
  /// </summary>
  public class PredefinedPagesDescriptor
  {
    [YamlDotNet.Serialization.YamlMember(Alias = "cover")]
    public PageDescriptor Cover { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "disclaimer")]
    public PageDescriptor Disclaimer { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "appendix")]
    public PageDescriptor Appendix { get; set; }
  }

  /// <summary>
  /// Configuration of a single predefined page.
  /// type { predefined | none } — none → the page won't be included.
  /// tags: map of attribute_name → value that replaces `{{ attribute_name }}`
  /// in the template.
  /// `template` is optional: a file name looked up alongside the yaml
  /// or an absolute/relative path.
  /// `enabled` allows a pre-configured page to be toggled off
  /// without losing its content.
  /// </summary>
  public class PageDescriptor
  {
    /// <summary>
    /// Only "none" excludes the page, as the summary above describes. Enabled switches a page off
    /// separately from Type.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "type")]
    public string Type { get; set; }

    [YamlDotNet.Serialization.YamlMember(Alias = "template")]
    public string Template { get; set; }

    /// <summary>
    /// Null when the page has no tags key; the page then has no values to substitute.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "tags")]
    public System.Collections.Generic.Dictionary<string, string> Tags { get; set; }

    /// <summary>
    /// Defaults to true, so a page written without an enabled key is included, and only an explicit
    /// false turns it off.
    /// </summary>
    [YamlDotNet.Serialization.YamlMember(Alias = "enabled")]
    public bool Enabled { get; set; } = true;
  }
}
