/*
 * Tests a code root on an ssh server end to end. It publishes the remote agent when absent, starts
 * a private sshd on a free loopback port with fresh keys, and appends a host alias to the
 * service's ssh config. It then browses, links, reads and writes through the service. Browsing
 * first answers with a consent request, and succeeds once the server settings allow the upload.
 * The sshd process is killed in finally, whether the test passes or fails.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.CodeRoots;

/// The running service: a code root on an ssh server (Debian's sshd on 127.0.0.1 with a
/// key made here, reached by a host alias of the service's ~/.ssh/config), served by the uploaded
/// mde-remote.
[Collection("service")]
public class RemoteCodeRootsTests(ServiceFixture service)
{
    /// <summary>
    /// Runs a program to completion and captures stdout and stderr. A nonzero exit fails the test
    /// and shows the combined output.
    /// </summary>
    static string Run(string program, params string[] args)
    {
        var psi = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program}: {output}");
        return output;
    }

    /// The agent where the service looks for it, published by the project's script when missing.
    static void PublishAgent()
    {
        // The service's build output for the current configuration. The agent binary is expected
        // under Binaries/remote/linux-x64 there.
        var output = Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.Service", "bin", ServiceFixture.Configuration, "net10.0");
        if (!File.Exists(Path.Combine(output, "Binaries", "remote", "linux-x64", "mde-remote")))
            Run("bash", Path.Combine(ServiceFixture.RepoRoot, "MdExplorer.RemoteAgent", "publish-linux-x64.sh"), output);
    }

    static (Process Sshd, int Port) StartSshd(string dir)
    {
        // One key is made for the host and one for the client, and the client's public key becomes
        // the only authorized key.
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(dir, "host_key"));
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(dir, "id_ed25519"));
        File.Copy(Path.Combine(dir, "id_ed25519.pub"), Path.Combine(dir, "authorized_keys"));
        // Binding to port 0 lets the system pick a free port. The port is released at once so sshd
        // can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // Key login only, on loopback only, with PAM off. StrictModes is off so sshd does not
        // check the permissions of the temp folder.
        File.WriteAllText(Path.Combine(dir, "sshd_config"), $"""
            Port {port}
            ListenAddress 127.0.0.1
            HostKey {dir}/host_key
            PidFile {dir}/sshd.pid
            AuthorizedKeysFile {dir}/authorized_keys
            PasswordAuthentication no
            KbdInteractiveAuthentication no
            UsePAM no
            StrictModes no
            """);
        // When the test runs as root, sshd expects /run/sshd to exist.
        if (Environment.UserName == "root") Directory.CreateDirectory("/run/sshd");
        // -D keeps sshd in the foreground, so this Process is the daemon itself and can be killed
        // at the end.
        var sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd") { ArgumentList = { "-D", "-f", Path.Combine(dir, "sshd_config") } })!;
        // Waits up to 50 times 100 ms for the port to accept connections, and goes on even if it
        // never does.
        for (var i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);
        return (sshd, port);
    }

    static bool Listening(int port)
    {
        // A connection that succeeds means something is listening on the port.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public async Task ServesARootOnAnSshServerAfterConsent()
    {
        PublishAgent();
        var dir = Directory.CreateTempSubdirectory("mde-ssh").FullName;
        var (sshd, port) = StartSshd(dir);
        try
        {
            // Putting the port in the alias makes it unique to this run within the shared config
            // file.
            var alias = "mde-test-" + port;
            Directory.CreateDirectory(Path.Combine(service.DataHome, ".ssh"));
            // Appended to the ssh config under the service's data home. accept-new with a
            // known_hosts file in the temp folder lets the first connection record the host key
            // without a prompt.
            File.AppendAllText(Path.Combine(service.DataHome, ".ssh", "config"), $"""

                Host {alias}
                  HostName 127.0.0.1
                  Port {port}
                  User {Environment.UserName}
                  IdentityFile {dir}/id_ed25519
                  IdentitiesOnly yes
                  UserKnownHostsFile {dir}/known_hosts
                  StrictHostKeyChecking accept-new

                """);
            var server = Directory.CreateTempSubdirectory("mde-server").FullName;
            Directory.CreateDirectory(Path.Combine(server, "code", "src"));
            File.WriteAllText(Path.Combine(server, "code", "src", "r.txt"), "remote\n");
            var (_, project) = await service.NewProjectAsync();

            var hosts = await CodeRootsTests.Send(service.Http, "/api/coderoots/ssh-hosts");
            Assert.Contains(hosts.Body.EnumerateArray(), h => h.GetProperty("alias").GetString() == alias);

            // A blank host is rejected with 400 before any connection is tried.
            Assert.Equal(HttpStatusCode.BadRequest, (await CodeRootsTests.Send(service.Http, "/api/coderoots/server-browse?host=%20")).Status);
            var refused = await CodeRootsTests.Send(service.Http, $"/api/coderoots/server-browse?host={alias}&path={server}");
            // Without consent, browsing answers 409 with a consent object that names the
            // destination and gives a positive size.
            Assert.Equal(HttpStatusCode.Conflict, refused.Status);
            Assert.Equal(alias, refused.Body.GetProperty("consent").GetProperty("destination").GetString());
            Assert.True(refused.Body.GetProperty("consent").GetProperty("size").GetInt64() > 0);

            // Saving the settings with allowUpload and an agent folder in the temp folder gives
            // that consent.
            var saved = await CodeRootsTests.Send(service.Http, "/api/coderoots/server-settings",
                new { host = alias, agentFolder = Path.Combine(dir, "agent"), allowUpload = true });
            Assert.True(saved.Body.GetProperty("uploadAllowed").GetBoolean());
            var browse = await CodeRootsTests.Send(service.Http, $"/api/coderoots/server-browse?host={alias}&path={server}");
            Assert.True(browse.Status == HttpStatusCode.OK, browse.Body.ToString());
            Assert.Equal($"ssh://{alias}{server}", browse.Body.GetProperty("location").GetString());
            Assert.Equal(Path.Combine(server, "code"), browse.Body.GetProperty("folders")[0].GetProperty("path").GetString());

            // The root is linked by its ssh URL, pointing at the code subfolder on the server.
            var link = await CodeRootsTests.Send(service.Http, "/api/coderoots/link",
                new { projectPath = project, alias = "far", localPath = $"ssh://{alias}{server}/code" });
            Assert.True(link.Status == HttpStatusCode.OK, link.Body.ToString());
            var read = await CodeRootsTests.Send(service.Http, "/api/coderoots/files", new { projectPath = project, op = "read", path = "@far/src/r.txt" });
            Assert.Equal("remote\n", read.Body.GetProperty("text").GetString());
            await CodeRootsTests.Send(service.Http, "/api/coderoots/files",
                new { projectPath = project, op = "write", path = "@far/src/r.txt", text = "changed\n", stamp = read.Body.GetProperty("stamp").GetString() });
            // The server is this machine, so the remote write can be checked in the real file.
            Assert.Equal("changed\n", File.ReadAllText(Path.Combine(server, "code", "src", "r.txt")));
        }
        finally
        {
            sshd.Kill();
            sshd.Dispose();
        }
    }
}
