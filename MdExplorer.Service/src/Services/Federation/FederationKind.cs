/*
 * Three hyphenated string constants; compare against these members rather than retyping the
 * strings.
 */
namespace MdExplorer.Services.Federation
{
    public static class FederationKind
    {
        public const string RequestIntervention = "request-intervention";
        public const string InterventionResult = "intervention-result";
        public const string WorkflowNews = "workflow-news";
    }
}
