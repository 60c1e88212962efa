/*
 * Turns failures of the ssh transport into bilingual, user-facing RemoteUnavailableException
 * messages, each tagged with the RemoteGate that failed. StartSsh wraps the launch of the local
 * ssh program. AccessFailure reads ssh's stderr for known phrases, and StartFailure routes on the
 * exit code of the remote start, handing 255 back to AccessFailure. CommandsRefused and
 * AgentFolderNotWritable build fixed messages for the two remaining gates. Every message passes
 * both the Italian and the English wording to UiText.Say and ends with Detail, a short bracketed
 * tail of the raw output.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.RemoteFolders;

namespace MdExplorer.Services.RemoteFolders;

/// <summary>
/// Translates machine-level failures into the words of the users: exit codes
/// 255/126/127 are SSH's, the stderr text (already collected by the caller)
/// is the original for the rest. One place for all, so that every surface
/// (API error body, UI JSON, log) sees the same explanation.
/// </summary>
public static class RemoteDiagnosis
{
    /// <summary>
    /// Exit status ssh itself reports when the connection or login fails, as opposed to a status of
    /// the remote command.
    /// </summary>
    public const int SshFailed = 255;
    /// <summary>
    /// Shell convention: the command was found but could not be executed.
    /// </summary>
    public const int CannotExecute = 126;
    /// <summary>
    /// Shell convention: the command was not found.
    /// </summary>
    public const int CommandNotFound = 127;

    /// <summary>
    /// Starts the local half of the transport and explains a missing
    /// program: ProcessStartInfo.UseShellExecute is false on every OS
    /// (the remote command is an argument vector), so a missing ssh
    /// arrives as Win32 error 2 — a PATH with no explanation. One place
    /// for both callers; the wording follows Needs-PATH §2.
    /// </summary>
    public static Process StartSsh(ProcessStartInfo psi)
    {
        // A missing executable surfaces as Win32Exception, which is converted below; any other
        // exception from Process.Start propagates unchanged.
        try
        {
            // A null result from Process.Start is reported as an Access failure as well, so
            // callers only ever handle RemoteUnavailableException.
            return Process.Start(psi)
                ?? throw new RemoteUnavailableException(
                    RemoteGate.Access,
                    psi.FileName + ": process not started");
        }
        catch (Win32Exception ex)
        {
            // The advice differs by OS only in how to install the client: Windows optional
            // features versus a distribution package.
            var how = OperatingSystem.IsWindows()
                ? UiText.Say(
                    $"il programma «{psi.FileName}» non c'è: installa il client OpenSSH " +
                    "(Impostazioni → App → Funzionalità facoltative → Client OpenSSH) e " +
                    "riavvia MdExplorer.",
                    $"the program «{psi.FileName}» is missing: install the OpenSSH client " +
                    "(Settings → Apps → Optional features → OpenSSH Client) and restart " +
                    "MdExplorer.")
                : UiText.Say(
                    $"il programma «{psi.FileName}» non c'è: installa il client OpenSSH " +
                    "(es. pacchetto openssh-client) e riavvia MdExplorer.",
                    $"the program «{psi.FileName}» is missing: install the OpenSSH client " +
                    "(e.g. the openssh-client package) and restart MdExplorer.");
            // The system's own error text follows in brackets, so the plain-language advice comes
            // first and the raw cause is not lost.
            throw new RemoteUnavailableException(RemoteGate.Access, how + Detail(ex.Message));
        }
    }

    /// <summary>ssh could not even arrive: key, host check, name, network.</summary>
    public static RemoteUnavailableException AccessFailure(string destination, string stderr)
    {
        // A null stderr is treated as empty: no phrase matches, the generic message is chosen and
        // Detail adds nothing.
        var t = stderr ?? string.Empty;
        // Each branch below fills both languages; they are combined only once, in the return.
        string it, en;
        // Checked before "Host key verification failed" because ssh prints that line too when the
        // key has changed; the reverse order would turn a possible interception warning into a
        // harmless "accept the key" hint.
        if (Has(t, "REMOTE HOST IDENTIFICATION HAS CHANGED"))
        {
            it = $"la chiave dell'host di {destination} è CAMBIATA rispetto a known_hosts. " +
                 "Può essere un server reinstallato o qualcuno in mezzo: verifica con chi lo " +
                 "amministra, poi correggi known_hosts (ssh-keygen -R …).";
            en = $"the host key of {destination} has CHANGED compared to known_hosts. " +
                 "It may be a reinstalled server or someone in the middle: check with its " +
                 "administrator, then fix known_hosts (ssh-keygen -R …).";
        }
        else if (Has(t, "Host key verification failed"))
        {
            // An unknown host: the user is told to connect once from a terminal, since MDE does
            // not answer the host-key prompt itself.
            it = $"{destination} non è ancora tra gli host conosciuti (known_hosts). " +
                 "Collegati una volta dal terminale (ssh " + destination +
                 ") e accetta la sua chiave.";
            en = $"{destination} is not among the known hosts yet (known_hosts). " +
                 "Connect once from the terminal (ssh " + destination +
                 ") and accept its key.";
        }
        else if (Has(t, "Permission denied"))
        {
            // With no usable key the only way forward is key setup, hence the ssh-copy-id
            // suggestion.
            it = $"accesso negato a {destination}. MDE non chiede password: serve una chiave SSH. " +
                 "Dal terminale: ssh-copy-id " + destination + " (o aggiungi la chiave a ssh-agent).";
            en = $"access denied to {destination}. MDE does not ask for passwords: an SSH key is " +
                 "needed. From the terminal: ssh-copy-id " + destination +
                 " (or add the key to ssh-agent).";
        }
        else if (Has(t, "Could not resolve hostname"))
        {
            // Name resolution failed, which may also mean an alias missing from the ssh config.
            it = "il nome «" + destination + "» non si risolve: controlla il nome o l'alias " +
                 "in ~/.ssh/config.";
            en = "the name «" + destination + "» does not resolve: check the name or the alias " +
                 "in ~/.ssh/config.";
        }
        else if (Has(t, "Connection refused") || Has(t, "timed out")
                 || Has(t, "No route to host") || Has(t, "Network is unreachable"))
        {
            // Several distinct network errors share one message because the user's remedy is the
            // same.
            it = destination + " non risponde (rete, VPN, porta o server spento).";
            en = destination + " does not answer (network, VPN, port or server down).";
        }
        else
        {
            // Fallback when no known phrase appears; the raw stderr in Detail is then the only
            // specific information.
            it = "ssh non è riuscito a entrare in " + destination + ".";
            en = "ssh could not get into " + destination + ".";
        }
        // Every branch yields the Access gate; only the text differs.
        return new RemoteUnavailableException(
            RemoteGate.Access, UiText.Say(it, en) + Detail(t));
    }

    /// <summary>Ssh entered, the MDE Remote process did not start (diagnostic probe).</summary>
    public static RemoteUnavailableException StartFailure(
        RemoteLocation location, int? exitCode, string stderr)
    {
        // A null exitCode, meaning no status was obtained, falls to the default branch.
        switch (exitCode)
        {
            case SshFailed:
                // 255 means ssh never got in, so stderr is read as an access problem, using the
                // destination rather than the host.
                return AccessFailure(location.Destination, stderr);
            case CannotExecute:
                // 126: the agent file exists but the system refuses to run it, typically because
                // of noexec mounts or security policy.
                return new RemoteUnavailableException(RemoteGate.Execution,
                    UiText.Say(
                        $"su {location.Host} MDE Remote non si può eseguire: la home è probabilmente " +
                        "montata «noexec», oppure una regola di sicurezza (SELinux, fapolicyd, " +
                        "antivirus) blocca i programmi nuovi. Scegli un'altra cartella per MDE " +
                        $"Remote di questo server (una che permetta di eseguire programmi), o " +
                        $"chiedi a chi amministra il server di autorizzarlo.",
                        $"on {location.Host} MDE Remote cannot be executed: the home is probably " +
                        "mounted «noexec», or a security rule (SELinux, fapolicyd, antivirus) blocks " +
                        $"new programs. Choose another MDE Remote folder for this server (one that " +
                        $"allows running programs), or ask the server administrator to allow it.")
                    + Detail(stderr));
            // 127: the uploaded agent is not at the expected path.
            case CommandNotFound:
                return new RemoteUnavailableException(RemoteGate.Execution,
                    UiText.Say(
                        $"su {location.Host} MDE Remote non c'è dove MDE l'ha caricato.",
                        $"on {location.Host} MDE Remote is not where MDE uploaded it.")
                    + Detail(stderr));
            // Exit 3 is reported as the Folder gate: the requested path is absent or invisible to
            // the SSH user.
            case 3:
                return new RemoteUnavailableException(RemoteGate.Folder,
                    UiText.Say(
                        $"la cartella {location.Path} non c'è su {location.Host} " +
                        "(o l'utente SSH non la vede).",
                        $"the folder {location.Path} is not on {location.Host} " +
                        "(or the SSH user cannot see it).")
                    + Detail(stderr));
            // Any other code, or none, is reported with the code itself; for example a null code
            // reads "exit none".
            default:
                return new RemoteUnavailableException(RemoteGate.Unexpected,
                    UiText.Say(
                        $"{location}: MDE Remote non è partito (uscita {exitCode?.ToString() ?? "nessuna"}).",
                        $"{location}: MDE Remote did not start (exit {exitCode?.ToString() ?? "none"}).")
                    + Detail(stderr));
        }
    }

    /// <summary>Authenticated, but the account only runs sftp: the remote folder cannot work there.</summary>
    public static RemoteUnavailableException CommandsRefused(string destination, string output) =>
        new(RemoteGate.Commands, UiText.Say(
                $"l'account su {destination} non permette di eseguire comandi (solo SFTP o " +
                "shell ristretta): con questo account la cartella remota non può funzionare.",
                $"the account on {destination} does not allow running commands (SFTP only or " +
                "restricted shell): the remote folder cannot work with this account.")
            + Detail(output));

    /// <summary>Ssh entered, but it cannot write where MDE keeps the agent.</summary>
    public static RemoteUnavailableException AgentFolderNotWritable(
        string destination, string folder, string output) =>
        new(RemoteGate.AgentFolder, UiText.Say(
                $"su {destination} non si può scrivere nella cartella di MDE Remote {folder} " +
                "(home in sola lettura, quota piena, account senza home): scegli un'altra " +
                "cartella per MDE Remote di questo server.",
                $"on {destination} the MDE Remote folder {folder} cannot be written (read-only " +
                "home, full quota, account without a home): choose another MDE Remote folder " +
                "for this server.")
            + Detail(output));

    /// <summary>
    /// Case-insensitive substring match, so "permission denied" and "Permission denied" both count.
    /// </summary>
    private static bool Has(string text, string what) =>
        text.IndexOf(what, System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The last real lines of ssh, for whoever wants to know more.</summary>
    private static string Detail(string text)
    {
        // Blank or null output adds nothing, leaving the message without an empty bracket.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        // Keeps the last three non-blank lines; Trim also drops a trailing \r from CRLF output.
        // Example: "a\n\n b \nc\nd\n" gives b, c, d.
        var lines = text.Trim().Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).TakeLast(3);
        // For that example the result is " [b | c | d]", with a leading space to separate it from
        // the sentence before.
        return " [" + string.Join(" | ", lines) + "]";
    }
}
