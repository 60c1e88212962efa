using System.Text.Json.Serialization;

namespace MdExplorer.RemoteProtocol;

/// Source-generated JSON of the wire envelopes: the agent and the client share it, and a trimmed agent has
/// no reflection-based serializer.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(RemoteRequest))]
[JsonSerializable(typeof(RemoteResponse))]
public partial class RemoteJson : JsonSerializerContext { }
