/*
 * Runs the built mde-remote agent with dotnet and talks to it over line-delimited JSON on its
 * stdin and stdout. The agent's first line is a hello with the protocol version and root. After
 * that, each request written as one line gets one response line carrying the same Id. The tests
 * cover listing, reading, grep, stamped writes, confinement to the root, exit on closed stdin, and
 * the exit codes for missing arguments and a missing root.
 */
using System.Diagnostics;
using System.Text.Json;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Tests.Remote;

/// The built mde-remote serves a folder over its stdin/stdout.
public class RemoteAgentTests
{
    /// <summary>
    /// The agent dll is taken from the test output folder. Arguments are added one by one, so a
    /// path with spaces stays one argument.
    /// </summary>
    static Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "mde-remote.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    /// <summary>
    /// Writes one request line and flushes so the agent receives it, then blocks until one response
    /// line arrives.
    /// </summary>
    static RemoteResponse Ask(Process agent, RemoteRequest request)
    {
        agent.StandardInput.WriteLine(JsonSerializer.Serialize(request, RemoteJson.Default.RemoteRequest));
        agent.StandardInput.Flush();
        return JsonSerializer.Deserialize(agent.StandardOutput.ReadLine()!, RemoteJson.Default.RemoteResponse)!;
    }

    [Fact]
    public void ServesAFolderOverStdio()
    {
        var root = Directory.CreateTempSubdirectory("mde-agent").FullName;
        File.WriteAllText(Path.Combine(root, "a.txt"), "hello\n");
        Directory.CreateDirectory(Path.Combine(root, ".git"));
        File.WriteAllText(Path.Combine(root, ".git", "config"), "hello\n");
        using var agent = Start(root);

        // The hello must be read first, since it is the agent's first line, before any answer.
        var hello = JsonSerializer.Deserialize(agent.StandardOutput.ReadLine()!, RemoteJson.Default.RemoteResponse)!;
        Assert.Equal(AgentProtocol.Version, hello.Hello!.Protocol);
        Assert.Equal(root, hello.Hello.Root);

        var list = Ask(agent, new RemoteRequest { Id = 1, Op = "list", Path = "" });
        Assert.Equal(1, list.Id);
        // Only a.txt is listed; the .git folder is left out.
        Assert.Equal("a.txt", Assert.Single(list.Entries!).Name);

        var read = Ask(agent, new RemoteRequest { Id = 2, Op = "read", Path = "a.txt" });
        Assert.Equal("hello\n", read.Text);
        // The search, like every other walk, leaves the repository's own folder out.
        var found = Ask(agent, new RemoteRequest { Id = 7, Op = "grep", Path = "", Pattern = "hello" });
        Assert.Equal("a.txt", Assert.Single(found.Hits!).Path);

        // A stamp that does not match the file's current one refuses the write with code changed.
        var stale = Ask(agent, new RemoteRequest { Id = 3, Op = "write", Path = "a.txt", Text = "x", Stamp = "1-1" });
        Assert.False(stale.Ok);
        Assert.Equal("changed", stale.Error!.Code);

        // The stamp returned by the read matches, so this write goes through.
        var written = Ask(agent, new RemoteRequest { Id = 4, Op = "write", Path = "a.txt", Text = "bye\n", Stamp = read.Stamp });
        Assert.True(written.Ok);
        Assert.Equal("bye\n", File.ReadAllText(Path.Combine(root, "a.txt")));

        var outside = Ask(agent, new RemoteRequest { Id = 5, Op = "read", Path = "../etc/passwd" });
        Assert.Equal("outside_root", outside.Error!.Code);
        Assert.True(Ask(agent, new RemoteRequest { Id = 6, Op = "stat", Path = "a.txt" }).Ok);

        // Closing stdin ends the agent, which must exit with code 0 within ten seconds.
        agent.StandardInput.Close();
        Assert.True(agent.WaitForExit(10000));
        Assert.Equal(0, agent.ExitCode);
    }

    [Fact]
    public void ExitCodesForBadArgumentsAndMissingRoot()
    {
        // With no root argument, the agent exits with the bad-arguments code.
        using var none = Start();
        Assert.True(none.WaitForExit(10000));
        Assert.Equal(AgentProtocol.ExitBadArguments, none.ExitCode);

        using var missing = Start(Path.Combine(Path.GetTempPath(), "mde-no-such-root-" + Guid.NewGuid()));
        Assert.True(missing.WaitForExit(10000));
        Assert.Equal(AgentProtocol.ExitRootNotFound, missing.ExitCode);
        // A missing root produces no output at all, not even the hello line.
        Assert.Equal("", missing.StandardOutput.ReadToEnd());
    }
}
