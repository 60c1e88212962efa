using System;
using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Agents.Workflow.Scheduler;

/// <summary>
/// A branch as the git history gives it: the loose end it was made from — git's
/// first-parent reading — and the commits it brings under its name, the newest first.
/// </summary>
public class BranchInput
{
    public string Name { get; set; } = "";
    public IReadOnlyList<string> Chain { get; set; } = Array.Empty<string>();
}

/// <summary>
/// What it is beside it: the branch it is made of and the commit it leaves from — read
/// from its own subject, so always certain — what it is let the coordinator's record
/// first, else where the point it was made on last belongs to another still running, or
/// is never made, so what it leaves from is which still are. The parent a branch hangs
/// off in the next round comes from that, so a branch stays attached to the branch it was
/// made from, not to the one the round before it was on.
///
/// But a branch adopted by a later round was made inside an older one, so the branch it
/// left from is gone from its round too, and another branch is committed on its point —
/// here a round is a merge of two branches, which is both parents of that point and
/// every commit from it to the end, but nothing before it, and one side of it keeps
/// being committed on past it. So on its own nothing in that round attaches to the
/// adopted branch, it becomes level with it, and the tip of the round stays the tip of
/// one side, over the work in the other, until the round after happens to leave from a
/// merge no other side keeps past — in this repository a later round's side begins from
/// that point, which is how this was found. What the branch was made from was recorded
/// when it was opened, and its ancestry in the history confirms it: a branch therefore
/// never leaves its own round from someone else's name, and when nothing in the round
/// would have made it let nothing be guessed.
/// </summary>
public class BranchNode
{
    public string Name { get; set; } = "";
    public string? Parent { get; set; }
    /// <summary>Where the certainty comes from — relevant mostly for the dedotte, so a coordinator that trusts only the certain ones can set it aside.</summary>
    public string? Evidence { get; set; }
    public string? Certainty { get; set; }
    public IReadOnlyList<string> Candidates { get; set; } = Array.Empty<string>();
}

/// <summary>Where the certainty of a link comes from, so the more doubtful ones can be looked at first.</summary>
public static class BranchFamily
{
    /// <summary>Nothing in the round but the coordinator ends where the head is committed, so the branch is the head of that line.</summary>
    public const string EvidenceMainLine = "linea-principale";

    /// <summary>Leaving from what the coordinator's own journal says the rounds always leave from, joined back to the round that did it — read from git's log, perishable as all of it.</summary>
    public const string EvidenceReflog = "cronologia-git";

