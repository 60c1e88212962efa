/*
 * Per-project bindings from alias to local path, read and written by Get, Set and Remove.
 * Dismissed reminders are read as a string collection and written as an alias sequence.
 */
using System.Collections.Generic;

namespace MdExplorer.Services.CodeGraph
{
    public interface ICodeRootBindingStore
    {
        string Get(string projectPath, string alias);

        void Set(string projectPath, string alias, string localPath);

        void Remove(string projectPath, string alias);

        IReadOnlyCollection<string> DismissedReminders(string projectPath);

        void DismissReminders(string projectPath, IEnumerable<string> aliases);
    }
}
