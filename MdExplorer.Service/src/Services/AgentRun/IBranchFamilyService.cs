/*
 * A single List call that returns a BranchFamilyView for a project.
 */
namespace MdExplorer.Services.AgentRun
{
    public interface IBranchFamilyService
    {
        BranchFamilyView List(string projectPath);
    }
}