    /// <summary>
    /// The whole family in one pass: a branch's position in a round, and which branch
    /// that round is ON.
    ///
    /// A branch is adopted by a round without belonging to it in git — the one that
    /// comes after is committed on the point the adopted branch left from, the round's
    /// merge is where the points it stopped taking up are, and it is the very last
    /// commit of the round — so the round a branch made does not stop at its head. And
    /// a round is often made twice, once per side of a merge, each ending up at the same
    /// tip with a different parent: the side of a line and the half of a title bar
    /// happen to be the same thing, so the twin is dissolved into the one round that
    /// asked for it.
    /// </summary>
    public static IReadOnlyList<BranchNode> Build(
        IReadOnlyList<BranchInput> branches, string? root,
        IReadOnlyDictionary<string, BranchOrigin>? certain,
        IReadOnlyDictionary<string, string>? createdFrom)
    {
        // Null maps behave as empty ones, so a caller may pass neither record.
        certain ??= new Dictionary<string, BranchOrigin>();
        createdFrom ??= new Dictionary<string, string>();

        // A tip the merge of a round went nowhere: it ends other branches, it is told
        // them, and chaining both would make a circle (the branches that linked this to
        // «devel» ran in twos). The tip that ends nothing is the one the round knows.
        var heads = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var repOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var collapsed = new List<BranchInput>();
        // Branches sharing a tip commit fall into one group; a branch with an empty chain is keyed
        // by its own name behind "\0", so it always stands alone.
        foreach (var group in branches.GroupBy(b => b.Chain.Count > 0 ? b.Chain[0] : "\0" + b.Name))
        {
            var names = group.Select(b => b.Name).ToList();
            var set = names.ToHashSet(StringComparer.Ordinal);
            // The heads of a group are the root alone if it is in the group, otherwise every
            // member whose recorded origin is missing or lies outside the group. For example, if a
            // and b share a tip and b was created from a, the heads are [a].
            var ordered = root != null && set.Contains(root) ? new List<string> { root } : names.Where(m =>
                !HasOrigin(m) || OriginOf(m) == null || !set.Contains(OriginOf(m)!)).ToList();
            // One member, or one head, names the group. Otherwise a synthetic name starting with
            // "\0" stands for it, and everything below tells such names apart by that prefix
            // alone.
            var rep = names.Count == 1 ? names[0] : ordered.Count == 1 ? ordered[0] : "\0gemelli:" + group.Key;
            foreach (var name in names)
            {
                repOf[name] = rep;
            }

            heads[rep] = ordered;
            // Only the first member's chain is kept for the group: members share its tip, but not
            // necessarily the rest.
            collapsed.Add(new BranchInput { Name = rep, Chain = group.First().Chain });
        }

        string? OriginOf(string name) => certain.TryGetValue(name, out var a) ? a.From
            : createdFrom.TryGetValue(name, out var f) ? f : null;
        bool HasOrigin(string name) => certain.ContainsKey(name) || createdFrom.ContainsKey(name);
        string? RepresentativeOf(string? name) => name == null || !repOf.TryGetValue(name, out var rep) ? name : rep;

        void CopyPosition(BranchNode node, BranchNode from)
        {
            // A synthetic twin name is never handed out as a parent. The node stays without one,
            // and the twin's heads become its candidates.
            if (from.Parent != null && from.Parent.StartsWith("\0", StringComparison.Ordinal))
            {
                node.Parent = null;
                node.Certainty = "ambigua";
                node.Evidence = null;
                node.Candidates = heads[from.Parent].OrderBy(x => x, StringComparer.Ordinal).ToList();
                return;
            }

            node.Parent = from.Parent;
            node.Certainty = from.Certainty;
            node.Evidence = from.Evidence;
            node.Candidates = from.Candidates
                .SelectMany(c => c.StartsWith("\0", StringComparison.Ordinal) ? heads[c] : new List<string> { c })
                .Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        var certainOfReps = new Dictionary<string, BranchOrigin>(StringComparer.Ordinal);
        var createdOfReps = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in collapsed.Select(x => x.Name).Where(x => !x.StartsWith("\0", StringComparison.Ordinal)))
        {
            // An origin pointing back into the branch's own group is dropped, because after
            // collapsing it would make the branch its own parent.
            if (certain.TryGetValue(name, out var known) && RepresentativeOf(known.From) != name)
            {
                certainOfReps[name] = new BranchOrigin
                {
                    Branch = name, From = RepresentativeOf(known.From), Commit = known.Commit, Kind = known.Kind
                };
            }
            else if (createdFrom.TryGetValue(name, out var madeFrom) && RepresentativeOf(madeFrom) != name)
            {
                createdOfReps[name] = RepresentativeOf(madeFrom)!;
            }
        }

        var list = BuildCore(collapsed, RepresentativeOf(root), certainOfReps, createdOfReps)
            .ToDictionary(n => n.Name, StringComparer.Ordinal);

        var result = new List<BranchNode>();
        foreach (var branch in branches)
        {
            var rep = repOf[branch.Name];
            var node = new BranchNode { Name = branch.Name };
            if (rep == branch.Name)
            {
                CopyPosition(node, list[rep]);
                result.Add(node);
                continue;
            }

            // A member that is not its group's name keeps its recorded origin as written, not
            // mapped to a representative, so it can hang off another member of its own group.
            if (certain.TryGetValue(branch.Name, out var origin))
            {
                node.Parent = origin.From;
                node.Certainty = "certa";
            }
            else if (createdFrom.TryGetValue(branch.Name, out var created) && created != branch.Name)
            {
                node.Parent = created;
                node.Certainty = "dedotta";
                node.Evidence = BranchFamily.EvidenceReflog;
            }
            else
            {
                // With no record, the member takes its group's position but as ambiguous. The
                // other heads, plus the group's parent (or the group's candidates when it had no
                // parent), become its candidates.
                CopyPosition(node, list[rep]);
                var extra = heads[rep].Where(x => x != branch.Name).ToList();
                node.Candidates = (node.Parent == null
                    ? node.Candidates.Concat(extra).Distinct().OrderBy(x => x, StringComparer.Ordinal)
                    : extra.Append(node.Parent).Distinct().OrderBy(x => x, StringComparer.Ordinal)).ToList();
                node.Parent = null;
                node.Certainty = "ambigua";
                node.Evidence = null;
            }

            result.Add(node);
        }

        return result;
    }

