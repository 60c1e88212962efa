/*
 * Declares an internal class ProjectBodyManager that has no members.
 */
namespace MdExplorer.Features.ProjectBody
{
    internal class ProjectBodyManager
    {
    }
}
