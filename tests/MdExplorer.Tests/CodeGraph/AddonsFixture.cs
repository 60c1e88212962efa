using System.Diagnostics;
using System.Runtime.CompilerServices;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeGraph;

/// The add-on server stand-in (stubs/Addons) on a port of 127.0.0.1 that the service's settings name
/// (MdExplorer:GrammarApiUrl) before it starts; the stand-in itself starts with the tests that use it.
public sealed class AddonsFixture : IDisposable
{
    static readonly int Port = StandInServer.FreePort();
    public static string BaseUrl { get; } = $"http://127.0.0.1:{Port}/api/addons";
    public HttpClient Http { get; } = new() { BaseAddress = new Uri(BaseUrl + "/") };
    readonly Process _process = StandInServer.Start("Addons", "--urls", $"http://127.0.0.1:{Port}");

    [ModuleInitializer]
    internal static void PointTheServiceAtIt() => ServiceFixture.Environment["MdExplorer__GrammarApiUrl"] = BaseUrl;

    public void Dispose()
    {
        Http.Dispose();
        StandInServer.Stop(_process);
    }
}
