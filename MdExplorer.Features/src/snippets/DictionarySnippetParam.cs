namespace MdExplorer.Features.snippets;

/// <summary>The parameters a snippet is filled with, by the names <see cref="ParameterName"/> gives.</summary>
public class DictionarySnippetParam : Dictionary<ParameterName, object>
{
}
