namespace MdExplorer.Features.Configuration;

/// <summary>The shape of a node of a <c>.development.yml</c> schema snapshot.</summary>
public enum SchemaKind { Section, Group, List, Text, Number, Flag }

/// <summary>Why a part of <c>.development.yml</c> does not fit a schema snapshot.</summary>
public enum SchemaMismatchKind { UnknownGroup, UnknownKey, MissingKey, WrongType, ValueNotAllowed, NewerVersion }

/// <summary>
/// The keys of <c>.development.yml</c> that an MDE no longer reads (<see cref="All"/>) or that became
/// lists (<see cref="BecameList"/>): they may linger in old files and are taken out before the check.
/// No key is retired in this build, so the text goes through as it is.
/// </summary>
public static class RetiredConfigKeys
{
    public sealed record RetiredKey(string Group, string Key);

    public static IReadOnlyList<RetiredKey> All { get; } = [];

    public static IReadOnlyList<RetiredKey> BecameList { get; } = [];

    /// <summary>The text without the retired keys; <paramref name="removed"/> names those taken out.</summary>
    public static string Remove(string text, out IReadOnlyList<string> removed)
    {
        removed = [];
        return text;
    }
}
