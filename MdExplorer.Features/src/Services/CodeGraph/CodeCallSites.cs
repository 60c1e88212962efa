using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Collects call sites into a <see cref="CodeScript"/> and numbers them per (sourceId, line) in contribution order.
/// Calls with name-like arguments use the normal ordinal range, calls with only file-name arguments or only type
/// arguments each get their own range so that they never collide with the normal ordinals.
/// </summary>
public sealed class CodeCallSites
{
    /// <summary>The maximum length of a name-like argument value.</summary>
    public const int MaxValueLength = 200;

    /// <summary>The maximum length of a receiver that is kept on a call site.</summary>
    public const int MaxReceiverLength = 200;

    private readonly CodeScript _script;

    /// <summary>Base of the ordinal range for calls that carry only type arguments.</summary>
    public const int TypeOnlyOrdinalBase = 1000;

    /// <summary>Base of the ordinal range for calls that carry only file-name arguments.</summary>
    public const int FileNameOnlyOrdinalBase = 2000;

    /// <summary>Next normal ordinal per (sourceId, line).</summary>
    private readonly Dictionary<(string SourceId, int Line), int> _ordinals = new();

    /// <summary>Next type-only ordinal offset per (sourceId, line).</summary>
    private readonly Dictionary<(string SourceId, int Line), int> _typeOnlyOrdinals = new();

    /// <summary>Next file-name-only ordinal offset per (sourceId, line).</summary>
    private readonly Dictionary<(string SourceId, int Line), int> _fileNameOnlyOrdinals = new();

    public CodeCallSites(CodeScript script) => _script = script;

    /// <summary>True for a non-empty value of at most <see cref="MaxValueLength"/> characters without whitespace or control characters.</summary>
    public static bool IsNameLike(string value) =>
        !string.IsNullOrEmpty(value) && value.Length <= MaxValueLength &&
        !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    /// <summary>
    /// Adds a call site to the script and assigns its ordinal. Returns <c>null</c> when the call carries neither a
    /// name-like argument, a file-name argument nor a type argument and <paramref name="always"/> is not set.
    /// </summary>
    public ScriptCallSite? Add(string sourceId, int line, string callee, string? receiver,
                               IReadOnlyList<string> arguments,
                               bool always = false,
                               IReadOnlyList<ScriptTypeArgument?>? types = null,
                               IReadOnlyList<string?>? fileNames = null)
    {
        // Rejected input returns before any counter is touched, so it never uses up an ordinal.
        if (sourceId == null || string.IsNullOrEmpty(callee) || arguments == null) return null;
        bool hasName = false;
        for (int i = 0; i < arguments.Count; i++) if (IsNameLike(arguments[i])) { hasName = true; break; }
        // This loops over the arguments, not the file names. FileNameOf bounds-checks against
        // fileNames.Count, so a shorter file-name list is allowed and extra entries are ignored.
        bool hasFileName = fileNames != null && Enumerable.Range(0, arguments.Count).Any(i =>
            FileNameOf(fileNames, arguments, i) != null);
        // Null entries do not count as type arguments.
        bool hasTypes = types != null && types.Any(t => t != null);
        // A call that is dropped here consumes no ordinal, so ordinals stay dense per (sourceId,
        // line).
        if (!hasName && !hasTypes && !hasFileName && !always) return null;
        int n;
        // Precedence is name-like or always, then file-name-only, then type-only. A call with both
        // a name and types still gets a normal ordinal. Missing keys read as 0, so on one line two
        // name calls get 0 and 1, a type-only call gets 1000 and a file-name-only call gets 2000.
        if (hasName || always) { _ordinals.TryGetValue((sourceId, line), out n); _ordinals[(sourceId, line)] = n + 1; }
        else if (hasFileName)   { _fileNameOnlyOrdinals.TryGetValue((sourceId, line), out int o); _fileNameOnlyOrdinals[(sourceId, line)] = o + 1; n = FileNameOnlyOrdinalBase + o; }
        else                    { _typeOnlyOrdinals.TryGetValue((sourceId, line), out int k); _typeOnlyOrdinals[(sourceId, line)] = k + 1; n = TypeOnlyOrdinalBase + k; }
        // A receiver longer than MaxReceiverLength is dropped entirely rather than truncated.
        var site = new ScriptCallSite
        {
            SourceId = sourceId, Line = line, Ordinal = n, Callee = callee, ArgumentCount = arguments.Count,
            Receiver = receiver is { Length: <= MaxReceiverLength } ? receiver : null,
        };
        for (int i = 0; i < arguments.Count; i++)
        {
            // Arguments that are neither name-like nor backed by a file name are skipped. Position
            // keeps the original index, so gaps remain visible against ArgumentCount.
            if (IsNameLike(arguments[i])) site.Arguments.Add(new ScriptStringArgument { Position = i, Value = arguments[i] });
            else if (FileNameOf(fileNames, arguments, i) is { } fileName)
                site.Arguments.Add(new ScriptStringArgument { Position = i, FileName = fileName });
        }
        // Null type entries are left out, matching the check used for hasTypes.
        if (types != null)
            foreach (var t in types.Where(t => t != null))
                site.TypeArguments.Add(t!);
        // Sites are appended in call order, which is the same order the ordinals were assigned in.
        _script.CallSites.Add(site);
        return site;
    }

    /// <summary>The file name for argument <paramref name="i"/>, only where the argument itself is not name-like and the file name is.</summary>
    private static string? FileNameOf(IReadOnlyList<string?>? fileNames, IReadOnlyList<string> arguments, int i) =>
        fileNames != null && i < fileNames.Count && !IsNameLike(arguments[i]) &&
        fileNames[i] is { } fn && IsNameLike(fn) ? fn : null;
}
