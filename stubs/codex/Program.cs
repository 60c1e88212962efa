// Stand-in for the Codex CLI (`codex`), which cannot run here: the commands the program starts it with.
//   codex --version        its version line
//   codex login status     "Logged in using ..." when $CODEX_HOME/auth.json exists, else "Not logged in" (exit 1)
//   codex app-server       JSON-RPC over stdio, one message per line and no "jsonrpc" field: initialize,
//                          model/list (the catalogue in models.json beside the program, paged), config/read and
//                          config/value/write on $CODEX_HOME/config.toml (CODEX_HOME defaults to ~/.codex).
//   codex exec [--json] [--model m] [options] <prompt | ->
//                          one prompt (from standard input with "-"), one answer: the last message, or with --json
//                          the run as JSON lines (thread.started, turn.started, item.completed reasoning and
//                          agent_message, turn.completed; turn.failed for a model the catalogue lacks). The answer
//                          is built from the prompt: a description question (MdExplorer's code descriptions) gets a
//                          symbolDoc and parameterDoc line per symbol asked, and a fileDoc line when the file is
//                          asked too; a link question gets a line per point; any other prompt gets its last line back.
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
    case ["exec", ..]:
        return Exec(args[1..]);
    default:
        // Any other arguments, none included, end here with exit code 2, whereas the real CLI has
        // further commands and with no arguments opens its interactive terminal interface.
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

int Exec(string[] options)
{
    string? prompt = null, model = null;
    var json = false;
    for (var i = 0; i < options.Length; i++)
        switch (options[i])
        {
            case "--json": json = true; break;
            case "--model" or "-m": model = options[++i]; break;
            // These options are skipped together with their value and change nothing here, while
            // the real CLI uses them to set the sandbox mode, the working folder and config
            // overrides.
            case "--sandbox" or "-s" or "--cd" or "-C" or "--config" or "-c": i++; break;
            case var flag when flag.StartsWith("--"): break;
            case var text: prompt = text == "-" ? Console.In.ReadToEnd() : text; break;
        }
    if (prompt is null)
    {
        Console.Error.WriteLine("codex exec (stand-in): no prompt");
        return 2;
    }
    var catalogue = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "models.json")))!.AsArray();
    // A model counts as existing only when models.json beside this program lists it, whereas the
    // real CLI learns this from the model service's reply.
    var failure = model is null || catalogue.Any(m => (string?)m!["id"] == model) ? null : $"The model '{model}' does not exist or you do not have access to it.";
    var answer = failure is null ? Answer(prompt) : null;
    if (!json)
    {
        if (failure is not null) Console.Error.WriteLine(failure);
        else Console.WriteLine(answer);
        return failure is null ? 0 : 1;
    }
    void Event(JsonObject e) => Console.WriteLine(e.ToJsonString());
    Event(new JsonObject { ["type"] = "thread.started", ["thread_id"] = Guid.NewGuid().ToString() });
    Event(new JsonObject { ["type"] = "turn.started" });
    if (failure is not null)
    {
        Event(new JsonObject { ["type"] = "turn.failed", ["error"] = new JsonObject { ["message"] = failure } });
        return 1;
    }
    // The reasoning text is a fixed sentence giving the prompt's line count, not reasoning
    // produced by a model.
    Event(new JsonObject { ["type"] = "item.completed", ["item"] = new JsonObject { ["id"] = "item_0", ["type"] = "reasoning", ["text"] = $"Reading {prompt.Split('\n').Length} lines of the request" } });
    Event(new JsonObject { ["type"] = "item.completed", ["item"] = new JsonObject { ["id"] = "item_1", ["type"] = "agent_message", ["text"] = answer } });
    // Token counts are the text lengths divided by four, not counts reported by the model service
    // as in the real CLI, so a 400-char prompt reports 100 input tokens.
    Event(new JsonObject { ["type"] = "turn.completed", ["usage"] = new JsonObject { ["input_tokens"] = prompt.Length / 4, ["output_tokens"] = answer!.Length / 4 } });
    return 0;
}

// The answer to a prompt, from what the prompt names.
static string Answer(string prompt)
{
    // Where the real CLI sends the prompt to a model, this answer is built from the prompt's own
    // lines, with no model or network call.
    var lines = prompt.Replace("\r\n", "\n").Split('\n');
    var answer = new List<string>();
    var asked = Array.FindIndex(lines, l => l.StartsWith("---- SIMBOLI DA DESCRIVERE", StringComparison.Ordinal));
    if (asked >= 0)
    {
        foreach (var line in lines.Skip(asked + 1).TakeWhile(l => l.StartsWith('{')))
        {
            var symbol = JsonNode.Parse(line)!;
            var id = (string)symbol["symbolId"]!;
            var parameters = symbol["parameters"]?.AsArray() ?? [];
            var calls = (symbol["calls"]?.AsArray() ?? []).Select(c => (string?)c!["name"]).Where(n => n != null).ToList();
            if (symbol["onlyParameters"] is null)
            {
                var doc = new JsonObject
                {
                    ["type"] = "symbolDoc", ["symbolId"] = id,
                    ["summary"] = $"The {symbol["kind"]} {symbol["qualifiedName"]}" + (calls.Count > 0 ? $", which calls {string.Join(", ", calls)}." : "."),
                };
                if ((string?)symbol["returnType"] is { } returns and not ("void" or "Task"))
                    doc["returnsDescription"] = $"the {returns} it gives back";
                answer.Add(doc.ToJsonString());
            }
            foreach (var parameter in parameters)
                answer.Add(new JsonObject
                {
                    ["type"] = "parameterDoc", ["symbolId"] = id, ["parameterName"] = (string)parameter!["name"]!,
                    ["description"] = $"the {parameter["type"] ?? "value"} {parameter["name"]}",
                }.ToJsonString());
        }
        if (lines.Contains("---- DESCRIVI ANCHE IL FILE ----"))
        {
            var file = lines[Array.IndexOf(lines, "---- FILE ----") + 1];
            var symbols = lines.Skip(asked + 1).TakeWhile(l => l.StartsWith('{')).Select(l => (string?)JsonNode.Parse(l)!["qualifiedName"]).ToList();
            answer.Add(new JsonObject { ["type"] = "fileDoc", ["summary"] = $"{file}: {(symbols.Count > 0 ? string.Join(", ", symbols) : "its symbols")}." }.ToJsonString());
        }
        return string.Join("\n", answer);
    }
    for (var i = 0; i < lines.Length; i++)
        if (lines[i].StartsWith("=== PUNTO ", StringComparison.Ordinal) && lines[i].EndsWith(" ===", StringComparison.Ordinal))
        {
            var links = lines.Skip(i + 1).TakeWhile(l => l.StartsWith("collegamento: ", StringComparison.Ordinal)).Select(l => l["collegamento: ".Length..]);
            answer.Add(new JsonObject { ["point"] = lines[i]["=== PUNTO ".Length..^" ===".Length], ["summary"] = $"Links {string.Join("; ", links)}." }.ToJsonString());
        }
    return answer.Count > 0 ? string.Join("\n", answer) : lines.Last(l => l.Trim().Length > 0).Trim();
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
