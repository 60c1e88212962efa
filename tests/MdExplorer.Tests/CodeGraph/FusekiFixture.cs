using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeGraph;

/// The Fuseki stand-in (stubs/Fuseki, its dataset "code" in memory) on a port of 127.0.0.1 that the
/// service's settings name before it starts (Fuseki:Endpoint); one for the "service" collection.
public sealed class FusekiFixture : IDisposable
{
    static readonly int Port = FreePort();
    readonly Process _process;

    [ModuleInitializer]
    internal static void PointTheServiceAtIt() => ServiceFixture.Environment["Fuseki__Endpoint"] = $"http://127.0.0.1:{Port}";

    public FusekiFixture()
    {
        var dll = Path.Combine(ServiceFixture.RepoRoot, "stubs", "Fuseki", "bin", ServiceFixture.Configuration, "net10.0", "Fuseki.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)! };
        foreach (var arg in new[] { dll, $"--port={Port}", "/code" }) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        var listening = new TaskCompletionSource();
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult(); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) throw new InvalidOperationException("The Fuseki stand-in did not start");
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
