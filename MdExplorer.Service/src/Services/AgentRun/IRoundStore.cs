/*
 * Refresh takes an optional Action<Action> named exclusive, which defaults to null. Exclusive<T>
 * takes a Func<T> and returns T. Publish and PublishPath each return a string.
 */
using System;

namespace MdExplorer.Services.AgentRun
{
    public interface IRoundStore
    {
        bool IsAvailable(string projectPath);
        string Root(string projectPath);
        void Refresh(string projectPath, Action<Action> exclusive = null);
        string Publish(string projectPath, string roundId, string message);
        string PublishPath(string projectPath, string relativePath, string message);
        T Exclusive<T>(string projectPath, Func<T> work);
    }
}
