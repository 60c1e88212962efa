using MdExplorer.Features.Services.SourceMapping;
using Markdig;

namespace MdExplorer.Features.Slides;

/// <summary>
/// The verdict a <c>mdx.transition.plan</c> command resolves before the UI opens its confirm.
/// Computed by <see cref="SlideTransitionPlanner.Plan"/>, so the summary the user approved, the proposed
/// <see cref="NewText"/> and the <see cref="NewSourceHash"/> the apply path compares against come from one and the same computation.
/// <see cref="Status"/>-dependent fields mirror <see cref="SlideTransitionEdit"/>'s own contract (<c>Applied</c> ⟺
/// <see cref="SlideTransitionPlanStatus.Ready"/> carries <see cref="NewText"/>; otherwise <see cref="Refusal"/> and/or <see cref="Detail"/> carry the why).
/// </summary>
public sealed record SlideTransitionPlan(
    SlideTransitionPlanStatus Status,
    string? NewText,
    SlideTransitionRefusal? Refusal,
    string? Detail)
{
    /// <summary>
    /// The source hash of the full markdown text the proposal produces -- what the apply path must hand back as its
    /// expected source hash along with <see cref="NewText"/>. <c>null</c> when there is no applied content (every
    /// non-<see cref="SlideTransitionPlanStatus.Ready"/> verdict carries no <see cref="NewText"/>), so callers
    /// must check <see cref="Status"/> first. Same derivation as the file's own source-hash rule (<see cref="MarkdownFileEditor.SourceHash(string)"/>).
    /// </summary>
    public string? NewSourceHash => NewText is null ? null : MarkdownFileEditor.SourceHash(NewText);
}

/// <summary>
/// Pure, side-effect free resolution of a <c>mdx.transition.plan</c> command: verify the markdown file's current source hash still equals the one
/// read before this command was issued (<see cref="SlideTransitionPlanStatus.DocumentChanged"/> otherwise), then route through the existing rewrite
/// (<see cref="SlideTransitionEditor.SetSlide"/> / <see cref="SlideTransitionEditor.SetDeck"/>) -- never re-implemented here.
/// </summary>
public static class SlideTransitionPlanner
{
    /// <param name="text">The current markdown body (the same text whose hash <paramref name="expectedSourceHash"/> names).</param>
    /// <param name="expectedSourceHash">The source hash read when the user opened this menu -- compared (case-insensitively) against the
    /// hash of <paramref name="text"/> (<see cref="SlideTransitionPlanStatus.DocumentChanged"/> on mismatch).</param>
    /// <param name="scope">"deck" (case-insensitive) rewrites the whole deck; any other value rewrites the single slide at <paramref name="line"/>.</param>
    /// <param name="line">1-based directive-fence line, used only for the single-slide rewrite.</param>
    public static SlideTransitionPlan Plan(string text, string expectedSourceHash, string scope, int line, string transition, MarkdownPipeline pipeline)
    {
        // Hashes the text passed in, not the file on disk, so the caller must supply the same body
        // it hashed earlier.
        var currentHash = MarkdownFileEditor.SourceHash(text);
        // The hash is compared before any rewrite, so a stale request never yields a NewText;
        // ignoring case lets the expected hash arrive in either hex letter case.
        if (!string.Equals(currentHash, expectedSourceHash, StringComparison.OrdinalIgnoreCase))
            return new(SlideTransitionPlanStatus.DocumentChanged, NewText: null, Refusal: null, Detail: null);

        // Any scope other than "deck", including null, takes the single-slide path; line is
        // ignored for the deck rewrite.
        var edit = string.Equals(scope, "deck", StringComparison.OrdinalIgnoreCase)
            ? SlideTransitionEditor.SetDeck(text, transition)
            : SlideTransitionEditor.SetSlide(text, line, transition, pipeline);

        if (edit.Applied)
            return new(SlideTransitionPlanStatus.Ready, edit.NewText, Refusal: null, Detail: null);
        // NoChange stays apart from Refused: it keeps Detail but no NewText, so NewSourceHash is
        // null and the apply path has nothing to write.
        if (edit.NoChange)
            return new(SlideTransitionPlanStatus.NoChange, NewText: null, Refusal: null, Detail: edit.Detail);
        // Anything neither applied nor unchanged counts as refused, passing the editor's Refusal
        // and Detail through.
        return new(SlideTransitionPlanStatus.Refused, NewText: null, Refusal: edit.Refusal, Detail: edit.Detail);
    }
}
