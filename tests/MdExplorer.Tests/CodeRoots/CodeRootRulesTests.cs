/*
 * Checks helpers that need no running service: parsing and combining ssh locations, quoting for a
 * remote shell, and computing hunks between two texts and then keeping or undoing a single hunk.
 */
using MdExplorer.Features.Services.RemoteFolders;
using MdExplorer.Features.Services.RootChanges;
using MdExplorer.Services.RemoteFolders;

namespace MdExplorer.Tests.CodeRoots;

/// The rules the code roots rest on: remote locations, the hunks of a review, shell quoting.
public class CodeRootRulesTests
{
    [Fact]
    public void RemoteLocationsParseCombineAndStayInsideTheirFolder()
    {
        var root = RemoteLocation.Parse("ssh://dev@build:2222/srv//code/");
        Assert.Equal(("dev@build:2222", "/srv/code", "ssh://dev@build:2222"), (root.Host, root.Path, root.Destination));
        Assert.Equal("build", RemoteLocation.Of("build", "/").Destination);
        var file = root.Combine("src\\a.cs");
        Assert.Equal("ssh://dev@build:2222/srv/code/src/a.cs", file.ToString());
        Assert.Equal("src/a.cs", file.RelativeTo(root));
        Assert.Equal("", root.RelativeTo(root));
        // "/srv/codex" starts with "/srv/code" but is not inside it, so RelativeTo gives null
        // rather than "x".
        Assert.Null(RemoteLocation.Of("dev@build:2222", "/srv/codex").RelativeTo(root));
        Assert.Null(file.RelativeTo(RemoteLocation.Of("other", "/srv/code")));
        // A relative path that climbs out of the root throws instead of resolving.
        Assert.Throws<InvalidOperationException>(() => root.Combine("../etc"));
        Assert.Throws<FormatException>(() => RemoteLocation.Parse("/srv/code"));
        Assert.Throws<FormatException>(() => RemoteLocation.Of("-oProxyCommand=x", "/"));
        // The string is wrapped in single quotes, each inner quote becomes '\'' and $HOME stays
        // literal.
        Assert.Equal("'it'\\''s $HOME'", RemoteShell.Quote("it's $HOME"));
    }

    [Fact]
    public void OneHunkIsKeptOrUndoneAndTheOthersStay()
    {
        // The current text turns b into B and appends "f" and a final newline, which gives two
        // hunks.
        const string original = "a\nb\nc\nd\ne";
        const string current = "a\nB\nc\nd\ne\nf\n";
        var hunks = RootChangeHunks.Compute(original, current);
        Assert.Equal(2, hunks.Count);
        Assert.Equal(["b\n", "B\n"], hunks[0].OriginalLines.Concat(hunks[0].CurrentLines));
        Assert.NotEqual(hunks[0].Hash, hunks[1].Hash);

        // Keep applies only the first hunk to the original, so exactly one hunk is left against
        // current.
        var kept = RootChangeHunks.Keep(original, hunks[0]);
        Assert.Equal("a\nB\nc\nd\ne", kept);
        Assert.Single(RootChangeHunks.Compute(kept, current));
        // Undoing the second hunk in current drops the appended "f" and the final newline, which
        // yields the same text as kept.
        Assert.Equal("a\nB\nc\nd\ne", RootChangeHunks.Undo(current, hunks[1]));
        Assert.Empty(RootChangeHunks.Compute(current, current));
    }
}
