using System.Reflection;
using System.Text.Json;
using MdExplorer.RemoteProtocol;

// mde-remote <root>: serves one folder over stdin/stdout, one JSON request line in, one response line out.
// The first line written is the hello; the process ends with the end of its input.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: mde-remote <root folder>");
    return AgentProtocol.ExitBadArguments;
}

RemoteWorkspace workspace;
try { workspace = new RemoteWorkspace(args[0]); }
catch (DirectoryNotFoundException ex)
{
    Console.Error.WriteLine(ex.Message);
    return AgentProtocol.ExitRootNotFound;
}

var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = false, NewLine = "\n" };
var version = typeof(AgentProtocol).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0";
var hello = new RemoteResponse { Id = 0, Ok = true, Hello = new() { Protocol = AgentProtocol.Version, Version = version, Root = workspace.Root } };
output.WriteLine(JsonSerializer.Serialize(hello, RemoteJson.Default.RemoteResponse));
output.Flush();

var input = new StreamReader(Console.OpenStandardInput());
while (input.ReadLine() is { } line)
{
    if (line.Length == 0)
        continue;
    output.WriteLine(JsonSerializer.Serialize(WorkspaceDispatcher.Handle(workspace, line), RemoteJson.Default.RemoteResponse));
    output.Flush();
}
return 0;
