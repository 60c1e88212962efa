/*
 * Seven string constants. AgentConfig's value is config, so compare against the constant rather
 * than a string built from the member name.
 */
namespace MdExplorer.Services.AgentRun
{
    public static class StructureKind
    {
        public const string Agent = "agent";
        public const string Skill = "skill";
        public const string Ownership = "ownership";
        public const string Workflow = "workflow";
        public const string AgentConfig = "config";
        public const string Instructions = "instructions";
        public const string Other = "other";
    }
}
