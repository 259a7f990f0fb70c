/*
 * Runs the built desktop program twice under xvfb-run and drives it through MCP servers given its
 * process id. LiveDesktop starts both runs, points the servers at them with --live-pid, and waits
 * until the status tool reports the shown PDF. LiveToolTests then calls the zalvidor_live_ tools
 * against that shared fixture. It checks text and search, screenshots, the add, change, undo and
 * save cycle of a markup, and opening a second tab. It also checks the refusals from the run that
 * was not allowed and from a server whose root does not hold the PDF.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using Xunit;
using Zalvidor.Tests.Mcp;

/// DOTNET_STARTUP_HOOKS runs this inside the desktop before its Main: Shown PDF on, the call the
/// ribbon's toggle makes, which has no button on Linux (HasAssistantTools is Windows-only).
internal static class StartupHook
{
    /// <summary>
    /// .NET only picks up a startup hook from a class named StartupHook outside any namespace with
    /// a static Initialize. The automation type is reached by reflection because the desktop
    /// assembly is not referenced.
    /// </summary>
    public static void Initialize() =>
        Type.GetType("Zalvidor.Desktop.Automation, ZALVIDOR")!.GetMethod("SetAllowed")!.Invoke(null, [true]);
}

namespace Zalvidor.Tests.Live
{
    /// The built ZALVIDOR under xvfb-run on a PDF, once with Shown PDF on and once with it off, and
    /// zalvidor-mcp with --live-pid of each through a real MCP client; Outside's root is a folder
    /// the shown PDF is not in.
    public sealed class LiveDesktop : IAsyncLifetime
    {
        /// <summary>
        /// On and Outside both reach the allowed run. Off reaches the run started without the hook.
        /// </summary>
        public readonly McpServer On = new(), Outside = new(), Off = new();
        /// <summary>
        /// Each xvfb-run process is paired with the pid of its ZALVIDOR child, which stays 0 until
        /// that child is found.
        /// </summary>
        readonly List<(Process Xvfb, int Pid)> runs = [];

        public async Task InitializeAsync()
        {
            // The desktops must start first, because the servers' Extra arguments need their pids
            // before InitializeAsync.
            var on = Start(On.Text("a.pdf"), true);
            On.Extra = Outside.Extra = ["--live-pid", on.ToString()];
            Off.Extra = ["--live-pid", Start(Off.Text("off.pdf"), false).ToString()];
            foreach (var m in new[] { On, Outside, Off }) await m.InitializeAsync();
            // The window takes some seconds to come up and show the PDF.
            for (var until = DateTime.UtcNow.AddSeconds(90); ; await Task.Delay(500))
            {
                // The status tool is polled every 500 ms for up to 90 s. Errors while the window
                // is still coming up just lead to another try.
                var r = await On.Raw("zalvidor_live_status");
                if (r.IsError != true && JsonNode.Parse(((TextContentBlock)r.Content[0]).Text)!["doc"] is not null) return;
                Assert.True(DateTime.UtcNow < until, "ZALVIDOR did not show a.pdf");
            }
        }

        public int Start(string pdf, bool allowed)
        {
            // The desktop's output folder is found by swapping the test project's part of this
            // folder's path for the desktop's.
            var desktop = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Zalvidor.Tests"), "Zalvidor.Desktop") + "ZALVIDOR";
            // -a picks a free display. The 1280x800 screen matches --viewport, which the
            // screenshot test depends on.
            var psi = new ProcessStartInfo("xvfb-run", ["-a", "-s", "-screen 0 1280x800x24", desktop, pdf, "--viewport", "1280x800"]);
            // Each run keeps its settings in a .config folder beside its PDF.
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Path.GetDirectoryName(pdf)!, ".config");
            if (allowed) psi.Environment["DOTNET_STARTUP_HOOKS"] = typeof(StartupHook).Assembly.Location;
            var x = Process.Start(psi)!;
            // The run is recorded before its child is found, so DisposeAsync still stops xvfb-run
            // if the wait below fails.
            runs.Add((x, 0));
            // xvfb-run starts ZALVIDOR as its child: that is the pid the tools are given.
            for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                // FirstOrDefault yields 0 while no ZALVIDOR process has this xvfb-run as its
                // parent.
                var pid = Process.GetProcessesByName("ZALVIDOR").Select(p => p.Id).FirstOrDefault(id => Parent(id) == x.Id);
                if (pid != 0) { runs[^1] = (x, pid); return pid; }
                Assert.True(DateTime.UtcNow < until, "ZALVIDOR did not start");
            }
        }

        /// <summary>
        /// The name field in /proc/pid/stat is in parentheses and may contain spaces. Parsing
        /// therefore starts two characters past the last ')', where the state comes first and the
        /// parent pid second. A process that has gone gives 0.
        /// </summary>
        static int Parent(int pid)
        {
            try { var s = File.ReadAllText($"/proc/{pid}/stat"); return int.Parse(s[(s.LastIndexOf(')') + 2)..].Split(' ')[1]); }
            catch (IOException) { return 0; }
        }

        public async Task DisposeAsync()
        {
            // ZALVIDOR first, so that xvfb-run stops its X server and cleans up after itself.
            foreach (var (x, pid) in runs)
            {
                // ArgumentException means the process has already exited, and runs whose child was
                // never found are skipped.
                if (pid != 0) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
                // A killed server leaves its socket behind.
                File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_ZALVIDOR.Automation." + pid));
                // If xvfb-run has not ended after 10 s, it is killed together with its child
                // processes.
                if (!x.WaitForExit(10_000)) x.Kill(true);
            }
            // Only servers that got as far as a client are disposed.
            foreach (var m in new[] { On, Outside, Off }) if (m.Client is not null) await m.DisposeAsync();
        }
    }

    /// The jobs of the zalvidor_live_ tools, each in the running window.
    [Collection("ZALVIDOR")]
    public sealed class LiveToolTests(LiveDesktop d) : IClassFixture<LiveDesktop>
    {
        McpServer s => d.On;

        /// <summary>
        /// One rectangle on page 1 from (100,100) to (300,200), carrying the given text.
        /// </summary>
        static JsonArray Rect(string text) => [new JsonObject
        {
            ["type"] = "rect", ["page"] = 1, ["points"] = new JsonArray(new JsonArray(100, 100), new JsonArray(300, 200)),
            ["text"] = text,
        }];

        /// <summary>
        /// A single PNG of the window, scaled so its longer side is at most 800 pixels.
        /// </summary>
        async Task<byte[]> Shot()
        {
            var r = await s.Raw("zalvidor_live_screenshot", new { maxPixels = 800 });
            Assert.False(r.IsError == true);
            return r.Content.OfType<ImageContentBlock>().Single().DecodedData.ToArray();
        }

        [Fact(Timeout = 120_000)]
        public async Task Status_text_and_find_read_the_shown_pdf()
        {
            var st = await s.Call("zalvidor_live_status");
            Assert.Equal("ZALVIDOR", (string)st["app"]!);
            Assert.Equal("a.pdf", (string)st["doc"]!["name"]!);
            Assert.Equal(2, (int)st["doc"]!["pageCount"]!);
            var t = await s.Call("zalvidor_live_get_text", new { pages = "2" });
            Assert.Contains("lazy dog", (string)t["pages"]![0]!["text"]!);
            var f = await s.Call("zalvidor_live_find", new { query = "brown" });
            Assert.Equal(1, (int)f["pageHits"]!);
            Assert.Equal("brown", (string)f["hits"]![0]!["text"]!);
        }

        [Fact(Timeout = 120_000)]
        public async Task Screenshot_is_a_png_of_the_window()
        {
            var png = await Shot();
            // These are the PNG signature bytes. Bytes 20 to 23 are the big-endian height in the
            // header chunk: 1280x800 scaled to 800 wide gives 800 × 800 / 1280 = 500.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);
            // 1280x800 within 800 pixels.
            Assert.Equal(500, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        }

        /// <summary>
        /// Undo restores the deleted markup and enables redo. Redo deletes it again and clears
        /// canRedo. A last undo brings it back, so the save keeps it with the text "second".
        /// </summary>
        [Fact(Timeout = 180_000)]
        public async Task Markups_added_changed_selected_deleted_undone_and_saved()
        {
            await s.Call("zalvidor_live_go_to", new { page = 1, zoom = 1.0 });
            var before = await Shot();
            // Adding returns the new markups' ids, and the first one is followed through every
            // later step.
            var id = (string)(await s.Call("zalvidor_live_add_markups", new { markups = Rect("first") }))["added"]![0]!;
            Assert.NotEqual(before, await Shot());
            Assert.Contains((await s.Call("zalvidor_live_list_markups"))["markups"]!.AsArray(), m => (string)m!["id"]! == id);
            await s.Call("zalvidor_live_update_markup", new { id, changes = new JsonObject { ["text"] = "second" } });
            Assert.Equal("second", (string)(await s.Call("zalvidor_live_list_markups", new { contains = "second" }))["markups"]![0]!["text"]!);
            Assert.Equal(id, (string)(await s.Call("zalvidor_live_select", new { ids = new[] { id } }))["selected"]![0]!);
            var at = await s.Call("zalvidor_live_go_to", new { page = 2 });
            Assert.Equal(2, (int)at["doc"]!["currentPage"]!);
            Assert.Equal(id, (string)(await s.Call("zalvidor_live_delete_markups", new { ids = new[] { id } }))["deleted"]![0]!);
            Assert.True((bool)(await s.Call("zalvidor_live_undo"))["doc"]!["canRedo"]!);
            Assert.Contains((await s.Call("zalvidor_live_list_markups"))["markups"]!.AsArray(), m => (string)m!["id"]! == id);
            Assert.False((bool)(await s.Call("zalvidor_live_undo", new { redo = true }))["doc"]!["canRedo"]!);
            await s.Call("zalvidor_live_undo");
            Assert.True((bool)(await s.Call("zalvidor_live_save"))["saved"]!);
            // The saved file is read back through the non-live tools, outside the window.
            var doc = await s.Open(s.In("a.pdf"));
            Assert.Equal("second", (string)(await s.Call("zalvidor_list_markups", new { doc }))["markups"]![0]!["text"]!);
        }

        [Fact(Timeout = 180_000)]
        public async Task Open_another_pdf_then_back_to_the_first_tab()
        {
            // At least two tabs, since other tests share this window. Tab 1 then brings back
            // a.pdf.
            var st = await s.Call("zalvidor_live_open", new { path = s.Pdf("b.pdf", "BT /F1 18 Tf 72 700 Td (bee) Tj ET") });
            Assert.Equal("b.pdf", (string)st["doc"]!["name"]!);
            Assert.True(st["tabs"]!.AsArray().Count >= 2);
            Assert.Equal("a.pdf", (string)(await s.Call("zalvidor_live_open", new { tab = 1 }))["doc"]!["name"]!);
        }

        [Fact(Timeout = 120_000)]
        public async Task Off_and_outside_the_roots_are_refused()
        {
            // The Off run never called SetAllowed, so every live call is an error.
            var off = await d.Off.Raw("zalvidor_live_status");
            Assert.True(off.IsError);
            Assert.Contains("has not let assistants work in the PDF it shows", ((TextContentBlock)off.Content[0]).Text);
            // Status still answers outside the roots, but it hides the document and flags the tab,
            // while markup tools are refused.
            var st = await d.Outside.Call("zalvidor_live_status");
            Assert.True((bool)st["tabs"]![0]!["outsideAllowedFolders"]!);
            Assert.Null(st["doc"]);
            var list = await d.Outside.Raw("zalvidor_live_list_markups");
            Assert.True(list.IsError);
            Assert.Contains("not in the folders the assistant may use", ((TextContentBlock)list.Content[0]).Text);
        }
    }
}
