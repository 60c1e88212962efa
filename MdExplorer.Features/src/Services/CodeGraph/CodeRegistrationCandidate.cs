/*
 * Carries one registration call site and what was read from it, for rules that either resolve it
 * to an implementation or record why they refused it.
 */
namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// One call site that registers a type as implementing an abstraction.
///
/// <see cref="Site"/> is the call site, <see cref="Abstraction"/> the abstraction type read off
/// it, <see cref="Implementation"/> the type the registration points at,
/// <see cref="ImplementationSymbolId"/> the source symbol it resolved to (absent when only the
/// simple name came back), and <see cref="Miss"/> the reason a rule refused the site, if any.
/// </summary>
public sealed class CodeRegistrationCandidate
{
    /// <summary>
    /// Only Site is init-only; the other properties stay settable, so they can be filled in or
    /// changed after the object is built.
    /// </summary>
    public CodeCallSiteView Site { get; init; }

    public string Abstraction { get; set; }

    public string Implementation { get; set; }

    public string ImplementationSymbolId { get; set; }

    public CodeRuleMiss? Miss { get; set; }
}
