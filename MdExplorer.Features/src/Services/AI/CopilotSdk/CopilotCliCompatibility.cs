using System.Reflection;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.AI.CopilotSdk;

/// <summary>
/// Recognises why the Copilot CLI refused to work with MdExplorer and says what to do about it.
///
/// The CLI powers the document agent. Its protocol must match the SDK build MdExplorer uses; when it
/// does not, the CLI refuses to start with a protocol version mismatch. This class classifies the
/// failure (protocol mismatch or missing sign-in), reads the installed CLI version, and builds the
/// message for the chat, in the language of the chat. It does not install or update anything itself.
/// </summary>
public static class CopilotCliCompatibility
{
    /// <summary>What the CLI writes when it refuses to start because of its protocol version.</summary>
    private const string MismatchMarker = "protocol version mismatch";

    /// <summary>The marker in the message the Copilot CLI gives when it has no sign-in.</summary>
    private const string NotAuthenticatedMarker = "Not authenticated";

    /// <summary>Whether <paramref name="ex"/> is a refusal to start due to protocol mismatch, at any level of the exception chain.</summary>
    public static bool IsProtocolMismatch(Exception ex)
    {
        // The whole InnerException chain is searched, so the marker is found even when the failure
        // is wrapped.
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e.Message?.IndexOf(MismatchMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    /// <summary>Whether <paramref name="ex"/> is the refusal to connect because Copilot has no sign-in, at any level of the exception chain.</summary>
    /// <remarks>
    /// There is no structured signal for this case: the message is the only observable one.
    /// </remarks>
    public static bool IsNotAuthenticated(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
            if (e.Message?.IndexOf(NotAuthenticatedMarker, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    /// <summary>The sentence telling the user how to sign in. <paramref name="target"/> is the external binary in use; null when it does not resolve.</summary>
    public static string DescribeNotAuthenticated(string? target)
    {
        // When no target resolves, the user is told to start the bare command name.
        var whereIt = target != null ? $"avvia questo programma: `{target}`" : "avvia `copilot`";
        var whereItEn = target != null ? $"start this program: `{target}`" : "start `copilot`";
        return UiText.Say(
            $"Copilot non ha un accesso su questo computer: MdExplorer non può leggere i modelli né "
            + $"fargli domande. Apri un terminale, {whereIt}, scrivi `/login` e completa l'accesso nel "
            + "browser; poi riapri il progetto.",
            $"Copilot is not logged in on this computer: MdExplorer cannot read its models nor ask it "
            + $"anything. Open a terminal, {whereItEn}, type `/login` and complete the sign-in in the "
            + "browser; then reopen the project.");
    }

    /// <summary>
    /// The \b boundaries keep digits glued to letters out. "copilot 0.0.354" yields "0.0.354", and
    /// a suffix such as "-beta" is not part of the match.
    /// </summary>
    static readonly Regex VersionPattern = new Regex(@"\b(\d+)\.(\d+)\.(\d+)\b", RegexOptions.Compiled);

    /// <summary>The Copilot CLI version this build is made for; null in a build that did not declare one.</summary>
    /// <remarks>
    /// Read from the assembly's <see cref="AssemblyMetadataAttribute"/> with the key `CopilotCliVersion`.
    /// </remarks>
    public static string? ExpectedCliVersion { get; } = typeof(CopilotCliCompatibility).Assembly
        .GetCustomAttributes(typeof(AssemblyMetadataAttribute), inherit: false)
        .OfType<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "CopilotCliVersion")?
        .Value;

    /// <summary>The first `major.minor.patch` in <paramref name="output"/>; null if it has none.</summary>
    public static string? ParseVersion(string? output)
    {
        // Null output is treated as empty text and gives null.
        var match = VersionPattern.Match(output ?? "");
        return match.Success ? match.Value : null;
    }

    /// <summary>Which of <paramref name="a"/>, <paramref name="b"/> sorts first; null if either has no version.</summary>
    public static int? CompareVersions(string? a, string? b)
    {
        var ma = VersionPattern.Match(a ?? "");
        var mb = VersionPattern.Match(b ?? "");
        if (!ma.Success || !mb.Success)
            return null;
        // Each part is compared as a number, so 0.0.10 sorts after 0.0.9, where a string
        // comparison would put it first.
        for (int i = 1; i <= 3; i++)
        {
            var cmp = int.Parse(ma.Groups[i].Value).CompareTo(int.Parse(mb.Groups[i].Value));
            if (cmp != 0)
                return cmp;
        }
        return 0;
    }

    /// <summary>The sentence that reaches the chat: both versions where known, and the command to run.</summary>
    public static string DescribeMismatch(string? installed, string? expected, string sdkMessage)
    {
        var whatIsThere = installed != null
            ? $"la CLI di Copilot installata è la {installed}"
            : "la versione della CLI di Copilot installata non si legge";
        var theirWhatIsThere = installed != null
            ? $"the installed Copilot CLI is {installed}"
            : "the version of the installed Copilot CLI cannot be read";
        var whatWeAreIn = expected != null
            ? $"MdExplorer è fatto per la {expected}"
            : "MdExplorer non sa per quale versione è fatto";
        var theirWhatWeAreIn = expected != null
            ? $"MdExplorer is built for {expected}"
            : "MdExplorer does not know which version it is built for";
        // CompareVersions gives null when either version is unknown, and null < 0 is false. So
        // only an installed CLI known to be older gets "copilot update". Newer, equal or
        // unreadable pins to the expected version with npm, or takes the latest when none is
        // declared. Example: installed 0.0.350 against expected 0.0.354 gives "copilot update".
        var installCommand = CompareVersions(installed, expected) < 0
            ? "copilot update"
            : expected != null ? $"npm install -g @github/copilot@{expected}" : "npm install -g @github/copilot";
        return UiText.Say(
            $"Copilot e MdExplorer non parlano la stessa versione del protocollo: {whatIsThere}, "
            + $"{whatWeAreIn}. Esegui `{installCommand}` e riapri MdExplorer. (Copilot: {sdkMessage})",
            $"Copilot and MdExplorer do not speak the same protocol version: {theirWhatIsThere}, "
            + $"{theirWhatWeAreIn}. Run `{installCommand}` and reopen MdExplorer. (Copilot: {sdkMessage})");
    }

    /// <summary>What the CLI in use says to `--version`, in a process of its own.</summary>
    /// <remarks>`--no-auto-update` keeps the CLI from updating itself. If the attempt
    /// fails or takes longer than 15 seconds, the result is null.</remarks>
    public static async System.Threading.Tasks.Task<string?> ReadInstalledVersionAsync(System.Threading.CancellationToken ct = default)
    {
        try
        {
            var (exe, prefix) = MdExplorer.Features.Services.AI.CopilotAcp.CopilotProcessLauncher.ResolveStdioTarget();
            var psi = new System.Diagnostics.ProcessStartInfo(exe)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The prefix arguments go first, ahead of the CLI's own flags; a null prefix adds
            // none.
            foreach (var p in prefix ?? System.Linq.Enumerable.Empty<string>())
                psi.ArgumentList.Add(p);
            psi.ArgumentList.Add("--no-auto-update");
            psi.ArgumentList.Add("--version");
            using var process = System.Diagnostics.Process.Start(psi);
            if (process == null)
                return null;
            // The timer is linked to the caller's token, so either the 15 seconds or the caller's
            // cancellation stops the wait.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(System.TimeSpan.FromSeconds(15));
            // Read BEFORE the wait and in parallel: with both pipes redirected the child can block on
            // a full pipe and never exit.
            var readStdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var readStderr = process.StandardError.ReadToEndAsync(timeout.Token);
            try
            {
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                // The whole tree is killed, not just the first process. Kill can throw if the
                // process has already exited, and that is ignored.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Both the timeout and the caller's cancellation during the wait end here with
                // null.
                return null;
            }
            // Depending on the CLI build the version line is on stdout or on stderr: stdout first.
            var fromStdout = ParseVersion(await readStdout.ConfigureAwait(false));
            // stderr is awaited only when stdout has no version in it.
            return fromStdout ?? ParseVersion(await readStderr.ConfigureAwait(false));
        }
        catch (System.Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Builds the exception to show in the chat — the message of the SDK and both versions.</summary>
    public static async System.Threading.Tasks.Task<System.InvalidOperationException> ExplainAsync(
        Exception ex, System.Threading.CancellationToken ct = default)
    {
        var installed = await ReadInstalledVersionAsync(ct).ConfigureAwait(false);
        // ex stays the inner exception, so the original failure remains reachable by the chain
        // walks above.
        return new System.InvalidOperationException(
            DescribeMismatch(installed, ExpectedCliVersion, ex.Message), ex);
    }
}
