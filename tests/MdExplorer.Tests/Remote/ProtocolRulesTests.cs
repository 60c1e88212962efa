/*
 * Unit tests of the remote protocol library, called in process rather than through the agent. They
 * cover text decoding and per-extension encoding rules, confinement of a workspace's paths to its
 * root with symbolic links refused, and how the dispatcher turns malformed or failing requests
 * into error answers with codes.
 */
using System.Text;
using MdExplorer.RemoteProtocol;

namespace MdExplorer.Tests.Remote;

/// The rules the protocol rests on: decoding, confinement to the root, error answers.
public class ProtocolRulesTests
{
    [Fact]
    public void DecodingPicksUtf16Utf8OrAn8BitGuess()
    {
        // FF FE is the UTF-16 little-endian mark, and 'a' followed by 0 is one UTF-16 character.
        var utf16 = TextDecoding.Decode([0xFF, 0xFE, (byte)'a', 0])!;
        Assert.Equal("a", utf16.Text);
        Assert.True(utf16.Bom);

        var utf8 = TextDecoding.Decode(Encoding.UTF8.GetBytes("café"))!;
        Assert.Equal(("café", "utf-8", false), (utf8.Text, utf8.Encoding, utf8.Bom));

        // A lone 0xE9 is not valid UTF-8, so these bytes fall back to an 8-bit decoding.
        var eightBit = TextDecoding.Decode([(byte)'c', (byte)'a', (byte)'f', 0xE9])!;
        Assert.Equal("windows-1252", eightBit.Encoding);
        Assert.Equal("café", eightBit.Text);

        // A zero byte with no UTF-16 mark makes Decode return null.
        Assert.Null(TextDecoding.Decode([(byte)'a', 0, (byte)'b']));
    }

    [Fact]
    public void ExtensionRulesApplyByLowerCasedExtensionUnlessAMarkOrUtf8()
    {
        var rules = new Dictionary<string, string> { [".cbl"] = "ibm850", [".md"] = "utf-8" };
        // The extension is lower-cased before lookup, so PROG.CBL matches the .cbl rule.
        Assert.Equal("ibm850", TextDecoding.ForExtension("PROG.CBL", "x"u8, rules));
        // A utf-8 rule gives null, and so does a UTF-8 mark, even on a .cbl file.
        Assert.Null(TextDecoding.ForExtension("a.md", "x"u8, rules));
        Assert.Null(TextDecoding.ForExtension("a.cbl", new byte[] { 0xEF, 0xBB, 0xBF }, rules));

        // A rule's file that is plausible UTF-8 reads as UTF-8, keeping the rule it had.
        var read = TextDecoding.DecodeWithRule(Encoding.UTF8.GetBytes("perché"), "ibm850");
        Assert.Equal(("perché", "utf-8", "ibm850"), (read.Text, read.Encoding, read.RuleEncoding));
        // The euro sign has no ibm850 form, so encoding throws RemoteFailure with code
        // not_representable.
        Assert.Equal("not_representable", Assert.Throws<RemoteFailure>(() => TextDecoding.Encode("€", "ibm850", false)).Code);
    }

    [Fact]
    public void PathsStayInsideTheRootAndLinksAreRefused()
    {
        var root = Directory.CreateTempSubdirectory("mde-ws").FullName;
        // The sibling's name is the root's name plus "2", so it shares the root as a string
        // prefix, yet a path into it must still count as outside.
        var sibling = root + "2";
        Directory.CreateDirectory(sibling);
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), sibling);
        var ws = new RemoteWorkspace(root);

        Assert.Equal("outside_root", Assert.Throws<RemoteFailure>(() => ws.Resolve("a/../../x")).Code);
        Assert.Equal("outside_root", Assert.Throws<RemoteFailure>(() => ws.Resolve("../" + Path.GetFileName(sibling) + "/f")).Code);
        // A rooted path is a bad request rather than outside_root.
        Assert.Equal("bad_request", Assert.Throws<RemoteFailure>(() => ws.Resolve("/etc")).Code);
        Assert.Equal("link", Assert.Throws<RemoteFailure>(() => ws.Resolve("link/f")).Code);
        // Listing the root leaves the symbolic link out.
        Assert.DoesNotContain(ws.List(""), e => e.Name == "link");
    }

    [Fact]
    public void DispatcherTurnsEveryFaultIntoAnAnswer()
    {
        var root = Directory.CreateTempSubdirectory("mde-disp").FullName;
        Directory.CreateDirectory(Path.Combine(root, "full"));
        File.WriteAllText(Path.Combine(root, "full", "f.txt"), "x");
        var ws = new RemoteWorkspace(root);

        RemoteError Fail(string line)
        {
            // Handle returns an answer instead of throwing, so every fault below is read from the
            // answer's error.
            var answer = WorkspaceDispatcher.Handle(ws, line);
            Assert.False(answer.Ok);
            return answer.Error!;
        }
        Assert.Equal("bad_request", Fail("{not json").Code);
        Assert.Equal("unsupported", Fail("""{"id":1,"op":"explode"}""").Code);
        Assert.Equal("not_found", Fail("""{"id":2,"op":"read","path":"nope.txt"}""").Code);
        Assert.Equal("not_empty", Fail("""{"id":3,"op":"delete","path":"full"}""").Code);
        Assert.Equal("exists", Fail("""{"id":4,"op":"mkdir","path":"full"}""").Code);
        // Unparseable input has no id to echo, so the answer carries -1.
        Assert.Equal(-1, WorkspaceDispatcher.Handle(ws, "{not json").Id);
    }
}
