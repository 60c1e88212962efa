using System.Diagnostics;
using System.Runtime.CompilerServices;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeGraph;

/// The Fuseki stand-in (stubs/Fuseki, its dataset "code" in memory) on a port of 127.0.0.1 that the
/// service's settings name before it starts (Fuseki:Endpoint); one for the "service" collection.
public sealed class FusekiFixture : IDisposable
{
    static readonly int Port = StandInServer.FreePort();
    readonly Process _process = StandInServer.Start("Fuseki", $"--port={Port}", "/code");

    [ModuleInitializer]
    internal static void PointTheServiceAtIt() => ServiceFixture.Environment["Fuseki__Endpoint"] = $"http://127.0.0.1:{Port}";

    public void Dispose() => StandInServer.Stop(_process);
}
