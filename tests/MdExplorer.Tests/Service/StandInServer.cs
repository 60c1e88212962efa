using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MdExplorer.Tests.Service;

/// A web stand-in of stubs/ started from its build output on a port of 127.0.0.1, which the tests pick before the
/// service starts so that its settings can name it.
public static class StandInServer
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// Starts stubs/{project} with its arguments (the port among them) and returns once it listens.
    public static Process Start(string project, params string[] arguments)
    {
        var dll = Path.Combine(ServiceFixture.RepoRoot, "stubs", project, "bin", ServiceFixture.Configuration, "net10.0", project + ".dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)! };
        foreach (var arg in arguments.Prepend(dll)) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        var listening = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult(); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) throw new InvalidOperationException($"The {project} stand-in did not start");
        return process;
    }

    public static void Stop(Process process)
    {
        try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
