using System.Diagnostics;
using System.Runtime.CompilerServices;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Conversion;

/// The download host stand-in (stubs/DownloadHost) on a port of 127.0.0.1 that the service's settings
/// name before it starts; the host itself starts with the tests that use it.
public sealed class DownloadHostFixture : IDisposable
{
    static readonly int Port = StandInServer.FreePort();
    readonly Process _process = StandInServer.Start("DownloadHost", "--urls", $"http://127.0.0.1:{Port}");

    [ModuleInitializer]
    internal static void PointTheServiceAtIt()
    {
        ServiceFixture.Environment["LocalModels__EngineReleaseUrl"] = $"http://127.0.0.1:{Port}/llama.cpp/releases/latest";
        ServiceFixture.Environment["LocalModels__ModelBaseUrl"] = $"http://127.0.0.1:{Port}/models";
    }

    public void Dispose() => StandInServer.Stop(_process);
}
