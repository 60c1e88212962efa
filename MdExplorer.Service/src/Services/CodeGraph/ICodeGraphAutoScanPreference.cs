/*
 * Two bool settings per project, each with a getter and a setter: IsEnabled with Set, and
 * IsLoadEnabled with SetLoad.
 */
namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeGraphAutoScanPreference
    {
        bool IsEnabled(string projectPath);
        void Set(string projectPath, bool enabled);
        bool IsLoadEnabled(string projectPath);
        void SetLoad(string projectPath, bool enabled);
    }
}
