namespace Zalvidor.Desktop;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Model;

/// The scripted runs of the command line: --steps runs a file of commands, one a line, through the
/// window's Script and Describe methods; --log writes what they report and the start-up marks;
/// --shot writes a picture of the window once the steps are done; --exit closes the program.
static class Script
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// True while a scripted run goes through its steps.
    public static bool Running { get; private set; }

    public static async Task Run(MainWindow w, string[] args)
    {
        string? Value(string option) => Array.IndexOf(args, option) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        string? steps = Value("--steps"), shot = Value("--shot"), log = Value("--log");
        bool exit = args.Contains("--exit");
        if (steps is null && shot is null && log is null && !exit) return;
        Running = true;
        try
        {
            // The files the command line opened are sorted once the shell has been quiet for
            // 400 ms (SortShellBurst), which shows their tab again.
            await Task.Delay(450);
            await Settle(w);
            if (log != null) lock (App.Marks) File.WriteAllLines(log, App.Marks.Select(m => $"{m.what}: {m.ms.ToString("F0", Inv)} ms"));
            var lines = steps != null ? File.ReadAllLines(steps) : [];
            for (int n = 1; n <= lines.Length; n++)
            {
                var line = lines[n - 1].Trim();
                // Blank lines and lines starting with # are left out; the numbers count every line.
                if (line.Length == 0 || line.StartsWith('#')) continue;
                string? said;
                // A step that fails is reported, and the run goes on with the next line.
                try { said = await Step(w, line); }
                catch (Exception e) { said = "error: " + e.Message; }
                await Settle(w);
                if (said != null && log != null) File.AppendAllText(log, $"{n}: {line}: {said}{Environment.NewLine}");
            }
            if (shot != null) await File.WriteAllBytesAsync(shot, Shot(w));
        }
        finally
        {
            Running = false;
            // Through the windows' own closing, so a changed document asks first (answer msg:No).
            if (exit) (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();
        }
    }

    /// The command line and the steps work one step ahead of the display: what a step changed is
    /// shown, and the pictures it asks for are drawn (10 s at most), before the next one runs.
    static async Task Settle(MainWindow w)
    {
        w.SyncStructure();
        // The first three waits let layout and the engine's answers land.
        for (int i = 0; i < 200 && (i < 3 || w.View.Drawing); i++) await Task.Delay(50);
    }

    /// The window as it is on screen, as the automation's "shot" renders it.
    static byte[] Shot(MainWindow w)
    {
        var scale = w.RenderScaling;
        using var bmp = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)(w.Bounds.Width * scale)), Math.Max(1, (int)(w.Bounds.Height * scale))),
            new Vector(96 * scale, 96 * scale));
        bmp.Render(w);
        return MainWindow.PngOf(bmp);
    }

    /// The commands whose second word belongs to their name.
    static readonly string[] TwoWords = ["color", "claude", "save", "pdf", "set", "scale", "show", "hit", "edit", "move", "tear",
        "quick", "list", "table", "review", "describe", "markups"];

    /// One line: its first words name the command, the rest are its values; a value in double
    /// quotes may hold spaces, and a text at the end of the line is taken as written. Pages count
    /// from 0 and points are page points, as the methods take them. What a command returns is
    /// what the log gets.
    static async Task<string?> Step(MainWindow w, string line)
    {
        var ms = Regex.Matches(line, "\"([^\"]*)\"|\\S+");
        var a = ms.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        string Rest(int n) => n < ms.Count ? line[ms[n].Index..] : "";
        int I(int n) => int.Parse(a[n], Inv);
        double D(int n) => double.Parse(a[n], Inv);
        // Page a[page], page point (a[n], a[n + 1]), in the view's own coordinates.
        Point At(int page, int n) => w.View.ToViewport(w.View.Pages[I(page)], new Pt(D(n), D(n + 1)));
        switch (a[0] + (a.Length > 1 && TwoWords.Contains(a[0]) ? " " + a[1] : ""))
        {
            case "tool": w.Tools.SetTool(a[1]); return null;
            case "click": w.Tools.PointerDown(At(1, 2)); w.Tools.PointerUp(At(1, 2)); return null;
            case "drag": w.Tools.PointerDown(At(1, 2)); w.Tools.PointerMove(At(1, 4), true); w.Tools.PointerUp(At(1, 4)); return null;
            case "key": w.ScriptKey(a[1]); return null;
            case "type": w.ScriptType(Rest(1)); return null;
            case "typed": w.ScriptTyped(Rest(1)); return null;
            case "menu": return w.ScriptMenu(At(1, 2)) ? "menu opened" : "no menu";
            case "link": return w.ScriptLink(I(1), new Pt(D(2), D(3)), a.Contains("follow"), a.Contains("direct"));
            case "answer": PageDialogs.Scripted.Enqueue(Rest(1)); return null;
            case "region": w.ScriptedRegion = (I(1), [D(2), D(3), D(4), D(5)]); return null;
            case "color at": w.ScriptedColorAt = (I(2), new Pt(D(3), D(4))); return null;
            case "claude home": MainWindow.ScriptedClaudeHome = Rest(2); return null;
            case "dpr": PageViewer.ScriptedDpr = D(1); return null;
            case "save copy": await w.ScriptSaveCopy(Rest(2)); return null;
            case "report": return w.ScriptReportXps(a[1], Rest(2)) + " page(s)";
            case "print": await w.ScriptPrintXps([.. a[1].Split(',').Select(p => int.Parse(p, Inv))], a[2] == "markups", Rest(3)); return null;
            case "group": w.ScriptGroup(Rest(1)); return null;
            case "peek": return w.ScriptPeek(Rest(1));
            case "pdf links": return await w.ScriptPdfLinks(I(2));
            case "replace": return await w.ScriptReplace(a[1], a[2], a.ElementAtOrDefault(3) == "all");
            case "set scale": w.ScriptSetScale(); return null;
            case "scale pick": w.ScriptScalePick(a[2]); return null;
            case "side": w.ScriptSide(a[1]); return null;
            case "show tab": w.ScriptShowTab(I(2)); return null;
            case "find": if (Rest(1) == "next") w.ScriptFindNext(); else await w.ScriptFind(Rest(1)); return null;
            case "hit ends": return w.ScriptHitEnds()?.ToString() ?? "no hit";
            case "edit open": return await w.ScriptEditOpen();
            case "edit range": return await w.ScriptEditRange(I(2), Rest(3));
            case "edit hit": return await w.ScriptEditHit(Rest(2));
            case "move hit": return await w.ScriptMoveHit(D(2), D(3));
            case "tear out": await w.ScriptTearOut(I(2)); return null;
            case "quick menu": w.QuickBar.ScriptMenu(a[2], a[3] == "bar", Rest(4)); return null;
            case "list filter": w.List!.ScriptFilter(Rest(2)); return null;
            case "list pick": w.List!.ScriptPick(I(2)); return null;
            case "table select": w.Tables!.ScriptSelect(I(2), I(3), I(4), I(5)); return null;
            case "table type": w.Tables!.ScriptType(Rest(2), true); return null;
            case "table edge": w.Tables!.ScriptMoveEdge(a[2], I(3), D(4)); return null;
            case "review keep": w.ReviewPanel.ScriptKeepAll(); return null;
            case "review cloud": w.ReviewPanel.ScriptCloud(); return null;
            case "review mode": w.ReviewPanel.ScriptMode(a[2]); return null;
            case "review report": await w.ReviewPanel.ScriptReport(Rest(2)); return null;
            case "review tolerance": w.ReviewPanel.ScriptTolerance(D(2)); return null;
            case "describe ocr": return w.DescribeOcr();
            case "describe scale": return w.DescribeScale(I(2));
            case "describe side": return w.DescribeSide();
            case "describe search": return w.DescribeSearch();
            case "describe textsel": return w.DescribeTextSel();
            case "describe windows": return MainWindow.DescribeWindows();
            case "describe groups": return w.DescribeGroups();
            case "describe peeks": return w.DescribePeeks();
            case "describe assistants": return w.DescribeAssistants();
            case "describe quick": return w.QuickBar.Describe();
            case "describe markups": return w.List!.Describe();
            case "describe pages": return w.PagesTab!.Describe();
            case "describe props": return w.Props!.Describe();
            case "describe table": return w.Tables!.Describe();
            case "describe review": return w.ReviewPanel.Describe();
            case "markups json": return w.MarkupsJson();
            case "markups csv": return w.MarkupsCsv();
            default: throw new InvalidOperationException($"unknown command \"{a[0]}\"");
        }
    }
}
