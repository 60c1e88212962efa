using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Conversion;

/// The download host stand-in (stubs/DownloadHost) on a port of 127.0.0.1 that the service's settings
/// name before it starts; the host itself starts with the tests that use it.
public sealed class DownloadHostFixture : IDisposable
{
    static readonly int Port = FreePort();
    readonly Process _process;

    [ModuleInitializer]
    internal static void PointTheServiceAtIt()
    {
        ServiceFixture.Environment["LocalModels__EngineReleaseUrl"] = $"http://127.0.0.1:{Port}/llama.cpp/releases/latest";
        ServiceFixture.Environment["LocalModels__ModelBaseUrl"] = $"http://127.0.0.1:{Port}/models";
    }

    public DownloadHostFixture()
    {
        var dll = Path.Combine(ServiceFixture.RepoRoot, "stubs", "DownloadHost", "bin", ServiceFixture.Configuration, "net10.0", "DownloadHost.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)! };
        foreach (var arg in new[] { dll, "--urls", $"http://127.0.0.1:{Port}" }) start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        var listening = new TaskCompletionSource();
        _process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult(); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) throw new InvalidOperationException("The download host did not start");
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
