/*
 * Resolve returns an OwnerIdentity and ResolveEmail a string per project. Test mode is read and
 * set without a project, while impersonation is set and cleared per project.
 */
namespace MdExplorer.Services.Federation
{
    public interface IEffectiveOwnerIdentity
    {
        OwnerIdentity Resolve(string projectPath);
        string ResolveEmail(string projectPath);
        bool IsTestModeEnabled();
        void SetTestMode(bool enabled);
        void SetImpersonation(string projectPath, string email);
        void ClearImpersonation(string projectPath);
    }
}
