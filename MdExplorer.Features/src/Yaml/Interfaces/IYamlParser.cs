/*
 * Declares getting, serializing and setting a typed descriptor within markdown text.
 */
namespace MdExplorer.Features.Yaml.Interfaces;

public interface IYamlParser<T> 
{
    public T GetDescriptor(string markdown);
    public string SerializeDescriptor(T descriptor);
    public string SetDescriptor(T descriptor, string markdown);
}