    /// <summary>
    /// Works on one branch per tip. A branch is settled once it has an entry in own, holding the
    /// index in its chain where its own commits end. Settled branches are never touched again
    /// except by the cycle pass at the end.
    /// </summary>
    private static IReadOnlyList<BranchNode> BuildCore(
        IReadOnlyList<BranchInput> branches, string? root,
        IReadOnlyDictionary<string, BranchOrigin>? certain,
        IReadOnlyDictionary<string, string>? createdFrom)
    {
        var byName = branches.ToDictionary(b => b.Name, StringComparer.Ordinal);
        // A round without a name of its own is made once, on one commit — the tip of
        // the line it ends — so the branch that leaves from that tip is ITS product
        // (a line, or the half of a title bar). The divergence is not: the side of a
        // merge and a coordinator re-made on the divergence are the same position.
        var pos = branches.ToDictionary(b => b.Name,
            b =>
            {
                var p = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < b.Chain.Count; i++)
                {
                    // TryAdd keeps the first, newest index when a commit repeats in a chain.
                    p.TryAdd(b.Chain[i], i);
                }

                return p;
            },
            StringComparer.Ordinal);
        var nodes = branches.ToDictionary(b => b.Name, b => new BranchNode { Name = b.Name }, StringComparer.Ordinal);

        // What happened before this round began, where the coordinator says it and when
        // the history does: the root is certain, and a name rising from merge — the
        // author of a commit subject and a descendant of another — is too.
        var own = new Dictionary<string, int>(StringComparer.Ordinal);
        if (root != null && nodes.TryGetValue(root, out var bring))
        {
            bring.Certainty = "radice"; // where everything is prepared begins
            // int.MaxValue makes every commit on the root's chain count as the root's own in
            // ClosestCandidates, so the root is never filtered out.
            own[root] = int.MaxValue;
        }

