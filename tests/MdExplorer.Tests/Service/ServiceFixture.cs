using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace MdExplorer.Tests.Service;

/// The real service, started from its build output on a free port of 127.0.0.1, with its data folder
/// (XDG_CONFIG_HOME) in a temporary folder. One for the whole test run.
public sealed class ServiceFixture : IDisposable
{
    public static string RepoRoot { get; } = FindRepoRoot();
    public string DataHome { get; } = Directory.CreateTempSubdirectory("mde-home").FullName;
    public string BaseUrl { get; }
    public HttpClient Http { get; }
    readonly Process _process;
    readonly List<string> _output = [];

    public ServiceFixture()
    {
        var dll = Path.Combine(RepoRoot, "MdExplorer.Service", "bin", Configuration, "net10.0", "MdExplorer.Service.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)! };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add("http://127.0.0.1:0");
        psi.Environment["XDG_CONFIG_HOME"] = DataHome;
        psi.Environment["HOME"] = DataHome;
        foreach (var (key, value) in Environment) psi.Environment[key] = value;
        _process = Process.Start(psi)!;
        var listening = new TaskCompletionSource<string>();
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (_output) _output.Add(e.Data);
            var at = e.Data.IndexOf("Now listening on: ", StringComparison.Ordinal);
            if (at >= 0) listening.TrySetResult(e.Data[(at + "Now listening on: ".Length)..].Trim());
        };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new InvalidOperationException("The service did not start:\n" + Output);
        BaseUrl = listening.Task.Result;
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl), Timeout = TimeSpan.FromMinutes(3) };
    }

    /// Variables the service gets beyond its data folder; filled by the stand-ins' fixtures before start.
    public static Dictionary<string, string> Environment { get; } = [];

    public string Output { get { lock (_output) return string.Join("\n", _output); } }

    public static string Configuration =>
        new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    /// Registers a new project folder (made empty under a temporary folder) and returns its id and path.
    public async Task<(Guid Id, string Path)> NewProjectAsync(bool git = false, Action<string>? fill = null)
    {
        var path = Directory.CreateTempSubdirectory("mde-project").FullName;
        fill?.Invoke(path);
        var response = await Http.PostAsJsonAsync("/api/MdProjects", new { path, initializeGit = git });
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        return (body.GetProperty("id").GetGuid(), body.GetProperty("path").GetString()!);
    }

    public void Dispose()
    {
        Http.Dispose();
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }

    static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "MdExplorer.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("MdExplorer.sln not found above the tests");
    }
}

[CollectionDefinition("service")]
/// The Fuseki stand-in is one for the collection: the code graph tests of every class share it.
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>, ICollectionFixture<CodeGraph.FusekiFixture>;
