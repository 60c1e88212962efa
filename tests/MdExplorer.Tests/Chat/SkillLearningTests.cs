/*
 * Exercises the skill-learning routes over a chat recorded by ChatRecording. The prepare route
 * builds the prompt and an event range from the chat. The review route parses an answer against
 * that range into stored proposals, and approve or reject settles each proposal by its record id.
 * The calls must come in that order, because review needs from and to from prepare, and approve
 * needs the record ids from review. The project's .development.yml names claude as engine; the
 * second test shows prepare refusing a project without one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Chat;

/// A recorded chat gives the learning prompt; the answer's proposals are reviewed, approved
/// (the skill file is written) or rejected.
[Collection("service")]
public class SkillLearningTests(ServiceFixture service)
{
    /// <summary>
    /// Builds one proposal of the learn block as JSON: a create action whose content has front
    /// matter naming the skill, with a single event seq as evidence.
    /// </summary>
    static string Proposal(string skill, long evidence) => JsonSerializer.Serialize(new
    {
        action = "create", skill, why = "the user asked for it", evidence = new[] { evidence },
        content = $"---\nname: {skill}\ndescription: how to list markdown files\n---\n\nList them sorted.\n"
    });

    /// <summary>
    /// Posts to a learn route, checks the status and returns the body, which is read as JSON for
    /// refusals as well.
    /// </summary>
    async Task<JsonElement> Post(string action, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await service.Http.PostAsJsonAsync("/api/skills/learn/" + action, body);
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task LearnsASkillFromARecordedChat()
    {
        var project = await service.NewProjectAsync(fill: p => File.WriteAllText(Path.Combine(p, ".development.yml"), "harness:\n  target: claude\n"));
        var (id, _) = await ChatRecording.RecordAsync(service, project.Path);

        var turn = await Post("prepare", new { projectPath = project.Path, threadId = id });
        var prompt = turn.GetProperty("prompt").GetString()!;
        Assert.Contains("utente: Always list them sorted", prompt);
        Assert.Equal(".claude/skills", turn.GetProperty("skillsFolder").GetString());
        long from = turn.GetProperty("from").GetInt64(), to = turn.GetProperty("to").GetInt64();

        // The first proposal cites from and the second cites to, so both lie in the range prepare
        // gave. The prose before the block comes back on its own.
        var answer = $"Worth keeping.\n<<<mde-learn\n{{\"proposals\": [{Proposal("sorted-listing", from)}, {Proposal("other-listing", to)}]}}\nmde-learn>>>";
        var review = await Post("review", new { projectPath = project.Path, threadId = id, from, to, answer });
        Assert.Equal("Worth keeping.", review.GetProperty("prose").GetString());
        var ids = review.GetProperty("proposals").EnumerateArray().Select(p => p.GetProperty("recordId").GetGuid()).ToList();
        Assert.Equal(2, ids.Count);

        var approved = await Post("approve", new { projectPath = project.Path, recordId = ids[0] });
        Assert.Equal("approved", approved.GetProperty("outcome").GetString());
        var skill = File.ReadAllText(Path.Combine(project.Path, ".claude", "skills", "sorted-listing", "SKILL.md"));
        // The approved file gains learned metadata at version 1 next to the proposed content.
        Assert.Contains("learned:\n  version: 1", skill);
        Assert.Contains("List them sorted.", skill);
        Assert.Equal("rejected", (await Post("reject", new { projectPath = project.Path, recordId = ids[1] })).GetProperty("outcome").GetString());
        // A record that was already approved can no longer be rejected: the answer is a conflict.
        await Post("reject", new { projectPath = project.Path, recordId = ids[0] }, HttpStatusCode.Conflict);

        // A cut-off block gives a blockProblem that mentions JSON and an empty proposal list, not
        // a failed request.
        var malformed = await Post("review", new { projectPath = project.Path, threadId = id, from, to, answer = "<<<mde-learn\n{\"proposals\": [\nmde-learn>>>" });
        Assert.Contains("JSON", malformed.GetProperty("blockProblem").GetString());
        Assert.Empty(malformed.GetProperty("proposals").EnumerateArray());
    }

    [Fact]
    public async Task RefusesAProjectWithoutEngine()
    {
        var project = await service.NewProjectAsync();
        var (id, _) = await ChatRecording.RecordAsync(service, project.Path);
        var refused = await Post("prepare", new { projectPath = project.Path, threadId = id }, HttpStatusCode.Conflict);
        Assert.Contains("engine", refused.GetProperty("message").GetString());
    }
}
