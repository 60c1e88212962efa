/*
 * Declares snippets with an id, name and group, rendered from optional typed parameters, plus
 * three explicitly numbered parameter names.
 */
namespace MdExplorer.Features.snippets;

public interface ISnippet<T> where T : DictionarySnippetParam
{
    int Id { get; }
    string Name { get; }
    string Group { get; }
    string GetSnippet(T parameters = null);
    void SetAssets(string assetsPath);
}

public enum ParameterName
{
    StringDocumentTitle = 0,
    ProjectPath = 1,
    DocumentType = 2,
}
