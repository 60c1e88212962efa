// Stand-in for the Codex CLI (`codex`), which cannot run here: the commands the program starts it with.
//   codex --version        its version line
//   codex login status     "Logged in using ..." when $CODEX_HOME/auth.json exists, else "Not logged in" (exit 1)
//   codex app-server       JSON-RPC over stdio, one message per line and no "jsonrpc" field: initialize,
//                          model/list (the catalogue in models.json beside the program, paged), config/read and
//                          config/value/write on $CODEX_HOME/config.toml (CODEX_HOME defaults to ~/.codex).
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;

var version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
var home = Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } h
    ? h
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
var configFile = Path.Combine(home, "config.toml");

switch (args)
{
    case ["--version"]:
        Console.WriteLine($"codex-cli {version}");
        return 0;
    case ["login", "status"]:
        var auth = Path.Combine(home, "auth.json");
        if (!File.Exists(auth))
        {
            Console.Error.WriteLine("Not logged in");
            return 1;
        }
        var mode = JsonNode.Parse(File.ReadAllText(auth))?["auth_mode"]?.GetValue<string>();
        Console.Error.WriteLine(mode == "apikey" ? "Logged in using an API key" : "Logged in using ChatGPT");
        return 0;
    case ["app-server"]:
        return AppServer();
    default:
        Console.Error.WriteLine($"codex (stand-in): unsupported command: {string.Join(' ', args)}");
        return 2;
}

int AppServer()
{
    var initialized = false;
    string? line;
    while ((line = Console.In.ReadLine()) != null)
    {
        if (string.IsNullOrWhiteSpace(line)) continue;
        var message = JsonNode.Parse(line)!.AsObject();
        var method = (string?)message["method"];
        if (method is null || message["id"] is not { } id) continue; // replies and notifications need no answer
        JsonObject answer;
        try
        {
            var parameters = message["params"] as JsonObject ?? [];
            if (method != "initialize" && !initialized) throw new RpcError(-32002, "Not initialized");
            JsonNode result = method switch
            {
                "initialize" => Initialize(),
                "model/list" => ListModels(parameters),
                "config/read" => new JsonObject { ["config"] = ToJson(ReadConfig()) },
                "config/value/write" => WriteValue(parameters),
                _ => throw new RpcError(-32601, $"Method not found: {method}"),
            };
            initialized = true;
            answer = new JsonObject { ["id"] = id.DeepClone(), ["result"] = result };
        }
        catch (Exception error)
        {
            answer = new JsonObject
            {
                ["id"] = id.DeepClone(),
                ["error"] = new JsonObject { ["code"] = error is RpcError rpc ? rpc.Code : -32603, ["message"] = error.Message },
            };
        }
        Console.Out.WriteLine(answer.ToJsonString());
        Console.Out.Flush();
    }
    return 0;
}

JsonNode Initialize() => new JsonObject { ["userAgent"] = $"codex_cli_rs/{version} (stand-in)", ["codexHome"] = home };

JsonNode ListModels(JsonObject parameters)
{
    var catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "models.json")))!.AsArray();
    var from = parameters["cursor"] is { } cursor ? int.Parse((string)cursor!) : 0;
    var limit = parameters["limit"] is { } l ? (int)l : catalogue.Count;
    var page = new JsonArray(catalogue.Skip(from).Take(limit).Select(m => m!.DeepClone()).ToArray());
    var next = from + limit < catalogue.Count ? (JsonNode)(from + limit).ToString() : null;
    return new JsonObject { ["data"] = page, ["nextCursor"] = next };
}

TomlTable ReadConfig() => File.Exists(configFile) ? TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(configFile))! : new TomlTable();

// keyPath is dotted ("mcp_servers.mdexplorer"); "replace" puts the value in place, "upsert" merges a table into the one there.
JsonNode WriteValue(JsonObject parameters)
{
    var keys = ((string?)parameters["keyPath"] ?? throw new RpcError(-32602, "keyPath is missing")).Split('.');
    var config = ReadConfig();
    var table = config;
    foreach (var key in keys[..^1])
    {
        if (!table.TryGetValue(key, out var inner) || inner is not TomlTable innerTable)
            table[key] = innerTable = new TomlTable();
        table = innerTable;
    }
    var value = ToToml(parameters["value"]);
    if ((string?)parameters["mergeStrategy"] == "upsert" && value is TomlTable added && table.TryGetValue(keys[^1], out var there) && there is TomlTable existing)
        foreach (var (key, item) in added) existing[key] = item;
    else
        table[keys[^1]] = value;
    Directory.CreateDirectory(home);
    File.WriteAllText(configFile, TomlSerializer.Serialize(config));
    return new JsonObject { ["status"] = "ok", ["filePath"] = configFile };
}

static object ToToml(JsonNode? node) => node switch
{
    JsonObject o => o.Aggregate(new TomlTable(), (t, p) => { t[p.Key] = ToToml(p.Value); return t; }),
    JsonArray a => a.Aggregate(new TomlArray(), (t, v) => { t.Add(ToToml(v)); return t; }),
    JsonValue v when v.GetValueKind() == JsonValueKind.String => (string)v!,
    JsonValue v when v.GetValueKind() is JsonValueKind.True or JsonValueKind.False => (bool)v!,
    JsonValue v when v.TryGetValue<long>(out var n) => n,
    JsonValue v => (double)v!,
    _ => throw new RpcError(-32602, "TOML has no null"),
};

static JsonNode? ToJson(object? value) => value switch
{
    TomlTable t => new JsonObject(t.Select(p => KeyValuePair.Create(p.Key, ToJson(p.Value)))),
    TomlTableArray ta => new JsonArray(ta.Select(ToJson).ToArray()),
    TomlArray a => new JsonArray(a.Select(ToJson).ToArray()),
    null => null,
    _ => JsonValue.Create(value is TomlDateTime d ? d.ToString() : value),
};

sealed class RpcError(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
