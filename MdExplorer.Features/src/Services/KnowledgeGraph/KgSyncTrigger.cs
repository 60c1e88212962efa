/*
 * Names what started a KG sync; Manual is the default value.
 */
namespace MdExplorer.Features.Services.KnowledgeGraph
{
    public enum KgSyncTrigger { Manual, TocGeneration, KgFileSave }
}
