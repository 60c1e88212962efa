/*
 * GetRaw returns a nullable bool and Set accepts one, alongside the plain-bool IsEnabled and
 * DefaultFor. SetSlots likewise takes a nullable int, next to the int SlotsFor.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IAgentWorktreePreference
    {
        bool IsEnabled(string projectPath);
        bool? GetRaw(string projectPath);
        bool DefaultFor(string projectPath);
        void Set(string projectPath, bool? enabled);
        int SlotsFor(string projectPath);
        void SetSlots(string projectPath, int? slots);
    }
}
