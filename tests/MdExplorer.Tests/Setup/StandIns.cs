using System.Runtime.CompilerServices;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Setup;

/// The codex and winget stand-ins, first on the PATH of the service the tests start.
static class StandIns
{
    public static string CodexFolder => Path.Combine(ServiceFixture.RepoRoot, "stubs", "codex", "bin", ServiceFixture.Configuration, "net10.0");
    public static string Codex => Path.Combine(CodexFolder, "codex");

    [ModuleInitializer]
    internal static void PutOnPath()
    {
        var path = ServiceFixture.Environment.GetValueOrDefault("PATH") ?? Environment.GetEnvironmentVariable("PATH");
        ServiceFixture.Environment["PATH"] = string.Join(Path.PathSeparator, CodexFolder, Path.Combine(ServiceFixture.RepoRoot, "stubs", "winget"), path);
    }
}

/// The service in this test process, whose PATH has no codex.
public sealed class InProcessService : IDisposable
{
    public Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program> Factory { get; }

    public InProcessService()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("mde-home").FullName);
        Factory = new Microsoft.AspNetCore.Mvc.Testing.WebApplicationFactory<Program>()
            .WithWebHostBuilder(b => b.UseSetting("Urls", "http://127.0.0.1:0"));
    }

    public void Dispose() => Factory.Dispose();
}
