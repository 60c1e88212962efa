using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MdExplorer.Features.Configuration;

/// <summary>
/// Gli schemi di <c>.development.yml</c>, uno per <c>version</c>, letti da risorse JSON incorporate.
/// </summary>
public static class DevelopmentSchemaSnapshots
{
    /// <summary>La versione corrente dello schema.</summary>
    public const int Current = 8;

    /// <summary>Tutti gli schemi reali, in ordine di numero.</summary>
    public static IReadOnlyList<SchemaSnapshot> All => _all.Value;

    /// <summary>La risorsa incorporata di uno schema.</summary>
    public static string ResourceName(int version) => $"MdExplorer.Features.Configuration.Schemas.development-schema-{version}.json";

    /// <summary>
    /// Built once, on first access to All, with versions 1 to Current in order, so All[0] is
    /// version 1. A missing resource throws from the factory, and Lazy caches that exception for
    /// every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SchemaSnapshot>> _all = new(() =>
        Enumerable.Range(1, Current).Select(Load).ToList());

    private static SchemaSnapshot Load(int version)
    {
        // A null stream means no resource has exactly this manifest name, so the name format and
        // the embedded file names must agree.
        using var stream = typeof(DevelopmentSchemaSnapshots).Assembly.GetManifestResourceStream(ResourceName(version))
            ?? throw new InvalidOperationException(
                $"Manca l'istantanea dello schema {version} di .development.yml ({ResourceName(version)}): ogni numero fino a {Current} deve averne una. / " +
                $"The snapshot of .development.yml schema {version} is missing ({ResourceName(version)}): every number up to {Current} needs one.");
        using var reader = new StreamReader(stream);
        return FromJson(reader.ReadToEnd());
    }

    /// <summary>
    /// Enums are written as camelCase strings but can also be read as numbers. Null members such as
    /// Keys, Item or Choices are left out, so each node carries only the members its shape uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// L'albero in JSON, con LF e una sola nuova riga in coda.
    /// </summary>
    public static string ToJson(SchemaSnapshot snapshot) =>
        JsonSerializer.Serialize(snapshot, Json).Replace("\r\n", "\n") + "\n";

    /// <summary>L'albero da un JSON.</summary>
    public static SchemaSnapshot FromJson(string json) =>
        JsonSerializer.Deserialize<SchemaSnapshot>(json, Json)!;
}

public sealed class SchemaSnapshot
{
    public int Version { get; set; }

    public bool MissingKeysAllowed { get; set; }

    public SchemaNode Root { get; set; } = null!;
}

/// <summary>
/// Una forma del file: il nodo ha <c>Keys</c>, un <c>Item</c>, un <c>Choices</c>, o nessuno dei tre.
/// </summary>
public sealed class SchemaNode
{
    public SchemaKind Kind { get; set; }

    /// <summary>
    /// Sorted, so the written JSON lists keys in a stable order whatever the insertion order.
    /// </summary>
    public SortedDictionary<string, SchemaNode>? Keys { get; set; }

    public SchemaNode? Item { get; set; }

    public string? ItemKey { get; set; }

    public List<string>? Choices { get; set; }
}
