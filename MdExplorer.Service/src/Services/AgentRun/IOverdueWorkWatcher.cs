/*
 * Both members take the current time. NotifyOnce also takes a key and an Action callback and
 * returns a bool.
 */
using System;

namespace MdExplorer.Services.AgentRun
{
    public interface IOverdueWorkWatcher
    {
        int CheckDispatches(DateTime now);
        bool NotifyOnce(string projectPath, string key, DateTime now, Action tell);
    }
}
