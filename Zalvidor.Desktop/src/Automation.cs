namespace Zalvidor.Desktop;

using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Threading;

/// <summary>
/// The assistants' way into this process: the pipe "ZALVIDOR.Automation.&lt;pid&gt;", one JSON line
/// each way per connection, carried out by the front window's Dispatch. It listens only while
/// the user allows it (Shown PDF); otherwise there is nothing to connect to, and the tools say
/// so in their own words.
/// </summary>
internal static class Automation
{
    static bool serving;
    static CancellationTokenSource? listening;

    /// <summary>Whether assistants may work in the shown PDF: off until the user turns it on,
    /// for this run only.</summary>
    public static bool Allowed { get; private set; }

    /// <summary>Called once at start: from then on the pipe is open whenever Allowed is.</summary>
    public static void Serve()
    {
        serving = true;
        if (Allowed) Listen();
    }

    /// <summary>For the whole process, so for every window; the caller refreshes the ribbons.</summary>
    public static void SetAllowed(bool on)
    {
        Allowed = on;
        // Turning it off closes the pipe at once: a request already being carried out finishes.
        if (!on) { listening?.Cancel(); listening = null; }
        else if (serving) Listen();
    }

    static void Listen()
    {
        if (listening is not null) return;
        var stop = listening = new CancellationTokenSource();
        var name = "ZALVIDOR.Automation." + Environment.ProcessId;
        NamedPipeServerStream Next() => new(name, PipeDirection.InOut, -1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        _ = Task.Run(async () =>
        {
            // A new server stream for each connection, as Instance.Serve does; the next one
            // listens before the last one closes, so a client arriving in between is not dropped.
            var s = Next();
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await s.WaitForConnectionAsync(stop.Token);
                    var current = s;
                    s = Next();
                    await using (current) await Answer(current, stop.Token);
                }
                catch (OperationCanceledException) { }
                // A client that went away takes only its own request with it.
                catch (IOException) { }
                catch { await Task.Delay(1000); }
            }
            await s.DisposeAsync();
        });
    }

    /// <summary>One request: {"cmd","args","folders"?} in, {"ok","scoped","result"} or
    /// {"ok":false,"error"} out.</summary>
    static async Task Answer(NamedPipeServerStream s, CancellationToken stop)
    {
        var utf8 = new UTF8Encoding(false);
        using var rd = new StreamReader(s, utf8, false, 65536, leaveOpen: true);
        JsonObject reply;
        try
        {
            var request = JsonNode.Parse(await rd.ReadLineAsync(stop) ?? "") as JsonObject
                ?? throw new InvalidOperationException("Not a request");
            var cmd = (string?)request["cmd"] ?? "";
            var args = request["args"] as JsonObject ?? new JsonObject();
            var scope = new AutoScope((request["folders"] as JsonArray)?.Select(f => (string)f!));
            var result = await Dispatcher.UIThread.InvokeAsync(() => MainWindow.LastActive!.Dispatch(cmd, args, scope));
            // The scope was kept, folders or not: the client asks for that whenever it sent some.
            reply = new JsonObject { ["ok"] = true, ["scoped"] = true, ["result"] = result };
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
        catch (Exception ex) { reply = new JsonObject { ["ok"] = false, ["error"] = ex.Message }; }
        await s.WriteAsync(utf8.GetBytes(reply.ToJsonString() + "\n"));
        await s.FlushAsync();
    }
}
