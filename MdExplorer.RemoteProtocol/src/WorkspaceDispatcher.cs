/*
 * Turns one JSON request line into a response by parsing it, running the named op against a shared
 * workspace, and packing the result. Handle parses the line and passes the request to Dispatch.
 * Dispatch installs the request's extension encodings on the workspace, then calls Execute, which
 * maps each op to one workspace method. Any exception along the way becomes an error code and
 * message through Classify.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.RemoteProtocol;

/// <summary>
/// Core dispatch: RemoteRequest in, RemoteResponse out, errors as data.
/// An error is an ANSWER (ok=false), never an exception escaping to the transport.
/// </summary>
public static class WorkspaceDispatcher
{
    public static RemoteResponse Handle(RemoteWorkspace workspace, string line)
    {
        RemoteRequest request;
        try
        {
            // A line that deserializes to null throws inside the try, so it is caught below and
            // reported as bad_request "empty request".
            request = System.Text.Json.JsonSerializer.Deserialize(line, RemoteJson.Default.RemoteRequest)
                ?? throw new RemoteFailure("bad_request", "empty request");
        }
        catch (Exception ex)
        {
            var (code, message) = Classify(ex);
            // No request id is known when parsing fails, so -1 marks the reply.
            return new RemoteResponse { Id = -1, Ok = false, Error = new() { Code = code, Message = message } };
        }

        return Dispatch(workspace, request);
    }

    public static RemoteResponse Dispatch(RemoteWorkspace workspace, RemoteRequest request)
    {
        try
        {
            // The workspace outlives a single request, so this overwrites whatever rules the
            // previous request installed. Each request's own encodings therefore govern its read
            // or write.
            workspace.ExtensionEncodings = request.ExtensionEncodings;
            var response = Execute(workspace, request);
            // Id and Ok are filled in here, so the branches in Execute only set the payload
            // fields.
            response.Id = request.Id;
            response.Ok = true;
            return response;
        }
        catch (Exception ex)
        {
            var (code, message) = Classify(ex);
            // The failed reply echoes the request id so the caller can match it to its request.
            return new RemoteResponse { Id = request.Id, Ok = false, Error = new() { Code = code, Message = message } };
        }
    }

    static RemoteResponse Execute(RemoteWorkspace ws, RemoteRequest r)
    {
        switch (r.Op)
        {
            case "list":
                return new() { Entries = ws.List(r.Path) };

            case "stat":
                // One entry, for a single path.
                return new() { Entry = ws.Stat(r.Path) };

            case "read":
                {
                    // A letter count of 0 means a pure 8-bit text and is sent as null rather than
                    // 0.
                    var (text, stamp, bom, encoding, ruleEncoding, letters) = ws.Read(r.Path, r.Encoding);
                    return new()
                    {
                        Text = text, Stamp = stamp, Bom = bom,
                        Encoding = encoding, RuleEncoding = ruleEncoding,
                        Utf8Letters = letters > 0 ? letters : null
                    };
                }

            case "write":
                return new() { Stamp = ws.Write(r.Path, r.Text, r.Stamp, r.Encoding) };

            case "create":
                return new() { Stamp = ws.Create(r.Path, r.Text) };

            case "mkdir":
                ws.Mkdir(r.Path);
                return new();

            case "delete":
                ws.Delete(r.Path, r.Recursive);
                return new();

            case "move":
                ws.Move(r.Path, r.To);
                return new();

            case "grep":
                {
                    // When a Patterns list is present it wins over the single Pattern, and the
                    // overload taking the list is used.
                    var (hits, clipped) = r.Patterns is null
                        ? ws.Grep(r.Path, r.Pattern, r.IgnoreCase, r.MaxHits, r.Exclude, r.Extensions)
                        : ws.Grep(r.Path, r.Patterns, r.IgnoreCase, r.MaxHits, r.Exclude, r.Extensions);
                    return new() { Hits = hits, Truncated = clipped };
                }

            case "tree":
                return new() { Entries = ws.Tree(r.Path, r.Exclude) };

            case "find":
                {
                    var (found, clipped) = ws.Find(r.Path, r.Query, r.MaxHits, r.Exclude);
                    return new() { Entries = found, Truncated = clipped };
                }

            case "gitInfo":
                return new() { Git = ws.GitInfo() };

            default:
                // The thrown failure is classified with its own code, so the reply carries
                // unsupported.
                throw new RemoteFailure("unsupported", "unsupported op: " + r.Op);
        }
    }

    static (string Code, string Message) Classify(Exception ex)
    {
        // FileNotFoundException and DirectoryNotFoundException derive from IOException. Their case
        // must stay before the IOException case, or they would be reported as io instead of
        // not_found.
        switch (ex)
        {
            case RemoteFailure f:
                return (f.Code, f.Message);
            case System.Text.Json.JsonException j:
                return ("bad_request", "invalid JSON: " + j.Message);
            // Encoding failures that reach here unwrapped are blamed on the request text.
            // TextDecoding.Encode reports its own failures as not_representable instead.
            case EncoderFallbackException efe:
                return ("bad_request", "text is not valid Unicode: " + efe.Message);
            case RegexMatchTimeoutException t:
                return ("timeout", t.Message);
            case UnauthorizedAccessException u:
                return ("denied", u.Message);
            case FileNotFoundException or DirectoryNotFoundException:
                return ("not_found", ex.Message);
            case IOException i:
                return ("io", i.Message);
            default:
                // The exception type name is prefixed so that unexpected failures can still be
                // told apart.
                return ("internal", ex.GetType().Name + ": " + ex.Message);
        }
    }
}
