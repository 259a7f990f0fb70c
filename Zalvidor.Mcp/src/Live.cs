using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Mcp;

// the zalvidor_live_ tools: ask the ZALVIDOR the user has open (opt-in there; 2.2.0),
// the path the MCP host was configured with (mcp-server --live-pid; a host from
// an older install spawns without it and finds the first ZALVIDOR process by itself).
internal static class Live
{
    public static int? Pid;
    // the folders the host may use: thrown away at exit, handed to every tool
    // so a ZALVIDOR asked from here refuses the same paths (2.3.1)
    private static IReadOnlyList<string>? Folders;
    private const string NotThere =
        "ZALVIDOR is not open, or its user has not let assistants work in the PDF it shows (in ZALVIDOR: Home › AI assistant › Shown PDF; in ZALVIDOR 2.2.0: Home › AI assistant › Claude or Codex, \"Also let assistants work in the PDF shown in ZALVIDOR\"). Ask the user to turn that on if they want you to work in the open window, or work on the file itself with zalvidor_open.";

    public static void Configure(string[] args, IReadOnlyList<string>? folders)
    {
        var i = Array.IndexOf(args, "--live-pid");
        // A missing or non-numeric value leaves Pid unset, so every ZALVIDOR process is searched.
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var p)) Pid = p;
        // With no folders, none are sent and the "scoped" check is skipped.
        Folders = folders;
    }

    // any process of the same user listening as "ZALVIDOR.Automation.<its pid>":
    // the one asked for; with none given, the most recently started ZALVIDOR
    private static IEnumerable<int> Candidates()
    {
        // A pid given at start is the only one tried; if it does not answer, the search ends
        // there.
        if (Pid is { } p) { yield return p; yield break; }
        var ps = new List<(int Id, DateTime Start)>();
        foreach (var pr in System.Diagnostics.Process.GetProcessesByName("ZALVIDOR"))
        {
            // StartTime can throw for a process that has exited or cannot be inspected; such a
            // process is left out.
            try { ps.Add((pr.Id, pr.StartTime)); } catch { }
            pr.Dispose();
        }
        foreach (var pid in ps.OrderByDescending(x => x.Start).Select(x => x.Id)) yield return pid;
    }

    // connect: the pid asked for, else the most recently started ZALVIDOR process;
    // send {cmd,args}; returns ZALVIDOR's "result" payload (a clone, safe to keep)
    // or throws an McpException like any other failed tool
    public static async Task<JsonNode?> Ask(string cmd, JsonObject? args = null, int timeoutSeconds = 30)
    {
        // every ZALVIDOR this user runs, the asked one first; a listener that does
        // not answer like one (an unrelated process squatting a name, or a ZALVIDOR
        // too old for this protocol) does not end the search: a newer one may be
        // listening after it. Only once all of them are told apart does it refuse.
        NamedPipeClientStream? pipe = null;
        foreach (var pid in Candidates())
        {
            var p = new NamedPipeClientStream(".", $"ZALVIDOR.Automation.{pid}",
                PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Each candidate gets 400 ms to accept, so a listener that never accepts delays the
            // search by at most that much before the next one is tried.
            try { await p.ConnectAsync(400); pipe = p; break; }
            catch (Exception e) when (e is TimeoutException or System.IO.IOException or UnauthorizedAccessException)
            { await p.DisposeAsync(); }
        }
        if (pipe == null) throw new McpException(NotThere);
        try
        {
            // The timeout covers writing, flushing and reading, not connecting.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            var request = new JsonObject { ["cmd"] = cmd, ["args"] = args ?? new JsonObject() };
            if (Folders != null) request["folders"] = new JsonArray(Folders.Select(f => (JsonNode?)f).ToArray());
            var line = request.ToJsonString() + "\n";
            // The request is one JSON object per line with no byte order mark, so the first byte
            // ZALVIDOR reads is '{'.
            await pipe.WriteAsync(new UTF8Encoding(false).GetBytes(line), cts.Token);
            await pipe.FlushAsync(cts.Token);
            // leaveOpen keeps the pipe for the finally block to dispose.
            using var rd = new StreamReader(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, leaveOpen: true, bufferSize: 65536);
            // A pipe closed before a full line gives null; the resulting "" fails to parse and is
            // reported as an unreadable answer.
            var answer = await rd.ReadLineAsync(cts.Token) ?? "";
            // A reply that is valid JSON but not an object, including "null", counts as no answer.
            var reply = JsonNode.Parse(answer) as JsonObject;
            if (reply == null) throw new McpException("ZALVIDOR gave no answer");
            // A reply without "ok" is treated as a refusal.
            if (!((bool?)reply["ok"] ?? false)) throw new McpException((string?)reply["error"] ?? "ZALVIDOR refused the request");
            // only a ZALVIDOR that says it kept to the folders may be asked: an
            // older one would not have, and would have answered for any path
            if (Folders != null && !((bool?)reply["scoped"] ?? false))
                throw new McpException("This ZALVIDOR is older than its tools and does not keep to the folders they may use: update ZALVIDOR to use the zalvidor_live_ tools");
            // Detaches the result from the parsed reply, so the caller can attach it to another
            // node without JsonNode rejecting a node that already has a parent.
            return reply["result"]?.DeepClone();
        }
        catch (OperationCanceledException) { throw new McpException($"ZALVIDOR did not answer within {timeoutSeconds} seconds (it may be busy, or waiting for its user to answer a question)"); }
        catch (System.IO.IOException) { throw new McpException("ZALVIDOR closed the connection (it may have been closed)"); }
        catch (JsonException) { throw new McpException("ZALVIDOR's answer could not be read"); }
        finally { if (pipe != null) await pipe.DisposeAsync(); }
    }

    // ZALVIDOR's answer turned into the document the tools can read: pages (the
    // metadata the rendering needs), markups, scales and layers, and whose name
    // markups go down under, with the markups the user has selected.
    // Raises McpException when ZALVIDOR gives no document or an answer this version
    // of the MCP cannot read (the two programs were not compiled together).
    public static async Task<(OpenDoc Doc, string Author, List<string> Selected)> Shown()
    {
        var r = await Ask("doc") as JsonObject
            ?? throw new McpException("ZALVIDOR gave no document");
        // Missing fields fail on '!' with NullReferenceException, and wrongly typed ones fail on
        // the casts; the catch below turns both into one message.
        try
        {
            var infos = new List<PageInfo>();
            var uids = new List<PageRef>();
            foreach (var p in r["pages"]!.AsArray())
            {
                var o = p!.AsObject();
                var m = o["matrix"]!.AsArray();
                // A page's id is its index in infos, which UserUnitOf relies on.
                var id = infos.Count;
                infos.Add(new PageInfo(id, (double)o["width"]!, (double)o["height"]!, (int)o["rotation"]!,
                    new Mat((double)m[0]!, (double)m[1]!, (double)m[2]!, (double)m[3]!, (double)m[4]!, (double)m[5]!),
                    (double)o["userUnit"]!));
                uids.Add(new PageRef((string)o["uid"]!, 0, id, 0, (string)o["label"]!, null));
            }
            var markups = JsonSerializer.Deserialize<List<Markup>>(r["markups"]!.ToJsonString(), Json.Options) ?? new List<Markup>();
            var scales = JsonSerializer.Deserialize<Dictionary<int, PageScale>>(r["scales"]!.ToJsonString(), Json.Options) ?? new Dictionary<int, PageScale>();
            var layers = JsonSerializer.Deserialize<List<Layer>>(r["layers"]!.ToJsonString(), Json.Options) ?? new List<Layer>();
            var store = new MarkupStore();
            // An id outside the received pages gets a user unit of 1.
            store.UserUnitOf = id => id >= 0 && id < infos.Count ? infos[id].UserUnit : 1;
            store.Reset(markups, scales, uids, new List<Bookmark>(), layers, null, null);
            // Markups, scales and layers live only in the store; the result carries just the page
            // infos.
            var result = new OpenResult(0, infos, new List<Markup>(), new Dictionary<int, PageScale>(),
                Array.Empty<RawBookmark>(), new Dictionary<string, Zalvidor.Engine.RawImage>(), new List<Layer>(),
                null, Array.Empty<string>(), new Dictionary<string, (int, string)>(), null);
            var doc = new OpenDoc { Id = "live", Path = (string?)r["path"] ?? "", Name = (string?)r["name"] ?? "document.pdf",
                Bytes = Array.Empty<byte>(), Result = result, Store = store,
                OpenedBookmarks = "[]", OpenedSnap = "" };
            var author = (string?)r["author"] ?? Environment.UserName;
            var selectedArray = r["selected"] as JsonArray ?? new JsonArray();
            var selected = selectedArray.Select(x => (string?)x ?? "").ToList();
            return (doc, author, selected);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NullReferenceException or FormatException)
        {
            throw new McpException("ZALVIDOR's document could not be read (" + e.Message + "): ZALVIDOR and zalvidor-mcp may be of different versions");
        }
    }
}
