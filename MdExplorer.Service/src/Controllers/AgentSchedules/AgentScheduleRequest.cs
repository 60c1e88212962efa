/*
 * Holds the fields a client sends to define an agent schedule; every string may be null, and both
 * flags default to false when omitted.
 */
namespace MdExplorer.Controllers.AgentSchedules;

public class AgentScheduleRequest
{
    public string? ProjectPath { get; set; }
    public string? AgentFilePath { get; set; }
    public string? Name { get; set; }
    public string? PreparedPrompt { get; set; }
    public string? TriggerType { get; set; }
    public string? CronExpression { get; set; }
    public bool Enabled { get; set; }
    public bool Trusted { get; set; }
}
