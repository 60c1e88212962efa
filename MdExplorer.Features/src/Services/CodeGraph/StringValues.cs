namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// An abstract string value the dataflow machinery can reason about, described
/// by the set of constants it can take: a literal is a known value, a parameter
/// of the method containing a call site is a symbolic value resolved through
/// the call sites of that method, and an interpolated string is the
/// concatenation of its pieces. Anything else is dynamic and the value is
/// Unknown.
/// </summary>
public sealed class StringValues
{
    public const int MaxValues = 256;

    public List<string> Known { get; } = new();
    public bool Unknown { get; private set; }
    /// <summary>The single reason a value is Unknown (the first Mark wins).</summary>
    public string? Reason { get; private set; }
    public string? Via { get; set; }
    public bool Combined { get; set; }
    /// <summary>
    /// The file names an Unknown value still designates. Null means no
    /// file-name information survives.
    /// </summary>
    public HashSet<string>? UnknownFileNames { get; private set; }
    public SortedSet<int> Parameters { get; } = new();

    public StringValues Copy()
    {
        var result = new StringValues
        {
            Via = Via,
            Unknown = Unknown,
            Reason = Reason,
            Combined = Combined,
            UnknownFileNames = UnknownFileNames == null
                ? null
                : new HashSet<string>(UnknownFileNames, StringComparer.Ordinal)
        };
        result.Known.AddRange(Known);
        result.Parameters.UnionWith(Parameters);
        return result;
    }

    public static StringValues Of(string value)
    {
        return new StringValues { Known = { value } };
    }

    public static StringValues Dynamic(string reason)
    {
        var result = new StringValues();
        result.MarkUnknown(reason);
        return result;
    }

    public bool IsComplete => !Unknown && Parameters.Count == 0;

    public bool IsSingleKnown => Known.Count == 1 && IsComplete;

    /// <summary>The first reason for which the value gave up is kept.</summary>
    public void MarkUnknown(string reason)
    {
        Unknown = true;
        Reason ??= reason;
        // A plain Unknown drops any file names gathered so far, so merging one in removes the
        // file-name information from the whole value.
        UnknownFileNames = null;
    }

    /// <summary>
    /// Marks the value Unknown while remembering the file names it still
    /// designates.
    /// </summary>
    public void MarkUnknownEndingWith(string reason, IEnumerable<string> fileNames)
    {
        // Once a value is Unknown without file names, the null set is kept: later file names are
        // not recovered, because the file-name information is already lost.
        if (!Unknown)
        {
            UnknownFileNames = new HashSet<string>(fileNames, StringComparer.Ordinal);
        }
        else
        {
            UnknownFileNames?.UnionWith(fileNames);
        }

        Unknown = true;
        Reason ??= reason;
    }

    /// <summary>
    /// The file name a value designates: the part after the last '/' or '\',
    /// and the whole string when there is no separator at all.
    /// </summary>
    public static string FileNameOf(string path)
    {
        // LastIndexOf gives -1 when a separator is missing, so the slice starts at 0. For example,
        // "docs/a\\b.md" gives "b.md", "b.md" stays "b.md", and "docs/" gives an empty string.
        var separator = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        return path[(separator + 1)..];
    }

    public static bool HasSeparator(string s) => s.IndexOf('/') >= 0 || s.IndexOf('\\') >= 0;

    /// <summary>
    /// The file names this value designates: the file names of its known
    /// values, plus the ones an Unknown value keeps. Null when the value still
    /// depends on parameters, or is Unknown without file names.
    /// </summary>
    public HashSet<string>? FileNames()
    {
        // Pending parameters may still add values, so no file-name set is given yet.
        if (Parameters.Count > 0 || (Unknown && UnknownFileNames == null)) return null;

        var result = new HashSet<string>(Known.Select(FileNameOf), StringComparer.Ordinal);
        if (Unknown)
        {
            result.UnionWith(UnknownFileNames!);
        }

        return result;
    }

    public void Add(StringValues other)
    {
        // Ordinal duplicates are skipped, and values keep the order in which they were first seen.
        foreach (var value in other.Known.Where(value =>
                     !Known.Contains(value, StringComparer.Ordinal)))
        {
            Known.Add(value);
        }

        if (other.Unknown)
        {
            if (other.UnknownFileNames != null)
            {
                MarkUnknownEndingWith(other.Reason!, other.UnknownFileNames);
            }
            else
            {
                MarkUnknown(other.Reason!);
            }
        }

        Parameters.UnionWith(other.Parameters);
        // The first Via seen is kept.
        Via ??= other.Via;
        Combined |= other.Combined;

        // Past the cap the known values are discarded and the value becomes Unknown without file
        // names. An earlier reason, if any, is still the one reported.
        if (Known.Count > MaxValues)
        {
            Known.Clear();
            MarkUnknown($"more than {MaxValues} possible values");
        }
    }
}
