using System.Text.Json;
using System.Text.Json.Nodes;

namespace MdExplorer.Utilities;

using global::System;
using global::System.Collections.Generic;
using global::System.IO;
using global::System.Linq;
using global::System.Threading;
using global::System.Threading.Tasks;
using global::MdExplorer.Features.Services.AI.Codex;
using global::Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// Registers the MdExplorer MCP server in the user's Codex configuration, so the terminals
/// MdExplorer embeds can enumerate and open the project's documents.
///
/// The registration goes through a throw-away Codex application server: the configuration
/// is read first, and the entry is written only when it is missing or differs from the one
/// wanted.
/// </summary>
public static class CodexMcp
{
  /// <summary>
  /// Upper bound for the whole registration: starting the Codex application server, reading
  /// the configuration and, when needed, writing the entry.
  /// </summary>
  static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

  /// <summary>
  /// The synchronous form used while the desktop startup is still on the main thread: it
  /// blocks on the asynchronous one, whose wait is bounded by the timeout above.
  ///
  /// Does nothing when there is no server to register, says so when codex is not on the
  /// PATH, and says why when the registration fails.
  /// </summary>
  public static void RegisterInstallationForUser(string mcpGroupsArgument)
  {
    var server = CodexChat.MdExplorerServer(mcpGroupsArgument);
    if (server is null) return;

    // Checked before starting any process, so an absent codex gets its own message rather than a
    // failure.
    if (!CodexProcessLauncher.IsResolvable())
    {
      Console.WriteLine("[CodexMcp] Codex non è nel PATH: il server MCP di MdExplorer non viene registrato per il terminale.");
      return;
    }

    try
    {
      // Blocks the calling thread until registration ends or the 60-second timeout fires.
      var outcome = RegisterAsync(server).GetAwaiter().GetResult();
      Console.WriteLine($"[CodexMcp] {outcome}");
    }
    catch (Exception error)
    {
      // Failures are only printed; startup continues without the entry.
      Console.WriteLine($"[CodexMcp] registrazione del server MCP di MdExplorer non riuscita: {error.Message}");
    }
  }

  /// <summary>
  /// The entry for Codex's <c>config.toml</c>: the command, its arguments and the
  /// environment variables forwarded to it.
  /// </summary>
  public static JsonObject Entry(CodexMcpServer server) => new()
  {
    ["command"] = server.Command,
    ["args"] = new JsonArray(server.Args.Select(a => (JsonNode)a).ToArray()),
    ["env_vars"] = new JsonArray(CodexSessionOptions.McpForwardedVariables.Select(v => (JsonNode)v).ToArray()),
  };

  /// <summary>
  /// Starts a throw-away application server, reads the user's configuration, and writes the
  /// server into it only if it is absent or stale.
  /// </summary>
  /// <param name="environment">
  /// The variables the application server's process sees.
  /// </param>
  public static async Task<string> RegisterAsync(
    CodexMcpServer server,
    IReadOnlyDictionary<string, string>? environment = null)
  {
    // One token bounds start, read and write together. When it expires, the cancellation surfaces
    // as an exception to the caller.
    using var cts = new CancellationTokenSource(Timeout);
    // Disposal stops the throw-away server on every exit, including the early return when nothing
    // needs writing.
    await using var app = new CodexAppServer(NullLogger.Instance, Path.GetTempPath(), environment);

    await app.StartAsync(cts.Token).ConfigureAwait(false);

    var entry = Entry(server);
    var read = await app.RequestAsync("config/read", new { }, cts.Token).ConfigureAwait(false);

    // Only command, args and env_vars are compared, so an entry differing in other fields counts
    // as current. A missing mcp_servers object or mdexplorer key falls through to the write.
    if (read.TryGetProperty("config", out var config)
        && config.TryGetProperty("mcp_servers", out var servers)
        && servers.ValueKind == JsonValueKind.Object
        && servers.TryGetProperty("mdexplorer", out var existing)
        && Same(existing, entry))
    {
      return $"server MCP 'mdexplorer' già registrato in {app.CodexHome}: niente da scrivere";
    }

    // The whole entry is sent with the "replace" strategy, not merged field by field.
    await app.RequestAsync(
      "config/value/write",
      new { keyPath = "mcp_servers.mdexplorer", mergeStrategy = "replace", value = entry },
      cts.Token).ConfigureAwait(false);

    return $"server MCP 'mdexplorer' registrato in {app.CodexHome}/config.toml ({server.Command} {string.Join(" ", server.Args)})";
  }

  /// <summary>
  /// Compares the fields that decide what runs: the command, and the argument and variable
  /// lists in order.
  /// </summary>
  static bool Same(JsonElement current, JsonObject wanted)
  {
    static string? Text(JsonElement e, string name) =>
      e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    // A missing or non-array field compares as an empty list. A non-string element makes GetString
    // throw, which RegisterInstallationForUser reports as a failed registration.
    static string[] List(JsonElement e, string name) =>
      e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(x => x.GetString()!).ToArray() : [];

    return Text(current, "command") == (string)wanted["command"]!
           && List(current, "args").SequenceEqual(wanted["args"]!.AsArray().Select(a => (string)a!))
           && List(current, "env_vars").SequenceEqual(wanted["env_vars"]!.AsArray().Select(a => (string)a!));
  }
}
