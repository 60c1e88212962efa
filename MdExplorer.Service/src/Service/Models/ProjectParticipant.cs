namespace MdExplorer.Service.Models;

/// <summary>
/// One participant of the project (<c>project.participants[]</c> in .development.yml), known by the git email that
/// identifies each entry (<see cref="MdExplorer.Utilities.DevelopmentSchema"/>).
/// </summary>
public class ProjectParticipant
{
    public string GitEmail { get; set; }
}
