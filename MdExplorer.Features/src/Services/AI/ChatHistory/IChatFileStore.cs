namespace MdExplorer.Features.Services.AI.ChatHistory;

/// The chat files, one per thread, under the chats folder: where a thread's file goes, appending its
/// events, reading them back, deleting the file.
public interface IChatFileStore
{
    string RelativePathFor(string projectPath, Guid threadId);
    void Append(string relativePath, IReadOnlyList<ChatRecordEvent> events);
    ChatFileContent Read(string relativePath);
    bool Delete(string relativePath);
}
