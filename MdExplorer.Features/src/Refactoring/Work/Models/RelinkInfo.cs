/*
 * Carries seven public string fields: a linked command, plus old and new relative paths, full
 * paths and file names.
 */
namespace MdExplorer.Features.Refactoring.Work.Models
{
    public class RelinkInfo
    {
        public string LinkedCommand;
        public string NewRelativePath;
        public string OldRelativePath;
        public string NewFullPath;
        public string OldFullPath;
        public string NewFileName;
        public string OdlFileName;
    }
}