        // Returns the index in child's chain of its newest commit that also lies on parent's
        // chain, or -1 if either is unknown or they share nothing. For example, child [c3, c2, c1]
        // with parent holding c2 gives 1.
        int ForkDepth(string child, string parent)
        {
            if (!byName.TryGetValue(child, out var c) || !pos.TryGetValue(parent, out var pp))
            {
                return -1;
            }

            for (int i = 0; i < c.Chain.Count; i++)
            {
                if (pp.ContainsKey(c.Chain[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        foreach (var branch in branches)
        {
            if (own.ContainsKey(branch.Name) || certain == null || !certain.TryGetValue(branch.Name, out var origin))
            {
                continue;
            }

            var node = nodes[branch.Name];
            node.Parent = origin.From;
            node.Certainty = "certa";
            // Depth is where the recorded commit sits in the branch's chain. Failing that, it is
            // the fork from the recorded parent, and 0 when nothing matches, since -1 is clamped.
            var at = origin.Commit != null && pos[branch.Name].TryGetValue(origin.Commit, out var p) ? p : -1;
            own[branch.Name] = at >= 0 ? at : Math.Max(0, origin.From == null ? 0 : ForkDepth(branch.Name, origin.From));
        }

        foreach (var branch in branches)
        {
            // A creation note counts only when it names another branch of this round, unlike a
            // certain record, whose From may lie outside it.
            if (own.ContainsKey(branch.Name) || createdFrom == null || !createdFrom.TryGetValue(branch.Name, out var created)
                || created == branch.Name || !byName.ContainsKey(created))
            {
                continue;
            }

            var node = nodes[branch.Name];
            node.Parent = created;
            node.Certainty = "dedotta";
            node.Evidence = BranchFamily.EvidenceReflog;
            own[branch.Name] = Math.Max(0, ForkDepth(branch.Name, created));
        }

        // What is shared with what has gone before, by every other branch in this
        // round — «my own commits» is taken against these, not against the root: a
        // round is the whole of this, and a round that leaves the root with nothing to
        // say (where a REBUILD of all prepared is counted) would otherwise wipe out
        // every branch but one, which then has nothing of its own left to do.
        var closest = new Dictionary<string, (int depth, List<string> found)>(StringComparer.Ordinal);
        foreach (var branch in branches)
        {
            // With no fork to any other branch, best stays int.MaxValue and found stays empty;
            // ClosestCandidates returns before indexing the chain with it.
            int best = int.MaxValue;
            var found = new List<string>();
            foreach (var other in branches)
            {
                if (other.Name == branch.Name)
                {
                    continue;
                }

                int d = ForkDepth(branch.Name, other.Name);
                if (d < 0)
                {
                    continue;
                }

                if (d < best)
                {
                    best = d;
                    found.Clear();
                    found.Add(other.Name);
                }
                else if (d == best)
                {
                    found.Add(other.Name);
                }
            }

            closest[branch.Name] = (best, found);
        }

        List<string> ClosestCandidates(string name)
        {
            var (depth, nearest) = closest[name];
            if (nearest.Count == 0)
            {
                return nearest;
            }

            // «away from the branch before it, but have not yet left the point they
            // come from together»: where one round put up a title bar AND the rounds it
            // wove, the title bar is not a leaf — it is ON that point too — and every
            // round ends up closest to it and none to the other, so none can have a
            // father here, and wherever one accidentally hangs off the title bar it
            // takes it with it, and the one it detached from is left floating, with
            // three tips committed on the same commit and nothing saying which is its
            // child. The rounds still hang off their OWN coordinator (their name says
            // that, and the empty round between them, where a title bar catches up to
            // nothing, is made up of exactly the two above); they only LOOK attached.
            // So a branch made on that shared point too is not a candidate there — it
            // is in a sibling line, and let beside it she is exactly the ambiguity of a
            // round that could not be reconciled at all: not its father, and not its
            // sibling, just somewhere on the line it was offered.
            string fork = byName[name].Chain[depth];
            // A settled candidate is kept only if the fork commit lies among its own commits. For
            // example, a fork at index 2 of its chain with own depth 4 is kept; with own depth 1
            // the fork is inherited, so it is dropped. Unsettled candidates are always kept.
            return nearest.Where(other => !own.TryGetValue(other, out _) || (pos[other].TryGetValue(fork, out var q) && q < own[other]))
                .ToList();
        }

        bool changed;
        // Repeats until a pass settles nothing. A branch is inferred only when its single closest
        // candidate is already settled, so links spread outward from the root and the recorded
        // branches, taking at most one pass per branch plus one.
        do
        {
            changed = false;
            foreach (var branch in branches)
            {
                if (own.ContainsKey(branch.Name))
                {
                    continue;
                }

                // A branch nothing in the round can have made is where its own
                // closest commit is — the point the round bends from.
                var unmade = ClosestCandidates(branch.Name);
                if (unmade.Count != 1 || !own.ContainsKey(unmade[0]))
                {
                    continue;
                }

                var node = nodes[branch.Name];
                var parent = unmade[0];
                var depth = closest[branch.Name].depth;
                node.Parent = parent;
                node.Certainty = "dedotta";
                node.Evidence = BranchFamily.EvidenceMainLine;
                own[branch.Name] = depth;
                changed = true;
            }
        } while (changed);

        // Whatever is still unsettled gets no parent, and its closest candidates are listed
        // instead.
        foreach (var node in nodes.Values.Where(x => x.Certainty == null))
        {
            node.Certainty = "ambigua";
            node.Candidates = ClosestCandidates(node.Name).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        // A round that links a branch back to the one it came from through two
        // others runs the line in twos, and the family of that round has a cycle:
        // both sides answer the vertical line, nothing of their own is committed
        // that goes against it (each points at the same commit, from a different
        // parent), and the two sides see each other as what is shared with the
        // branch before them. Which of the two has a father is not in git at all —
        // they both leave from the last shared point — so neither of them does, and
        // a root with nothing worth making has already refused the round, so the
        // work is there: somewhere after the one that ought to be the root. The
        // family reads back down the line, and the step that runs the wrong way is
        // dropped — the sides are level, which is what «no branch of its own, nor a
        // round beside it» meant, told as its rule rather than as the word.
        foreach (var node in nodes.Values)
        {
            // The walk stops at a parent outside the round. A repeated name clears the parent of
            // the node the walk started from and keeps that parent as the sole candidate; a parent
            // cleared here ends the walks of the nodes that come after.
            var seen = new HashSet<string>(StringComparer.Ordinal) { node.Name };
            string? up = node.Parent;
            while (up != null && nodes.TryGetValue(up, out var above))
            {
                if (!seen.Add(up))
                {
                    node.Candidates = new[] { node.Parent! };
                    node.Parent = null;
                    node.Certainty = "ambigua";
                    node.Evidence = null;
                    break;
                }

                up = above.Parent;
            }
        }

        return branches.Select(b => nodes[b.Name]).ToList();
    }
}
