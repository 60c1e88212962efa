/*
 * Keeps a repository's git user.name and user.email in line with the profile of the hosting
 * account whose stored credential serves the origin remote. EnsureAsync reads the origin URL, asks
 * the profile source whether it knows the host, and reads the configured credential username. It
 * skips the repository when a local marker already records that host and account. Otherwise it
 * looks up the credential's password and fetches the profile; GitHubAccountProfileSource does this
 * with GET /user and then /user/emails. It then either stores the marker, when the config already
 * matches, or writes name and email locally. EnsureProjectAsync applies this to the root
 * repository and each initialized submodule, turning Updated and Failed results into notices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Services;

namespace MdExplorer.Services.Git;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class AccountAlignment
{
    public bool Ok { get; init; }
    public string Account { get; init; }
    public string Note { get; init; }
    public string Error { get; init; }
}

/// <summary>Effetive of an account: display name and reachable email.</summary>
public sealed class AccountProfile
{
    public string Name { get; init; }
    public string Email { get; init; }
    /// <summary>
    /// Set by FetchAsync in place of Name and Email on every failure path; EnsureAsync turns any
    /// non-null value into Unavailable.
    /// </summary>
    public string Error { get; init; }
}

/// Source for github.com through the REST API: `GET /user` for the login and display name, then the
/// email among those reachable with the token. When the OAuth application does not allow the
/// email endpoint, it falls back to the public email on the profile. The
/// parsing is split into static functions, testable without the
/// network.
public sealed class GitHubAccountProfileSource : IGitAccountProfileSource
{
    /// <summary>
    /// A fresh client is created on each FetchAsync call and disposed when that call ends.
    /// </summary>
    private readonly IHttpClientFactory _http;

    public GitHubAccountProfileSource(IHttpClientFactory http)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <summary>
    /// Exact, case-insensitive host match: "GitHub.com" is accepted, while "api.github.com" or any
    /// other host is not.
    /// </summary>
    public bool Supports(string host) =>
        string.Equals(host, "github.com", StringComparison.OrdinalIgnoreCase);

    public async Task<AccountProfile> FetchAsync(string host, string token,
        CancellationToken ct = default)
    {
        if (!Supports(host))
            return new AccountProfile { Error = "host " + host + " non supportato" };

        using var client = _http.CreateClient();
        // A timeout raises TaskCanceledException, which the catch below turns into an Error
        // profile, as it does for cancellation through ct.
        client.Timeout = TimeSpan.FromSeconds(15);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MdExplorer");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        // The token is the credential password found by EnsureAsync, sent as a Bearer token.
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);

        try
        {
            using var userResponse = await client.GetAsync("https://api.github.com/user", ct);
            // On a failure status the body is not read; only the numeric status goes into Error.
            if (!userResponse.IsSuccessStatusCode)
                return new AccountProfile { Error = "GET /user: HTTP " + (int)userResponse.StatusCode };

            using var user = JsonDocument.Parse(await userResponse.Content.ReadAsStringAsync(ct));
            var login = Str(user.RootElement, "login");
            var name = Str(user.RootElement, "name");
            // The display name falls back to the login, so it is empty only when both are missing
            // or not strings.
            if (string.IsNullOrWhiteSpace(name))
                name = login;

            string email;
            using var emailsResponse = await client.GetAsync("https://api.github.com/user/emails", ct);
            // When this endpoint succeeds but has no primary verified entry, email stays null and
            // the public profile email is not tried.
            if (emailsResponse.IsSuccessStatusCode)
            {
                using var emails = JsonDocument.Parse(await emailsResponse.Content.ReadAsStringAsync(ct));
                email = ChooseEmail(emails.RootElement);
            }
            else
            {
                // Fallback to the profile's public email, used only when the emails endpoint
                // returned a failure status.
                email = Str(user.RootElement, "email");
                if (string.IsNullOrWhiteSpace(email))
                    return new AccountProfile
                    {
                        Error = "GET /user/emails: HTTP " + (int)emailsResponse.StatusCode +
                                ", e il profilo non ha un'email pubblica",
                    };
            }

            // Catches a null email from ChooseEmail and a profile with neither name nor login.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(email))
                return new AccountProfile { Error = "GitHub non ha dato nome o email dell'account" };

            // Values are trimmed here, and EnsureAsync compares its trimmed git config values
            // against these.
            return new AccountProfile { Name = name.Trim(), Email = email.Trim() };
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException
            or JsonException)
        {
            return new AccountProfile { Error = "GitHub: " + ex.Message };
        }
    }

    /// The primary and verified email. null when there is none
    /// usable.
    public static string ChooseEmail(JsonElement emails)
    {
        // Anything other than a JSON array, such as an error object, yields null.
        if (emails.ValueKind != JsonValueKind.Array)
            return null;
        // The first entry with both flags true wins; [{primary:true, verified:false},
        // {primary:false, verified:true}] yields null.
        foreach (var entry in emails.EnumerateArray())
        {
            if (Bool(entry, "primary") && Bool(entry, "verified"))
                return Str(entry, "email");
        }
        return null;
    }

    /// <summary>
    /// Returns null for a non-object element, a missing property, or a non-string value such as
    /// JSON null.
    /// </summary>
    private static string Str(JsonElement e, string property) =>
        e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only the JSON literal true counts; the string "true", false, null or a missing property all
    /// give false.
    /// </summary>
    private static bool Bool(JsonElement e, string property) =>
        e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.True;
}

public sealed class AccountIdentityResult
{
    public AccountIdentityOutcome Outcome { get; init; }
    public string RepositoryPath { get; init; }
    /// Effective values in .git/config once the outcome is reached
    /// (null when Outcome signals an error or absence).
    public string Name { get; init; }
    public string Email { get; init; }
    /// <summary>
    /// The reason text for non-success outcomes; it is null for Matched and Updated, and for
    /// NoCredential it is whatever the credential lookup reported, possibly null.
    /// </summary>
    public string Detail { get; init; }
}

/// Keeps the git author of an opened term/ADR/Dc repository aligned with the
/// GitHub account declared in the origin remote. The key is the account declared as
/// `credential.<url>.username` and a per-repository marker in
/// .git/config: the account already reconciled is not reconsidered on every opening,
/// so a different name/email typed by hand is not immediately overwritten.
public sealed class GitAccountIdentityService : IGitAccountIdentityService
{
    /// <summary>
    /// Stored in the repository-local config as "&lt;lowercased host&gt;/&lt;account&gt;".
    /// </summary>
    public const string MarkerKey = "mde.identityCheckedAccount";

    private readonly INativeGitRunner _git;
    private readonly INativeGitTransport _transport;
    private readonly IGitAccountProfileSource _profiles;
    private readonly ILogger<GitAccountIdentityService> _logger;

    public GitAccountIdentityService(INativeGitRunner git, INativeGitTransport transport,
        IGitAccountProfileSource profiles, ILogger<GitAccountIdentityService> logger)
    {
        _git = git ?? throw new ArgumentNullException(nameof(git));
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _profiles = profiles ?? throw new ArgumentNullException(nameof(profiles));
        // The logger may be null; every use goes through ?. calls.
        _logger = logger;
    }

    public async Task<AccountIdentityResult> EnsureAsync(string repositoryPath,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(repositoryPath) || !Directory.Exists(repositoryPath))
            return Outcome(AccountIdentityOutcome.NotApplicable, "la cartella non c'è");

        var remote = await _git.RunAsync(repositoryPath, new[] { "remote", "get-url", "origin" }, ct);
        if (!remote.Ok)
            return Outcome(AccountIdentityOutcome.NotApplicable, "nessun remoto origin");
        // Trimmed to drop git's trailing newline before parsing.
        var url = remote.Stdout.Trim();

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedRemote)
            || (parsedRemote.Scheme != "http" && parsedRemote.Scheme != "https")
            || !_profiles.Supports(parsedRemote.Host))
        {
            return Outcome(AccountIdentityOutcome.NotApplicable,
                "il remoto non è di un server a cui si sa chiedere l'account");
        }

        // --get-urlmatch resolves the credential.<url>.username entry that best matches this URL,
        // as git itself does.
        var accountResult = await _git.RunAsync(repositoryPath,
            new[] { "config", "--get-urlmatch", "credential.username", url }, ct);
        // A missing username becomes an empty account, which still forms a marker such as
        // "github.com/".
        var account = accountResult.Ok ? accountResult.Stdout.Trim() : string.Empty;

        // Example: host "GitHub.com" with account "user1" gives "github.com/user1"; setting a
        // different account changes this string and forces a new check.
        var expectedMarker = parsedRemote.Host.ToLowerInvariant() + "/" + account;
        var marker = await _git.RunAsync(repositoryPath,
            new[] { "config", "--local", "--get", MarkerKey }, ct);
        // Ordinal comparison, so a marker that differs only in case is not a match.
        if (marker.Ok && string.Equals(marker.Stdout.Trim(), expectedMarker, StringComparison.Ordinal))
            return Outcome(AccountIdentityOutcome.AlreadyChecked);

        // An empty account is passed as null, so the lookup is not tied to a username.
        var credential = await _transport.LookupCredentialAsync(url,
            account.Length == 0 ? null : account, repositoryPath, ct);
        // A credential without a password cannot authenticate the profile request, so no fetch is
        // attempted.
        if (!credential.Found || string.IsNullOrEmpty(credential.Password))
            return Outcome(AccountIdentityOutcome.NoCredential, credential.Error);

        var profile = await _profiles.FetchAsync(parsedRemote.Host, credential.Password, ct);
        // A null profile or a missing name or email is reported as Unavailable, and git config is
        // left unchanged.
        if (profile == null || profile.Error != null || string.IsNullOrWhiteSpace(profile.Name)
            || string.IsNullOrWhiteSpace(profile.Email))
        {
            return Outcome(AccountIdentityOutcome.Unavailable, profile?.Error ?? "nessuna risposta");
        }

        // Without --local these read the effective values, so a matching global identity counts as
        // a match and only the marker is written.
        var name = await _git.RunAsync(repositoryPath, new[] { "config", "--get", "user.name" }, ct);
        var email = await _git.RunAsync(repositoryPath, new[] { "config", "--get", "user.email" }, ct);
        // Names must match exactly, while emails are compared ignoring case.
        if (name.Ok && email.Ok
            && string.Equals(name.Stdout.Trim(), profile.Name, StringComparison.Ordinal)
            && string.Equals(email.Stdout.Trim(), profile.Email, StringComparison.OrdinalIgnoreCase))
        {
            // The marker is written only on this path; an Updated run leaves it unset, so the next
            // run refetches, finds equal values and stores it then.
            var store = await _git.RunAsync(repositoryPath,
                new[] { "config", "--local", MarkerKey, expectedMarker }, ct);
            return store.Ok
                ? Outcome(AccountIdentityOutcome.Matched, null, profile)
                : Outcome(AccountIdentityOutcome.Failed,
                    "git config mde.identityCheckedAccount: " + store.Describe(), profile);
        }

        // Name is written before email; if the email write fails, the new name stays and Failed is
        // returned.
        foreach (var (key, value) in new[]
        {
            ("user.name", profile.Name),
            ("user.email", profile.Email),
        })
        {
            // --local writes into the repository's own config, which takes precedence over global
            // values.
            var set = await _git.RunAsync(repositoryPath, new[] { "config", "--local", key, value }, ct);
            if (!set.Ok)
                return Outcome(AccountIdentityOutcome.Failed,
                    "git config " + key + ": " + set.Describe(), profile);
        }
        return Outcome(AccountIdentityOutcome.Updated, null, profile);

        // Local helper capturing repositoryPath; it logs every outcome and fills Name and Email
        // only when a profile is passed.
        AccountIdentityResult Outcome(AccountIdentityOutcome outcome, string detail = null,
            AccountProfile profile = null)
        {
            _logger?.LogInformation("[identità] {Repo}: {Outcome}{Detail}", repositoryPath, outcome,
                detail == null ? string.Empty : " — " + detail);
            return new AccountIdentityResult
            {
                Outcome = outcome,
                RepositoryPath = repositoryPath,
                Name = profile?.Name,
                Email = profile?.Email,
                Detail = detail,
            };
        }
    }

    /// The repository of the project (its root) and, in the root, each of its
    /// submodules. Returns the notice lines to show the user ("MDE ha
    /// aggiornato...", "... non è riuscito a..."), one for each repository whose
    /// git name/email was updated or could not be. Best-effort: errors
    /// (repository absent, submodule list not available...) give no notices.
    public async Task<IReadOnlyList<string>> EnsureProjectAsync(string projectPath,
        CancellationToken ct = default)
    {
        var notices = new List<string>();
        // An empty list is returned, never null.
        if (string.IsNullOrWhiteSpace(projectPath) || !Directory.Exists(projectPath))
            return notices;

        // Works from any subfolder, since rev-parse resolves the repository root.
        var toplevel = await _git.RunAsync(projectPath, new[] { "rev-parse", "--show-toplevel" }, ct);
        if (!toplevel.Ok)
            return notices; // cartella non in un repository git (term appena creato): niente
        var root = toplevel.Stdout.Trim();

        // A null label selects the "this repository" wording in the notices.
        var repositories = new List<(string Path, string Label)> { (root, null) };
        // With --recursive, nested submodule paths are relative to the root, so each is combined
        // with root.
        var status = await _git.RunAsync(root, new[] { "submodule", "status", "--recursive" }, ct);
        if (status.Ok)
        {
            foreach (var relative in ParseSubmoduleStatus(status.Stdout))
                repositories.Add((Path.Combine(root, relative), relative));
        }
        else
        {
            // A failed listing is only logged; the root repository is still processed.
            _logger?.LogWarning("[identità] {Root}: elenco dei submodule non riuscito: {Why}",
                root, status.Describe());
        }

        // Repositories are handled one after another, sharing the same cancellation token.
        foreach (var (path, label) in repositories)
        {
            var result = await EnsureAsync(path, ct);
            var who = result.Name + " <" + result.Email + ">";
            // NotApplicable, AlreadyChecked, NoCredential, Unavailable and Matched produce no
            // notice.
            if (result.Outcome == AccountIdentityOutcome.Updated)
            {
                // Each notice passes an Italian and an English text to UiText.Say.
                notices.Add(label == null
                    ? UiText.Say(
                        "MDE ha aggiornato nome ed email di git di questo repository: " + who + ".",
                        "MDE updated this repository's git name and email: " + who + ".")
                    : UiText.Say(
                        $"MDE ha aggiornato nome ed email di git del repository «{label}»: {who}.",
                        $"MDE updated the git name and email of the repository «{label}»: {who}."));
            }
            else if (result.Outcome == AccountIdentityOutcome.Failed)
            {
                notices.Add(label == null
                    ? UiText.Say(
                        "MDE non è riuscito ad aggiornare nome ed email di git di questo repository: "
                        + result.Detail,
                        "MDE could not update this repository's git name and email: " + result.Detail)
                    : UiText.Say(
                        "MDE non è riuscito ad aggiornare nome ed email di git del repository «"
                        + label + "»: " + result.Detail,
                        "MDE could not update the git name and email of the repository «"
                        + label + "»: " + result.Detail));
            }
        }
        return notices;
    }

    /// Paths from the output of `git submodule status`, one line each as
    /// &lt;sha1&gt; &lt;path&gt; (&lt;describe&gt;); lines of uninitialized
    /// submodules (starting with '-') are skipped.
    public static IReadOnlyList<string> ParseSubmoduleStatus(string output)
    {
        var paths = new List<string>();
        // Null output yields an empty list; the \r trim handles CRLF output.
        foreach (var raw in (output ?? string.Empty).Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // The first column is the status character; '-' marks an uninitialized submodule.
            if (line.Length < 3 || line[0] is '-')
                continue;
            // The search starts at index 1 so a leading space status is not taken as the
            // separator; " abc123 sub/a (heads/main)" gives rest "sub/a (heads/main)".
            var firstSpace = line.IndexOf(' ', 1);
            if (firstSpace < 0)
                continue;
            var rest = line.Substring(firstSpace + 1);
            // The describe suffix is cut only when the line ends with ")"; in the example
            // describeStart is 5, giving "sub/a".
            var describeStart = rest.EndsWith(")", StringComparison.Ordinal)
                ? rest.LastIndexOf(" (", StringComparison.Ordinal)
                : -1;
            // describeStart > 0 keeps the whole rest if " (" opens it, avoiding an empty path.
            var path = (describeStart > 0 ? rest.Substring(0, describeStart) : rest).Trim();
            if (path.Length > 0)
                paths.Add(path);
        }
        return paths;
    }
}
