/*
 * Front-matter fields describing a document, including its Word export settings.
 */
namespace MdExplorer.Features.Yaml.Models
{
  public class MdExplorerDocumentDescriptor
  {
    /// <summary>
    /// DocumentType holds one of these strings.
    /// </summary>
    public static class DocumentTypeEnum
    {
      public const string Document = "Document";

      public const string Slide = "Slide";
    }
    
    public string Author { get; set; }
    public string DocumentType { get; set; }
    public string Email { get; set; }
    public string Title { get; set; }
    public string Date { get; set; }
    
    /// <summary>
    /// Starts non-null, so Word settings can be read even when the YAML omits them.
    /// </summary>
    public WordSection WordSection { get; set; } = new();
  }
}
