/*
 * Wraps the Redmine REST API for reading the current user, searching issues, reading one issue
 * with its history, creating and updating issues, and downloading attachments. Every JSON call
 * goes through SendJsonAsync, which adds the API key header, treats an HTML page as a proxy or
 * firewall answer, and turns HTTP failures into RedmineApiException messages. Writes follow a
 * fixed order: read the project's options and the user's permissions, refuse locally when a needed
 * permission is missing, send the payload, then read the issue back and compare it field by field.
 * Names given by the caller are resolved to ids against lists fetched from the server, so a wrong
 * name fails before anything is sent.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MdExplorer.Features.Services.Atlassian;

namespace MdExplorer.Features.Services.Redmine;

/// <summary>
/// Thin client for the Redmine REST API: authenticate with the personal API key,
/// read the basics, search issues, and create/update them when the server says the user may.
/// </summary>
/// <remarks>
/// Every call goes through the IHttpClientFactory, and every error that leaves this class
/// already says what to do and where.
/// </remarks>
public class RedmineClient : IRedmineClient
{
    /// <summary>
    /// Header Redmine reads the personal key from; it is added to every request, both in
    /// SendJsonAsync and in the attachment download.
    /// </summary>
    private const string ApiKeyHeader = "X-Redmine-API-Key";

    /// <summary>
    /// Identifies the requests honestly as coming from a desktop client.
    /// </summary>
    public const string UserAgent = "MdExplorer (Redmine integration; +https://mdexplorer.example)";

    /// <summary>
    /// A new HttpClient is taken from this factory for each request, so the class holds no
    /// connection state of its own between calls.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Largest attachment that is downloaded. A hard cap keeps a mistake from filling anyone's disk;
    /// anything bigger is reported as such.
    /// </summary>
    public const long MaxAttachmentBytes = 200L * 1024 * 1024;

    public RedmineClient(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Reads the account the key belongs to. An empty or missing "user" object maps to a user with
    /// id 0 and empty names, not an exception. The update path and the "me" assignee also call this
    /// to learn the caller's id.
    /// </summary>
    public async Task<RedmineUser> VerifyAsync(RedmineConnection conn, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync(conn, "/users/current.json", ct);
        return MapUser(Prop(doc.RootElement, "user"));
    }

    /// <summary>
    /// One request is made per requested project, or a single global request when none is given.
    /// Tracker and status names are resolved once, up front, and put into query parameters shared
    /// by every request.
    /// </summary>
    public async Task<IReadOnlyList<RedmineIssueSummary>> SearchIssuesAsync(
        RedmineConnection conn, RedmineIssueQuery query, CancellationToken ct = default)
    {
        query ??= new RedmineIssueQuery();
        // Worked values: a limit of 0 or -5 becomes 25, 40 stays 40, and 250 is capped at 100.
        var limit = query.Limit <= 0 ? 25 : Math.Min(query.Limit, 100);

        // Every request asks for the most recently updated issues first, so each per-project page
        // already holds that project's newest issues.
        var common = new List<string> { "sort=updated_on:desc", $"limit={limit}" };
        if (query.AssignedToMe) common.Add("assigned_to_id=me");

        // The status resolves once: it is the same on every project that shares the workflow.
        common.Add("status_id=" + Uri.EscapeDataString(await StatusFilterAsync(conn, query.Status, ct)));

        // The tracker is looked up in the server-wide tracker list, by id when it is numeric and
        // otherwise by name. An unknown value throws before any search is sent.
        if (!string.IsNullOrWhiteSpace(query.Tracker))
        {
            var trackers = await RefsAsync(conn, "/trackers.json", "trackers", ct);
            common.Add($"tracker_id={Match(trackers, query.Tracker, Say("tracker", "tracker")).Id}");
        }

        // The trimmed text gets a leading tilde and is percent-encoded together with it, then sent
        // as the any_searchable filter.
        if (!string.IsNullOrWhiteSpace(query.Text))
            common.Add("any_searchable=" + Uri.EscapeDataString("~" + query.Text.Trim()));

        // Each project is asked for on its own; the project is percent-encoded like the other values.
        var projects = (query.Projects ?? new List<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct()
            .ToList();
        // With projects "a" and "b" and the usual parameters, this builds two paths, each starting
        // "/issues.json?project_id=" followed by the encoded project and then the shared
        // parameters. Blank entries and repeats were removed above, so no project is asked for
        // twice.
        var paths = projects.Count > 0
            ? projects.Select(p => "/issues.json?project_id=" + Uri.EscapeDataString(p) + "&" + string.Join("&", common)).ToList()
            : new List<string> { "/issues.json?" + string.Join("&", common) };

        var result = new List<RedmineIssueSummary>();
        // Each request may return up to the limit, so with three projects and a limit of 25 the
        // list can hold up to 75 entries before it is trimmed below.
        foreach (var path in paths)
        {
            using var doc = await GetJsonAsync(conn, path, ct);
            foreach (var el in Array(doc.RootElement, "issues"))
                result.Add(MapSummary(conn, el, new RedmineIssueSummary()));
        }

        // The same issue can come back from more than one project; the client still wants the
        // newest changes first and no more than was asked for, whichever project they came from.
        return result
            .GroupBy(i => i.Id).Select(g => g.First())
            .OrderByDescending(i => i.UpdatedOn)
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// The include list brings the journals, the attachments and the statuses the user may move to.
    /// The update path relies on all three: allowed statuses for the status choice, the journal
    /// count for the note check, and the author for own-issue editing.
    /// </summary>
    public async Task<RedmineIssueDetail> GetIssueAsync(RedmineConnection conn, int id, CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync(conn, $"/issues/{id}.json?include=journals,attachments,allowed_statuses", ct);
        return MapDetail(conn, Prop(doc.RootElement, "issue"));
    }

    /// <summary>
    /// Gathers everything a write needs about one project: its id, trackers, custom fields,
    /// statuses, priorities, members and the caller's permissions. Create and update both call it
    /// before building a payload.
    /// </summary>
    public async Task<RedmineProjectOptions> ProjectOptionsAsync(
        RedmineConnection conn, string project, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(project))
            throw new RedmineApiException(Say("Manca il progetto (identificativo o id).", "The project (identifier or id) is missing."));

        // The project may be given as an identifier or as a numeric id; it is trimmed and
        // percent-encoded in the path. An unknown project surfaces as the not-found message from
        // Failure.
        using var doc = await GetJsonAsync(conn, "/projects/" + Uri.EscapeDataString(project.Trim()) + ".json?include=trackers,issue_custom_fields", ct);
        var p = Prop(doc.RootElement, "project");
        // A missing id maps to 0, and the member and permission lookups below would then use 0.
        var options = new RedmineProjectOptions
        {
            Id = Int(p, "id") ?? default,
            Identifier = Str(p, "identifier"),
            Name = Str(p, "name"),
            Trackers = Array(p, "trackers").Select(MapRef).ToList(),
            CustomFields = Array(p, "issue_custom_fields").Select(MapRef).ToList(),
        };

        // These do not depend on the project.
        options.Statuses = await RefsAsync(conn, "/issue_statuses.json", "issue_statuses", ct);
        options.Priorities = await RefsAsync(conn, "/enumerations/issue_priorities.json", "issue_priorities", ct);

        // Members and permissions are fetched by the numeric id read above, so both work even when
        // the caller named the project by its identifier.
        options.Members = await MembersAsync(conn, options.Id, ct);
        // Sorted with ordinal order so that the permission list quoted in RequirePermission's
        // message comes out the same way each time.
        options.MyPermissions = (await PermissionsAsync(conn, options.Id, ct))
            .OrderBy(x => x, StringComparer.Ordinal).ToList();

        return options;
    }

    public async Task<RedmineIssueDetail> CreateIssueAsync(
        RedmineConnection conn, RedmineIssueChange change, CancellationToken ct = default)
    {
        if (change == null || string.IsNullOrWhiteSpace(change.Subject))
            throw new RedmineApiException(Say("Per creare una issue serve l'oggetto (subject).", "Creating an issue needs a subject."));

        // The project options carry both the permissions checked next and the lists that
        // FillFieldsAsync resolves names against.
        var options = await ProjectOptionsAsync(conn, change.Project, ct);
        RequirePermission(options, "add_issues",
            Say("creare issue", "create issues"));

        // Tracker choice: a named tracker must match one of the project's own trackers. With no
        // name, a project with exactly one tracker uses it. With two or more, the call throws and
        // lists them, for example "Bug (1), Feature (2)". A project with no trackers also throws.
        RedmineRef tracker;
        if (!string.IsNullOrWhiteSpace(change.Tracker))
            tracker = Match(options.Trackers, change.Tracker, "tracker");
        else if (options.Trackers.Count == 1)
            tracker = options.Trackers[0];
        else
            throw new RedmineApiException(Say(
                $"Il progetto «{options.Name}» ha più tracker: scegli quale ({Names(options.Trackers)}).",
                $"The project «{options.Name}» has several trackers: choose one ({Names(options.Trackers)})."));

        var issue = new JsonObject
        {
            ["project_id"] = options.Id,
            ["tracker_id"] = tracker.Id,
            ["subject"] = change.Subject.Trim(),
        };

        // A null description is left out of the payload, but an empty string is sent and so clears
        // the text.
        if (change.Description != null) issue["description"] = change.Description;
        // Passing null for the statuses makes FillFieldsAsync refuse a status on create. Priority,
        // assignee and custom fields are still resolved and added.
        await FillFieldsAsync(conn, options, change, issue, null, ct);

        using var sent = await SendJsonAsync(conn, HttpMethod.Post, "/issues.json",
            new JsonObject { ["issue"] = issue }, ct);

        // If the answer lacks an "issue" object or its numeric id, Prop yields an undefined
        // element and Int returns null.
        var id = Int(Prop(sent.RootElement, "issue"), "id");
        if (id == null)
            throw new RedmineApiException(Say(
                "Redmine ha risposto senza l'id della issue creata.",
                "Redmine answered without the id of the created issue."));

        // A success answer is not proof that every field was recorded, so the issue is read back and
        // anything Redmine did not record is said, instead of quietly returning a result that has some
        // of what was asked for and none of the rest.
        var created = await GetIssueAsync(conn, id.Value, ct);
        // Notes are not checked here, because the create payload never carries them.
        var dropped = Unapplied(change, created, options, includeNotes: false);
        if (dropped.Count > 0)
            throw new RedmineApiException(Say(
                $"La issue #{id.Value} è stata creata, ma Redmine non ha applicato: {string.Join("; ", dropped)}.",
                $"Issue #{id.Value} was created, but Redmine did not apply: {string.Join("; ", dropped)}."));
        return created;
    }

    public async Task<RedmineIssueDetail> UpdateIssueAsync(
        RedmineConnection conn, int id, RedmineIssueChange change, CancellationToken ct = default)
    {
        if (change == null) throw new RedmineApiException(Say("Niente da aggiornare.", "Nothing to update."));

        // This snapshot supplies the project id, the author for own-issue editing, the statuses
        // allowed from the current state, and the journal count that the note check starts after.
        var before = await GetIssueAsync(conn, id, ct);
        // The project is resolved by its numeric id written with the invariant culture, so the
        // path holds plain digits whatever the current culture is.
        var options = await ProjectOptionsAsync(conn, before.Project.Id.ToString(CultureInfo.InvariantCulture), ct);

        // The project options know which permissions the user has; editing your own issue without
        // the general permission is allowed and must not be blocked here.
        var me = await VerifyAsync(conn, ct);
        // Any field except notes counts as an edit. A change that carries only notes, or only a
        // tracker, leaves this false.
        var anyEdit = change.Subject != null || change.Description != null || change.Status != null
                      || change.Priority != null || change.AssignedTo != null
                      || (change.CustomFields?.Count ?? 0) > 0;
        // Own-issue editing applies only when the general edit permission is absent, the user has
        // the own-issue permission, and the issue's author id equals the caller's id (for example,
        // author 7 and caller 7). A missing author gives a null id, which never equals the
        // caller's id.
        var editsOwn = !Has(options, "edit_issues")
                       && Has(options, "edit_own_issues")
                       && before.Author?.Id == me.Id;
        // Reaching RequirePermission here means Has is false for edit_issues, so the call always
        // throws, naming that permission and quoting the user's permissions.
        if (anyEdit && !(Has(options, "edit_issues") || editsOwn))
            RequirePermission(options, "edit_issues",
                Say("modificare le issue", "edit issues"));

        // A note needs either the rights that allow editing, or add_issue_notes. With neither, the
        // call throws before anything is sent.
        if (!string.IsNullOrWhiteSpace(change.Notes) && !(Has(options, "edit_issues") || editsOwn)
            && !Has(options, "add_issue_notes"))
            RequirePermission(options, "add_issue_notes",
                Say("aggiungere note", "add notes"));

        // This emptiness check comes after the permission checks, so a change with nothing in it,
        // sent by a user without rights, gets the permission error first.
        if (!anyEdit && string.IsNullOrWhiteSpace(change.Notes))
            throw new RedmineApiException(Say("Niente da aggiornare: nessun campo e nessuna nota.", "Nothing to update: no field and no note."));

        var issue = new JsonObject();
        if (change.Subject != null) issue["subject"] = change.Subject.Trim();
        if (change.Description != null) issue["description"] = change.Description;
        if (!string.IsNullOrWhiteSpace(change.Notes)) issue["notes"] = change.Notes;
        // The statuses the server allows from the issue's current state are used when it listed
        // any. Otherwise the full status list is used, so a status name can still be resolved.
        await FillFieldsAsync(conn, options, change, issue,
            before.AllowedStatuses.Count > 0 ? before.AllowedStatuses : options.Statuses, ct);

        // The body of a successful PUT is parsed and disposed unread; only the issue read back
        // below decides the result.
        using (await SendJsonAsync(conn, HttpMethod.Put, $"/issues/{id}.json",
                   new JsonObject { ["issue"] = issue }, ct)) { }

        // A change can be accepted and still silently dropped. Read the issue back and say what did
        // not land, instead of returning a result that joins what was asked with what was provided.
        var after = await GetIssueAsync(conn, id, ct);
        // Passing the earlier journal count makes the note check look only at journals added by
        // this update.
        var dropped = Unapplied(change, after, options, includeNotes: true, journalsBefore: before.Journals.Count);
        if (dropped.Count > 0)
            throw new RedmineApiException(Say(
                $"Redmine ha accettato l'aggiornamento della issue #{id} ma non ha applicato: {string.Join("; ", dropped)}.",
                $"Redmine accepted the update of issue #{id} but did not apply: {string.Join("; ", dropped)}."));
        return after;
    }

    /// <summary>Adds the writable fields to an issue payload, resolving names and ids first.</summary>
    private async Task FillFieldsAsync(
        RedmineConnection conn, RedmineProjectOptions options, RedmineIssueChange change,
        JsonObject issue, List<RedmineRef> statuses, CancellationToken ct)
    {
        // Each field is added only when the change sets it, so omitted fields stay untouched on
        // the server. Every name is resolved to an id, and an unknown name throws before the
        // request is sent.
        if (change.Status != null)
        {
            if (statuses == null)
                throw new RedmineApiException(Say(
                    "Lo stato si cambia aggiornando la issue, non creandola.",
                    "The status is changed by updating the issue, not by creating it."));
            issue["status_id"] = Match(statuses, change.Status, Say("stato consentito", "allowed status")).Id;
        }

        if (change.Priority != null)
            issue["priority_id"] = Match(options.Priorities, change.Priority, Say("priorità", "priority")).Id;

        if (change.AssignedTo != null)
        {
            var who = change.AssignedTo.Trim();
            // "none" sends an empty id, which unassigns. "me" sends the caller's id from a fresh
            // current-user call. Any other value must match a project member (a user or a group)
            // by id or by name.
            if (string.Equals(who, "none", StringComparison.OrdinalIgnoreCase))
                issue["assigned_to_id"] = "";
            else if (string.Equals(who, "me", StringComparison.OrdinalIgnoreCase))
                issue["assigned_to_id"] = (await VerifyAsync(conn, ct)).Id;
            else
                issue["assigned_to_id"] = Match(options.Members, who, Say("membro del progetto", "project member")).Id;
        }

        // Each key may be a custom field id or name from the project's issue custom fields. A null
        // value is sent as an empty string.
        if (change.CustomFields?.Count > 0)
        {
            var fields = new JsonArray();
            foreach (var (field, value) in change.CustomFields)
                fields.Add(new JsonObject
                {
                    ["id"] = Match(options.CustomFields, field, Say("campo personalizzato", "custom field")).Id,
                    ["value"] = value ?? "",
                });
            issue["custom_fields"] = fields;
        }
    }

    /// <summary>
    /// The writable fields the caller asked for that were not applied, read back from the issue.
    /// Compares to what was asked, one field at a time, instead of trusting the success answer.
    /// </summary>
    private static List<string> Unapplied(
        RedmineIssueChange change, RedmineIssueDetail issue, RedmineProjectOptions options,
        bool includeNotes, int journalsBefore = 0)
    {
        // Each entry is a readable label for one requested field that the server copy does not
        // show. An empty list means everything asked for is there.
        var missed = new List<string>();

        // The subject is compared after the same trim that was applied when it was sent. SameText
        // also ignores CRLF versus LF, so a description whose line endings the server changes
        // still counts as applied.
        if (change.Subject != null && !SameText(issue.Subject, change.Subject.Trim()))
            missed.Add("subject");
        if (change.Description != null && !SameText(issue.Description, change.Description))
            missed.Add("description");
        // Matches compares by id when the wanted value is numeric and by name otherwise, so "3"
        // and "In Progress" both work. The label also quotes the status the issue actually has.
        if (change.Status != null && !Matches(issue.Status, change.Status))
            missed.Add(Say($"stato «{change.Status}» (è «{issue.Status?.Name}»)",
                           $"status «{change.Status}» (it is «{issue.Status?.Name}»)"));
        if (change.Priority != null && !Matches(issue.Priority, change.Priority))
            missed.Add(Say($"priorità «{change.Priority}»", $"priority «{change.Priority}»"));
        if (change.AssignedTo != null)
        {
            var who = change.AssignedTo.Trim();
            // "none" requires no assignee. "me" only requires that someone is assigned, without
            // checking who. Any other value must match the assignee by id or name.
            var ok = string.Equals(who, "none", StringComparison.OrdinalIgnoreCase)
                ? issue.AssignedTo == null
                : string.Equals(who, "me", StringComparison.OrdinalIgnoreCase)
                    ? issue.AssignedTo != null
                    : Matches(issue.AssignedTo, who);
            if (!ok) missed.Add(Say($"assegnatario «{who}»", $"assignee «{who}»"));
        }

        // A custom field given by id is found through the invariant id string, and one given by
        // name is found by case-insensitive name. A missing field or a different value is
        // reported, where null stands for an empty string.
        foreach (var (field, value) in change.CustomFields ?? new Dictionary<string, string>())
        {
            var current = issue.CustomFields
                .FirstOrDefault(c => c.Id.ToString(CultureInfo.InvariantCulture) == field.Trim()
                                     || string.Equals(c.Name, field.Trim(), StringComparison.OrdinalIgnoreCase));
            if (current == null || !SameText(current.Value, value ?? ""))
                missed.Add(Say($"campo «{field}»", $"field «{field}»"));
        }

        // Only journals added after the update count for the note.
        if (includeNotes && !string.IsNullOrWhiteSpace(change.Notes)
            && !issue.Journals.Skip(journalsBefore).Any(j => SameText(j.Notes, change.Notes)))
            missed.Add(Say("la nota", "the note"));

        return missed;
    }

    /// <summary>Permission names the connected user has on the project, plus "admin" for administrators.</summary>
    private async Task<HashSet<string>> PermissionsAsync(RedmineConnection conn, int projectId, CancellationToken ct)
    {
        // One request lists the user's memberships, then one request per distinct role reads that
        // role's permissions. The result is the union of those permissions.
        using var doc = await GetJsonAsync(conn, "/users/current.json?include=memberships", ct);
        var user = Prop(doc.RootElement, "user");
        var permissions = new HashSet<string>(StringComparer.Ordinal);
        // The "admin" marker makes Has return true for every permission.
        if (Bool(user, "admin")) permissions.Add("admin");

        // Only memberships whose project id equals this project count. Roles shared by several
        // memberships are read once; for example, roles 3 and 5 from one membership and 3 again
        // from another give requests for 3 and 5 only.
        var roleIds = Array(user, "memberships")
            .Where(m => Int(Prop(m, "project"), "id") == projectId)
            .SelectMany(m => Array(m, "roles"))
            .Select(r => Int(r, "id"))
            .Where(r => r != null).Select(r => r!.Value)
            .Distinct().ToList();

        foreach (var roleId in roleIds)
        {
            using var role = await GetJsonAsync(conn, $"/roles/{roleId}.json", ct);
            foreach (var perm in Array(Prop(role.RootElement, "role"), "permissions"))
                if (perm.ValueKind == JsonValueKind.String) permissions.Add(perm.GetString()!);
        }

        return permissions;
    }

    /// <summary>
    /// True for administrators or when the exact permission name is present; the comparison is
    /// ordinal, so case matters.
    /// </summary>
    private static bool Has(RedmineProjectOptions options, string permission)
        => options.MyPermissions.Contains("admin") || options.MyPermissions.Contains(permission);

    /// <summary>
    /// Refuses a write the user has no right to send, before anything goes out.
    /// </summary>
    private static void RequirePermission(RedmineProjectOptions options, string permission, string what)
    {
        // When the check fails, the message quotes the needed permission and every permission the
        // user has, or "none", and carries Forbidden as the status code.
        if (Has(options, permission)) return;
        var mine = options.MyPermissions.Count == 0
            ? Say("nessuno", "none")
            : string.Join(", ", options.MyPermissions);
        throw new RedmineApiException(Say(
            $"Non hai il permesso di {what} nel progetto «{options.Name}» (serve «{permission}»; i tuoi: {mine}). Non ho mandato niente a Redmine.",
            $"You are not allowed to {what} in the project «{options.Name}» (it needs «{permission}»; yours: {mine}). Nothing was sent to Redmine."),
            HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// Pages through the project's memberships 100 at a time. Worked case: with total_count 230,
    /// offsets 0, 100 and 200 return 100, 100 and 30 entries, and 200 + 30 &gt;= 230 ends the loop.
    /// </summary>
    private async Task<List<RedmineRef>> MembersAsync(RedmineConnection conn, int projectId, CancellationToken ct)
    {
        var members = new List<RedmineRef>();
        var offset = 0;
        while (true)
        {
            using var doc = await GetJsonAsync(conn, $"/projects/{projectId}/memberships.json?limit=100&offset={offset}", ct);
            var page = Array(doc.RootElement, "memberships").ToList();
            foreach (var m in page)
            {
                var member = Prop(m, "user");
                // A membership holds either a user or a group; either one becomes a reference with
                // an id and a name.
                if (member.ValueKind != JsonValueKind.Object) member = Prop(m, "group");
                if (member.ValueKind == JsonValueKind.Object) members.Add(MapRef(member));
            }
            var total = Int(doc.RootElement, "total_count") ?? 0;
            // An empty page ends the loop even if the total claims more. A missing total_count
            // reads as 0, which ends it after the first page.
            if (page.Count == 0 || offset + page.Count >= total) break;
            offset += 100;
        }
        // Entries with the same id keep only the first one seen.
        return members.GroupBy(m => m.Id).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Turns a user-facing status into the status_id filter value. A blank status gives "open".
    /// "*", "open" and "closed" pass through in lower case. "all" becomes "*". Anything else is
    /// resolved to a numeric status id, for example "Resolved" to that status's id, and throws when
    /// it matches none.
    /// </summary>
    private async Task<string> StatusFilterAsync(RedmineConnection conn, string status, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(status)) return "open";
        var s = status.Trim();
        if (s == "*" || s.Equals("open", StringComparison.OrdinalIgnoreCase)
            || s.Equals("closed", StringComparison.OrdinalIgnoreCase))
            return s.ToLowerInvariant();
        if (s.Equals("all", StringComparison.OrdinalIgnoreCase)) return "*";
        return Match(await RefsAsync(conn, "/issue_statuses.json", "issue_statuses", ct), s,
                     Say("stato", "status")).Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fetches a list endpoint and maps each object in the named array to an id and a name;
    /// non-objects map to null.
    /// </summary>
    private async Task<List<RedmineRef>> RefsAsync(RedmineConnection conn, string path, string array, CancellationToken ct)
    {
        using var doc = await GetJsonAsync(conn, path, ct);
        return Array(doc.RootElement, array).Select(MapRef).ToList();
    }

    /// <summary>
    /// A value that parses as an integer is looked up only by id, and any other value only by
    /// case-insensitive name. A miss throws with the possible choices listed, so the caller learns
    /// the valid names and ids.
    /// </summary>
    private static RedmineRef Match(IReadOnlyList<RedmineRef> options, string value, string what)
    {
        var v = (value ?? "").Trim();
        var match = int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? options.FirstOrDefault(o => o.Id == id)
            : options.FirstOrDefault(o => string.Equals(o.Name, v, StringComparison.OrdinalIgnoreCase));
        if (match == null)
            throw new RedmineApiException(Say(
                $"«{v}» non è un {what} valido. Possibili: {Names(options)}.",
                $"«{v}» is not a valid {what}. Possible: {Names(options)}."));
        return match;
    }

    /// <summary>True when the wanted value, given either as an id or as the name, is this one.</summary>
    private static bool Matches(RedmineRef actual, string wanted)
    {
        // A null reference never matches, so an unset priority or status is always reported as not
        // applied.
        if (actual == null) return false;
        var w = wanted.Trim();
        return int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            ? actual.Id == id
            : string.Equals(actual.Name, w, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Text comparison for what Redmine echoes back: line endings and outer blanks ignored.</summary>
    private static bool SameText(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);

    /// <summary>
    /// Null becomes empty, so a missing text and an empty one compare equal.
    /// </summary>
    private static string Normalize(string s)
        => (s ?? "").Replace("\r\n", "\n").Trim();

    /// <summary>
    /// Produces text such as "Bug (1), Feature (2)", or a dash when the list is empty, for use in
    /// error messages.
    /// </summary>
    private static string Names(IEnumerable<RedmineRef> refs)
    {
        var list = refs.Select(r => $"{r.Name} ({r.Id})").ToList();
        return list.Count == 0 ? "—" : string.Join(", ", list);
    }

    // -----------------------------------------------------------------
    // Attachments
    // -----------------------------------------------------------------

    /// <summary>
    /// Asks Redmine for an attachment's details by its id.
    /// </summary>
    public async Task<RedmineAttachment> GetAttachmentAsync(RedmineConnection conn, int attachmentId, CancellationToken ct = default)
    {
        // A missing "attachment" object maps to id 0 and a null file name, so this check turns an
        // empty answer into an explicit error.
        using var doc = await GetJsonAsync(conn, $"/attachments/{attachmentId}.json", ct);
        var a = MapAttachment(Prop(doc.RootElement, "attachment"));
        if (a.Id == 0 || string.IsNullOrWhiteSpace(a.FileName))
            throw new RedmineApiException(Say(
                $"Redmine non ha restituito l'allegato {attachmentId}.",
                $"Redmine did not return attachment {attachmentId}."));
        return a;
    }

    /// <summary>
    /// Copies an attachment's bytes into <paramref name="target"/>, returning how many were written
    /// (-1 when the target cannot tell).
    /// </summary>
    /// <remarks>
    /// The Content-Type of the answer is checked: an HTML page that the attachment did not declare
    /// itself to be is reported instead of being saved.
    /// </remarks>
    public async Task<long> DownloadAttachmentAsync(
        RedmineConnection conn, RedmineAttachment attachment, Stream target, CancellationToken ct = default)
    {
        // This method builds its own request instead of going through SendJsonAsync, so the
        // connection is checked here.
        Validate(conn);
        if (attachment == null) throw new ArgumentNullException(nameof(attachment));

        // Only the size the server declared is checked. An attachment whose size is null passes
        // this check.
        if (attachment.FileSize is > MaxAttachmentBytes)
            throw new RedmineApiException(Say(
                $"L'allegato «{attachment.FileName}» pesa {attachment.FileSize / (1024 * 1024)} MB: oltre {MaxAttachmentBytes / (1024 * 1024)} MB non si scarica.",
                $"The attachment “{attachment.FileName}” is {attachment.FileSize / (1024 * 1024)} MB: over {MaxAttachmentBytes / (1024 * 1024)} MB it is not downloaded."));

        // The file name is percent-encoded so that spaces and reserved characters stay part of the
        // path.
        var path = $"/attachments/download/{attachment.Id}/{Uri.EscapeDataString(attachment.FileName)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl(conn) + path);
        req.Headers.Add(ApiKeyHeader, conn.ApiKey);
        req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);

        HttpResponseMessage resp;
        try
        {
            // No .json on this address: the body is the file itself, and the status code is the answer.
            resp = await _httpClientFactory.CreateClient().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (HttpRequestException hre)
        {
            // Connection failures become a RedmineApiException whose text comes from the shared
            // network diagnostics helper, with the original exception kept as inner.
            throw new RedmineApiException(AtlassianNetworkDiagnostics.DescribeUnreachable("Redmine", BaseUrl(conn), hre), inner: hre);
        }

        using (resp)
        {
            // An error body that starts with "<" is treated as a proxy page; anything else goes
            // through the usual status-code messages.
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync(ct);
                throw errBody.TrimStart().StartsWith("<", StringComparison.Ordinal)
                    ? HtmlAnswer(conn, resp.StatusCode, errBody)
                    : Failure(conn, HttpMethod.Get, path, resp.StatusCode, errBody);
            }

            // An HTML answer is accepted only when the attachment itself is HTML, judged by its
            // declared type or by an .html or .htm name. Otherwise it is taken as a login or block
            // page and reported.
            var type = resp.Content.Headers.ContentType?.MediaType ?? "";
            var asked = (attachment.ContentType ?? "").Contains("html", StringComparison.OrdinalIgnoreCase)
                        || attachment.FileName.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                        || attachment.FileName.EndsWith(".htm", StringComparison.OrdinalIgnoreCase);
            if (type.Contains("html", StringComparison.OrdinalIgnoreCase) && !asked)
                throw HtmlAnswer(conn, resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));

            // The byte count is the change in the target's position. A target that cannot seek
            // gives -1 even though the copy completed.
            var before = target.CanSeek ? target.Position : 0;
            await resp.Content.CopyToAsync(target, ct);
            return target.CanSeek ? target.Position - before : -1;
        }
    }

    /// <summary>
    /// A missing or non-numeric filesize maps to null, which the size cap lets through. The author
    /// is null when absent.
    /// </summary>
    private static RedmineAttachment MapAttachment(JsonElement a) => new()
    {
        Id = Int(a, "id") ?? 0,
        FileName = Str(a, "filename"),
        FileSize = Prop(a, "filesize").ValueKind == JsonValueKind.Number ? Prop(a, "filesize").GetInt64() : null,
        ContentType = Str(a, "content_type"),
        Description = Str(a, "description"),
        Author = MapRef(Prop(a, "author")),
        CreatedOn = Date(a, "created_on"),
    };

    // -----------------------------------------------------------------
    // HTTP
    // -----------------------------------------------------------------

    private Task<JsonDocument> GetJsonAsync(RedmineConnection conn, string pathAndQuery, CancellationToken ct)
        => SendJsonAsync(conn, HttpMethod.Get, pathAndQuery, null, ct);

    /// <summary>
    /// Sends one request and returns the parsed answer. A reverse proxy or firewall in front of
    /// Redmine may answer with an HTML page instead of the API, so this looks for HTML first.
    /// </summary>
    private async Task<JsonDocument> SendJsonAsync(
        RedmineConnection conn, HttpMethod method, string pathAndQuery, JsonNode body, CancellationToken ct)
    {
        // The connection is checked before anything is sent, so a missing address or key fails
        // here with a message that says where to set it.
        Validate(conn);
        var url = BaseUrl(conn) + pathAndQuery;
        using var req = new HttpRequestMessage(method, url);
        req.Headers.Add(ApiKeyHeader, conn.ApiKey);
        req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
        // Asking for JSON explicitly, in addition to the .json paths, makes an HTML answer a
        // clearer sign that something other than the API replied.
        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            resp = await _httpClientFactory.CreateClient().SendAsync(req, ct);
        }
        catch (HttpRequestException hre)
        {
            throw new RedmineApiException(AtlassianNetworkDiagnostics.DescribeUnreachable("Redmine", BaseUrl(conn), hre), inner: hre);
        }

        using (resp)
        {
            // The HTML check runs before the status check, so a proxy page sent with any status,
            // even 200, is reported as such and never parsed as JSON.
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (text.TrimStart().StartsWith("<", StringComparison.Ordinal)
                || resp.Content.Headers.ContentType?.MediaType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true)
                throw HtmlAnswer(conn, resp.StatusCode, text);

            if (!resp.IsSuccessStatusCode)
                throw Failure(conn, method, pathAndQuery, resp.StatusCode, text);

            // Empty bodies become "{}", so callers can always read RootElement; property lookups
            // on it simply come back undefined.
            if (string.IsNullOrWhiteSpace(text))
                return JsonDocument.Parse("{}");
            try
            {
                return JsonDocument.Parse(text);
            }
            catch (JsonException je)
            {
                // The parse error is kept as the inner exception, along with the status code.
                throw new RedmineApiException(
                    Say($"Redmine ha risposto a {pathAndQuery} con un testo che non è JSON (HTTP {(int)resp.StatusCode}).",
                        $"Redmine answered {pathAndQuery} with text that is not JSON (HTTP {(int)resp.StatusCode})."),
                    resp.StatusCode, je);
            }
        }
    }

    /// <summary>
    /// Builds the message for an HTML answer. The page title and any quoted support reference are
    /// pulled out with regular expressions; for example, a page titled "Blocked" that mentions
    /// "Support ID: 12-ab" yields « Blocked» (Support ID: 12-ab).
    /// </summary>
    private static RedmineApiException HtmlAnswer(RedmineConnection conn, HttpStatusCode status, string html)
    {
        // A reverse proxy or a WAF answers with its own page: say which page it was and which
        // reference it quotes, so the person asking gets something quotable.
        var title = Regex.Match(html ?? "", @"<title[^>]*>\s*([^<]*?)\s*</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
        var reference = Regex.Match(html ?? "", @"(Message ID|Support ID|Incident ID|Request ID|Ray ID)\s*:?\s*([A-Za-z0-9-]+)", RegexOptions.IgnoreCase);
        var pageNamed = string.IsNullOrWhiteSpace(title) ? "" : $" «{title}»";
        var ref_ = reference.Success ? $" ({reference.Groups[1].Value}: {reference.Groups[2].Value})" : "";
        return new RedmineApiException(
            Say($"{BaseUrl(conn)} ha risposto con una pagina web{pageNamed}{ref_}, HTTP {(int)status}, invece che con l'API di Redmine. " +
                "Di solito è un firewall o un proxy davanti a Redmine che non lascia passare i programmi: chiedi agli amministratori di consentire l'API REST con la chiave personale (header X-Redmine-API-Key), citando il riferimento. Controlla anche l'indirizzo: deve essere la radice di Redmine.",
                $"{BaseUrl(conn)} answered with a web page{pageNamed}{ref_}, HTTP {(int)status}, instead of Redmine's API. " +
                "Usually a firewall or proxy in front of Redmine does not let programs through: ask the administrators to allow the REST API with the personal key (X-Redmine-API-Key header), quoting the reference. Also check the address: it must be Redmine's root."),
            status);
    }

    /// <summary>
    /// Maps a failed status to a message. The path is reduced to the part before "?", so
    /// "/issues.json?project_id=x" is shown as "/issues.json".
    /// </summary>
    private static RedmineApiException Failure(RedmineConnection conn, HttpMethod method, string pathAndQuery, HttpStatusCode status, string body)
    {
        var what = pathAndQuery.Split('?')[0];
        switch (status)
        {
            case HttpStatusCode.Unauthorized:
                return new RedmineApiException(
                    Say($"Redmine ({BaseUrl(conn)}) non accetta la chiave API: rigenerala in «Il mio account» → «Chiave di accesso API» e salvala di nuovo nelle impostazioni del progetto. Se la chiave è giusta, l'API REST potrebbe essere spenta sul server.",
                        $"Redmine ({BaseUrl(conn)}) does not accept the API key: regenerate it in «My account» → «API access key» and save it again in the project settings. If the key is right, the REST API may be disabled on the server."),
                    status);
            case HttpStatusCode.Forbidden:
                return new RedmineApiException(
                    Say($"Redmine nega l'accesso a {what}: il tuo utente non ha il permesso, o il progetto non è visibile per te.",
                        $"Redmine denies access to {what}: your user lacks the permission, or the project is not visible to you."),
                    status);
            case HttpStatusCode.NotFound:
                return new RedmineApiException(
                    Say($"Redmine non trova {what}: l'id o l'identificativo non esiste, oppure non è visibile per te.",
                        $"Redmine does not find {what}: the id or identifier does not exist, or is not visible to you."),
                    status);
            // For 422 the server's "errors" strings are listed. If the body is not JSON or has no
            // such strings, the raw body is quoted instead.
            case HttpStatusCode.UnprocessableEntity:
                var reasons = new List<string>();
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    reasons.AddRange(Array(doc.RootElement, "errors")
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString()!));
                }
                catch (JsonException) { }
                return new RedmineApiException(
                    Say("Redmine ha rifiutato i dati: " + (reasons.Count > 0 ? string.Join("; ", reasons) : body) + ".",
                        "Redmine rejected the data: " + (reasons.Count > 0 ? string.Join("; ", reasons) : body) + "."),
                    status);
            default:
                // Other statuses quote at most the first 300 characters of the body, followed by
                // an ellipsis when it was cut.
                var shown = body == null ? "" : body.Length > 300 ? body[..300] + "…" : body;
                return new RedmineApiException(
                    Say($"{method} {what} su Redmine è fallito con HTTP {(int)status}: {shown}",
                        $"{method} {what} on Redmine failed with HTTP {(int)status}: {shown}"),
                    status);
        }
    }

    /// <summary>
    /// Order of checks: a present address, then an absolute http or https address, then a present
    /// API key. The first failing check throws.
    /// </summary>
    private static void Validate(RedmineConnection conn)
    {
        if (conn == null || string.IsNullOrWhiteSpace(conn.BaseUrl))
            throw new RedmineApiException(Say("Manca l'indirizzo di Redmine (Impostazioni del progetto → Redmine).", "The Redmine address is missing (Project settings → Redmine)."));
        if (!Uri.TryCreate(conn.BaseUrl.Trim(), UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            throw new RedmineApiException(Say($"«{conn.BaseUrl}» non è un indirizzo http(s) valido.", $"«{conn.BaseUrl}» is not a valid http(s) address."));
        if (string.IsNullOrWhiteSpace(conn.ApiKey))
            throw new RedmineApiException(Say("Manca la chiave API di Redmine (Impostazioni del progetto → Redmine).", "The Redmine API key is missing (Project settings → Redmine)."));
    }

    /// <summary>
    /// Outer blanks and trailing slashes are removed, so adding a path that starts with "/" never
    /// produces a doubled slash.
    /// </summary>
    private static string BaseUrl(RedmineConnection conn) => conn.BaseUrl.Trim().TrimEnd('/');

    /// <summary>
    /// Passes the Italian and the English wording to UiText.Say.
    /// </summary>
    private static string Say(string it, string en) => UiText.Say(it, en);

    // -----------------------------------------------------------------
    // JSON helpers
    // -----------------------------------------------------------------

    private static RedmineUser MapUser(JsonElement u) => new()
    {
        Id = Int(u, "id") ?? default,
        Login = Str(u, "login"),
        Name = $"{Str(u, "firstname")} {Str(u, "lastname")}".Trim(),
        Admin = Bool(u, "admin"),
    };

    /// <summary>
    /// Non-objects, including absent properties, map to null. Unapplied relies on this: an
    /// unassigned issue has a null AssignedTo.
    /// </summary>
    private static RedmineRef MapRef(JsonElement e) => e.ValueKind == JsonValueKind.Object
        ? new RedmineRef { Id = Int(e, "id") ?? default, Name = Str(e, "name") }
        : null!;

    /// <summary>Fills the fields both the summary and the detail have in common.</summary>
    private static T MapSummary<T>(RedmineConnection conn, JsonElement i, T s) where T : RedmineIssueSummary
    {
        // The generic parameter lets MapDetail fill a RedmineIssueDetail with these same shared
        // fields. The web address of the issue is built from the base address and the id.
        s.Id = Int(i, "id") ?? default;
        s.Url = $"{BaseUrl(conn)}/issues/{s.Id}";
        s.Project = MapRef(Prop(i, "project"));
        s.Tracker = MapRef(Prop(i, "tracker"));
        s.Status = MapRef(Prop(i, "status"));
        // Reads is_closed from the embedded status object; it is false when the flag is absent.
        s.StatusIsClosed = Bool(Prop(i, "status"), "is_closed");
        s.Priority = MapRef(Prop(i, "priority"));
        s.Author = MapRef(Prop(i, "author"));
        s.AssignedTo = MapRef(Prop(i, "assigned_to"));
        s.Subject = Str(i, "subject");
        s.StartDate = Str(i, "start_date");
        s.DueDate = Str(i, "due_date");
        s.UpdatedOn = Date(i, "updated_on");
        return s;
    }

    /// <summary>
    /// Adds the parts that only the single-issue read includes: description, progress, creation
    /// time, custom fields, journals, allowed statuses and attachments.
    /// </summary>
    private static RedmineIssueDetail MapDetail(RedmineConnection conn, JsonElement i)
    {
        var d = MapSummary(conn, i, new RedmineIssueDetail());
        d.Description = Str(i, "description");
        d.DoneRatio = Int(i, "done_ratio");
        d.CreatedOn = Date(i, "created_on");

        // Each custom field becomes an id, a name and a single text value, which Unapplied
        // compares against what was sent.
        d.CustomFields = Array(i, "custom_fields").Select(c =>
        {
            var value = Prop(c, "value");
            return new RedmineCustomFieldValue
            {
                Id = Int(c, "id") ?? default,
                Name = Str(c, "name"),
                // A multi-value field comes as an array: keep it readable without a schema to consult.
                Value = value.ValueKind == JsonValueKind.Array
                    ? string.Join(", ", value.EnumerateArray().Select(x => x.ToString()))
                    : Str(c, "value"),
            };
        }).ToList();

        // Each journal detail becomes a line such as "status_id: 1 → 2", with a dash standing in
        // for a missing old or new value.
        d.Journals = Array(i, "journals").Select(j => new RedmineJournal
        {
            Id = Int(j, "id") ?? default,
            User = MapRef(Prop(j, "user")),
            CreatedOn = Date(j, "created_on"),
            Notes = Str(j, "notes"),
            Changes = Array(j, "details").Select(x => $"{Str(x, "name")}: {Str(x, "old_value") ?? "—"} → {Str(x, "new_value") ?? "—"}").ToList(),
        }).ToList();

        d.AllowedStatuses = Array(i, "allowed_statuses").Select(MapRef).ToList();
        // Attachments without an id or a file name are left out.
        d.Attachments = Array(i, "attachments").Select(MapAttachment).Where(a => a.Id != 0 && a.FileName != null).ToList();
        return d;
    }

    /// <summary>
    /// A missing property, or a non-object element, yields the default JsonElement, whose kind is
    /// Undefined. That lets lookups be chained without throwing.
    /// </summary>
    private static JsonElement Prop(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>
    /// Anything that is not an array reads as empty, so loops over absent arrays simply do nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement e, string name)
    {
        var v = Prop(e, name);
        return v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();
    }

    /// <summary>
    /// Numbers and booleans come back as their text, so an id or flag can still be shown. Null and
    /// any other kind come back as null.
    /// </summary>
    private static string? Str(JsonElement e, string name)
    {
        var v = Prop(e, name);
        return v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.ToString(), _ => null };
    }

    /// <summary>
    /// A value outside the Int32 range, or one that is not a number, gives null.
    /// </summary>
    private static int? Int(JsonElement e, string name)
    {
        var v = Prop(e, name);
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    }

    /// <summary>
    /// Only a literal JSON true counts; false, absent or a string "true" all give false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => Prop(e, name).ValueKind == JsonValueKind.True;

    /// <summary>
    /// Times without an offset are taken as UTC, and all results are converted to UTC. Text that
    /// cannot be parsed gives null.
    /// </summary>
    private static DateTime? Date(JsonElement e, string name)
        => DateTime.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
}
