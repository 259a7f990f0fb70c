/*
 * Holds the main window's state and, in this part, the helpers that let outside automation inspect
 * the shown document, plus the dialog that adds ZALVIDOR's assistant tool server to an assistant's
 * settings file. AutoDoc, AutoFree, AutoPages and AutoState check and report state for an outside
 * caller, and an AutoScope hides any document whose path lies outside the allowed folders.
 * ConnectAssistant reads the settings text, takes the current tool arguments from it through a
 * caller-supplied parser, asks for a folder scope, then writes new text built by a caller-supplied
 * function. The command written there depends on Packaged: the tool server beside the app, or the
 * app execution alias.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using static Zalvidor.Markups.Snapping;
using Zalvidor.Model;
using Zalvidor.Ocr;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    // `--any-folder` is the folder list the user chose to leave empty
    const string AnyFolderArg = "--any-folder";
    // A path the user listed: the word that introduces it in an assistant's command line
    const string FolderArg = "--root";

    public static string? ScriptedClaudeHome;
    const long MaxTiffPixels = 250_000_000L;
    const double CmbThumbW = 140;
    const double CmbThumbH = 180;

    Review? review;
    readonly EngineClient engine;
    readonly PageViewer viewer;
    /// <summary>
    /// AutoState reads the shown document's page count, markups, selection, unsaved flag and
    /// undo/redo state from this store.
    /// </summary>
    readonly MarkupStore store;
    readonly Dictionary<string, Bitmap> pictures = [];
    /// <summary>
    /// AutoState numbers these tabs from 1 in list order.
    /// </summary>
    readonly List<DocTab> tabs = [];
    /// <summary>
    /// The tab AutoDoc requires and AutoState reports under "doc"; null means no document is open.
    /// </summary>
    DocTab? shown;
    readonly Ribbon ribbon;
    long baseCount, detailCount;
    double lastBaseMs, lastDetailMs;
    readonly Process self = Process.GetCurrentProcess();
    readonly List<string> shellBurst = [];
    int shellOpening;
    DispatcherTimer? shellQuiet;
    HashSet<string>? drawnByPage;
    bool closingConfirmed;
    TabDrag? tabDrag;

    // --- Automation: driving ZALVIDOR from outside itself ----------------------
    const double MmPt = 72.0 / 25.4;

    public (int Page, Pt Point)? ScriptedColorAt;

    readonly Grid Panes;
    readonly DockPanel ActiveCell;
    readonly DockPanel OtherCell;
    readonly Border OtherTabsBar;
    readonly StackPanel OtherTabs;
    readonly GridSplitter PanesSplit;
    PageViewer? paneViewer;
    DocTab? otherShown;
    readonly MarkupStore otherStore;
    readonly Dictionary<string, Bitmap> otherPictures;
    int activePane;
    SplitWay split;

    readonly StackPanel RibbonTabs;
    readonly Button BtnUndo;
    readonly Button BtnRedo;
    readonly Button BtnSave;
    readonly Button BtnMore;
    readonly ToggleButton BtnPanel;
    readonly ContentControl RibbonHost;
    readonly StackPanel QuickAccess;
    readonly ColumnDefinition LeftCol;
    readonly ColumnDefinition SideCol;
    readonly ColumnDefinition LeftSplitCol;
    readonly ColumnDefinition SideSplitCol;
    readonly GridSplitter LeftSplit;
    readonly GridSplitter SideSplit;
    const double TabRowH = 31;
    const double SplitW = 5;
    /// <summary>
    /// Default, minimum and maximum widths of the left and side panes; each default lies inside its
    /// range (190 in 140..600, 300 in 240..720).
    /// </summary>
    const double LeftDefault = 190;
    const double LeftMin = 140;
    const double LeftMax = 600;
    const double SideDefault = 300;
    const double SideMin = 240;
    const double SideMax = 720;
    readonly Border LeftPanel;
    readonly Border DocTabsBar;
    readonly StackPanel DocTabs;
    readonly ScrollViewer TabStrip;
    readonly Canvas TabDropLayer;
    readonly Avalonia.Controls.Shapes.Rectangle TabDropLine;
    readonly Grid ViewHost;
    readonly StackPanel Empty;
    readonly Button EmptyOpen;
    readonly Button EmptySample;
    readonly Border Side;
    readonly StackPanel SideTabs;
    readonly ContentControl SideHost;
    readonly TextBlock StatusHint;
    readonly TextBlock StatusCoords;
    readonly Border SnapMarkupsPill;
    readonly Border SnapContentPill;

    Peek? peek;
    readonly Canvas peekLayer;

    const string RecentKey = "pmk.recent";
    const string AuthorKey = "pmk.author";
    const int RecentMax = 10;
    const string LastViewsKey = "pmk.lastViews";
    const int LastViewsMax = 100;

    OcrReader? ocrReader;
    byte[]? ocrFont;
    readonly Border ocrProgress;
    readonly ProgressBar ocrBar;
    readonly TextBlock ocrText;
    CancellationTokenSource? ocrCancel;
    readonly Dictionary<string, string> shownOcr;
    string? lastTextWindow;
    public (int Page, double[] Region)? ScriptedRegion;
    readonly Dictionary<(int, int, int), PageInfo> infoCache;
    string? shownStructure;
    int buildSeq;
    static TakenPages pageClip;
    static (DocTab, TakenPages)? draggedPages;
    readonly TextBox replaceInput;
    readonly StackPanel replaceRow;
    const int PicW = 240;
    const int PicH = 160;
    const int PicColChars = 36;
    Task? fileWork;
    bool shownDirty;
    (string, string) scaleScope;
    readonly Dictionary<(int, int), double> userUnits;
    readonly ComboBox scaleSel;
    bool syncingScale;

    PropertiesPanel? props;
    PagesPanel? pagesPanel;
    MarkupsList? markupsList;
    ToolChestPanel? chestPanel;
    LayersPanel? layersPanel;
    readonly Dictionary<string, RadioButton> sideTabs;
    readonly TextBlock listCount;
    string sideTab;
    PageViewer? sideViewer;
    readonly DockPanel sideWrap;
    readonly TextBlock sideTitle;
    readonly ToggleButton sideLock;
    bool sideLinked;
    Func<int, SidePageLink>? toLeft;
    Func<int, SidePageLink>? toRight;
    Action? sideOnClose;
    HashSet<int>? sideSrcs;
    PageViewer? quietViewer;
    int quietSeq;
    PageViewer? followDue;

    const string SigKey = "pmk.signatures";
    TableEditor? tableEditor;
    const int MaxRows = 100;
    const int MaxCols = 30;

    readonly Dictionary<string, PageText> pageTexts;
    TextSelection textSel;
    (int, Pt, double, Pt?, bool)? pendingSel;
    readonly Popup textbar;
    readonly SearchState search;
    readonly Border findBar;
    readonly TextBox findInput;
    readonly TextBlock findCount;
    readonly CheckBox findInPdf;
    readonly CheckBox findInMarkups;
    readonly DispatcherTimer findTimer;
    readonly TextBox pdfTextInput;
    readonly Border pdfTextTarget;
    readonly Border textMoveOutline;
    (int, List<PdfTextRun>)? pdfTextEditing;
    readonly Dictionary<string, byte[]> editFontBytes;
    Task? pdfTextWrites;
    readonly Dictionary<string, string> shownTextEdits;
    TextMoving moving;

    Interaction tools;
    public bool SnapMarkups;
    public bool SnapContent;
    const string SnapMarkupsKey = "pmk.snap.markups";
    const string SnapContentKey = "pmk.snap.content";
    readonly Dictionary<string, SegmentIndex> geometry;
    readonly Canvas editorLayer;
    readonly TextBox editor;
    string? editingId;
    bool editingNew;
    const int MaxImagePx = 2048;
    static Window? modalFront;

    /// <summary>
    /// GetCurrentPackageFullName is called by IsPackaged to tell whether the process runs from an
    /// installed package.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref uint length, char[]? name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHAddToRecentDocs(uint flags, string path);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int cmd);

    DocTab AutoDoc(AutoScope scope)
    {
        // The open-document check comes first, so an empty window gives this message rather than
        // the scope's refusal.
        var doc = shown ?? throw new InvalidOperationException("No document is open in ZALVIDOR");
        // A document outside the allowed folders is refused with the scope's own message.
        if (!scope.Allows(doc.Path)) throw new InvalidOperationException(scope.Refusal);
        return doc;
    }

    void AutoFree()
    {
        // Any window owned by this one counts as a dialog, and automation stops until the user
        // closes it.
        if (OwnedWindows.Count > 0) throw new InvalidOperationException("A dialog is open in ZALVIDOR: it has to be closed first");
    }

    static List<int> AutoPages(JsonObject a, int count)
    {
        // Without a "pages" array every page 0..count-1 is returned. Otherwise out-of-range
        // indexes are dropped and repeats keep their first place: count 5 and [4, 7, -1, 4, 0]
        // give [4, 0]. An empty array gives an empty list.
        return a["pages"] is JsonArray list ? list.Select(x => (int)x!).Where(i => i >= 0 && i < count).Distinct().ToList() : Enumerable.Range(0, count).ToList();
    }

    JsonObject AutoState(AutoScope scope)
    {
        // A tab outside the scope reports only its 1-based number and whether it is shown, so its
        // name and path stay hidden. Version is cut to three parts by ToString(3).
        var state = new JsonObject
        {
            ["app"] = "ZALVIDOR",
            ["version"] = typeof(MainWindow).Assembly.GetName().Version?.ToString(3),
            ["protocol"] = 2,
            ["pid"] = Environment.ProcessId,
            ["windows"] = windows.Count,
            ["dialogOpen"] = OwnedWindows.Count > 0,
            ["tabs"] = new JsonArray(tabs.Select((t, i) => !scope.Allows(t.Path)
                ? (JsonNode)new JsonObject { ["tab"] = i + 1, ["outsideAllowedFolders"] = true, ["shown"] = t == shown }
                : new JsonObject { ["tab"] = i + 1, ["name"] = t.Name, ["path"] = t.Path, ["unsaved"] = IsDirty(t, store, shown), ["shown"] = t == shown }).ToArray())
        };
        var doc = shown;
        // The "doc" block appears only when a document is shown and the scope allows its path. Its
        // page is 1-based and its zoom is rounded to 4 decimals.
        if (doc is not null && scope.Allows(doc.Path))
        {
            state["doc"] = new JsonObject
            {
                ["name"] = doc.Name,
                ["path"] = doc.Path,
                ["pageCount"] = store.Pages.Count,
                ["currentPage"] = viewer.CurrentPage() + 1,
                ["zoom"] = Math.Round(viewer.Zoom, 4),
                ["tool"] = tools.Tool,
                ["selected"] = new JsonArray(store.SelectedIds.Select(x => (JsonNode?)x).ToArray()),
                ["markupCount"] = store.Markups.Count,
                ["unsaved"] = store.Dirty,
                ["canUndo"] = store.CanUndo,
                ["canRedo"] = store.CanRedo
            };
        }
        return state;
    }

    // The tool server that assistants start, next to the app
    static string AssistantTools => Path.Combine(AppContext.BaseDirectory, "zalvidor-mcp.exe");

    static bool IsPackaged()
    {
        // With length 0 and a null buffer the call cannot fill a name; it only reports whether one
        // exists.
        uint length = 0;
        try
        {
            // ERROR_INSUFFICIENT_BUFFER: the process has a package name
            return GetCurrentPackageFullName(ref length, null) == 122;
        }
        catch
        {
            // On a system without this entry point the call throws, and the app is treated as not
            // packaged.
            return false;
        }
    }

    // A packaged install is started through its app execution alias
    static string AssistantCommand => !Packaged
        ? AssistantTools
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "zalvidor-mcp.exe");

    static bool InAppData(string path)
    {
        // Tests against the parent of the roaming application-data folder plus a separator,
        // ignoring case, so its sibling folders match too. For roaming ...\AppData\Roaming the
        // prefix is ...\AppData\.
        return path.StartsWith(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only on Windows, and only when the tool server file sits in the app's base folder.
    /// </summary>
    internal static bool HasAssistantTools => OperatingSystem.IsWindows() && File.Exists(AssistantTools);

    static List<string> FoldersIn(IReadOnlyList<string> args)
    {
        // Returns every argument that directly follows "--root": ["--root", "C:\A",
        // "--any-folder"] gives ["C:\A"]. The i > 0 test keeps args[i - 1] in range.
        return args.Where((a, i) => i > 0 && args[i - 1] == FolderArg).ToList();
    }

    /// <summary>
    /// The argument home is the assistant's settings folder and fileName the settings file in it.
    /// The argument again is the phrase telling the user how to make the change take effect. argsOf
    /// pulls the current tool arguments out of the file text, and with builds new text from the old
    /// text, a command (null to take the tools out) and arguments.
    /// </summary>
    void ConnectAssistant(string name, string home, string fileName, string again, Func<string, List<string>> argsOf, Func<string, string?, IReadOnlyList<string>, string> @with)
    {
        string title = "Connect to " + name;
        // Without the tool server there is nothing to connect, so no file is read or written.
        if (!HasAssistantTools)
        {
            Notice("The tools for AI assistants did not come with this copy of ZALVIDOR");
            return;
        }
        string file = Path.Combine(home, fileName);
        // A missing settings folder is taken to mean the assistant is not installed, and nothing
        // is written.
        if (!Directory.Exists(home))
        {
            var notFound = new Options(this, title, "OK");
            notFound.Note($"{name} was not found on this computer: its settings folder ({home}) is not there. Install {name} and start it once, then choose this again.");
            notFound.Ask();
            Notice(name + " was not found on this computer");
            return;
        }
        string text;
        List<string> args;
        try
        {
            // A missing settings file reads as empty text. If reading or parsing throws, the
            // method returns before any dialog, so the file stays untouched.
            text = File.Exists(file) ? File.ReadAllText(file) : "";
            args = argsOf(text);
        }
        catch (Exception ex)
        {
            Notice(name + "'s settings could not be read (" + ex.Message + "): nothing was changed");
            return;
        }
        // For a packaged install, a settings file still missing under the application-data folders
        // is not created here; the user is asked to let the assistant make it first.
        if (Packaged && !File.Exists(file) && InAppData(file))
        {
            var noFile = new Options(this, title, "OK");
            noFile.Note($"{name} has no settings file yet ({file}). Let {name} make it, then choose this again: {(name.StartsWith("Claude", StringComparison.Ordinal) ? "in Claude Desktop, Settings › Developer › Edit Config" : "start " + name + " once")}.");
            noFile.Ask();
            Notice(name + " has no settings file yet: nothing was changed");
            return;
        }
        var listed = FoldersIn(args);
        // With "--any-folder" present both flags are true. With folders but no flag the state is
        // connected to those folders. With neither, anywhere is true but connected is false, so
        // the dialog opens preselected on any PDF while reporting not connected.
        bool anywhere = args.Contains(AnyFolderArg) || listed.Count == 0;
        bool connected = anywhere ? args.Contains(AnyFolderArg) : listed.Count > 0;

        // The main button reads Update when tools are already present, else Connect.
        var dialog = new Options(this, title, connected ? "Update" : "Connect");
        if (connected)
        {
            // The Disconnect choice is offered only when the settings already carry the tools.
            UiExt.Tip(dialog.Extra("Disconnect"), "Take ZALVIDOR's tools out of " + name + "'s settings");
        }
        dialog.Body.MaxWidth = 540;
        var status = dialog.Row();
        status.Margin = new Thickness(0, 0, 0, 8);
        status.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 11,
            Height = 11,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(connected ? Color.FromRgb(46, 160, 79) : Color.FromRgb(217, 58, 58))
        });
        status.Children.Add(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Text = !connected
                ? "Not connected: " + name + " does not have ZALVIDOR's tools yet"
                : anywhere
                    ? "Connected: " + name + " has ZALVIDOR's tools, for any PDF on this computer"
                    : "Connected: " + name + " has ZALVIDOR's tools, for PDFs in " + (listed.Count == 1 ? "1 folder" : $"{listed.Count} folders")
        });
        dialog.Note($"{name} can work on your PDFs with ZALVIDOR's own tools: read them, find text, add clouds, callouts and other markups, replace text, compare two revisions, read scanned pages and save. This adds the tools to {name}'s settings; to use them, {again}.");
        dialog.Note(name + " then sees the text and the pictures of the pages it works on: they are part of your chat with it. Nothing is sent until you ask it to work on a PDF.");
        dialog.Body.Children.Add(new TextBlock { Text = "PDFs " + name + " may open and save", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 2) });
        dialog.Named("where=any", dialog.Radio("Any PDF on this computer (and the drives it is connected to)", "where", anywhere, null));
        var only = dialog.Named("where=folders", dialog.Radio("Only PDFs in these folders, and the folders in them:", "where", !anywhere, null));
        var row = dialog.Row();
        // Prefilled with the listed folders, or with the Documents folder when none are listed. It
        // starts disabled when any PDF is chosen.
        var folders = dialog.Named("folders", UiExt.Tip(new TextBox
        {
            Text = string.Join("\n", listed.Count > 0 ? listed : [Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)]),
            AcceptsReturn = true,
            Width = 380,
            Height = 74,
            Margin = new Thickness(20, 0, 6, 0),
            IsEnabled = !anywhere
        }, "One folder on each line"));
        ScrollViewer.SetVerticalScrollBarVisibility(folders, ScrollBarVisibility.Auto);
        var add = UiExt.Cls(new Button
        {
            Content = "Add folder…",
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Top,
            IsEnabled = !anywhere
        }, ["secondary"]);

        // Reads the box's current text each time it is called, trimming lines and skipping blank
        // ones, so edits, added folders and validation all see the same list.
        IEnumerable<string> Listed() => (folders.Text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l != "");

        // Each picked folder with a local path is appended as a new line; picks with no local path
        // are ignored.
        add.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(add);
            if (top is null) return;
            var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
            foreach (var folder in picked)
            {
                if (folder.TryGetLocalPath() is { } path)
                {
                    folders.Text = string.Join("\n", Listed().Append(path));
                }
            }
        };
        // The folder box and the Add button follow the "only these folders" radio and are disabled
        // when any PDF is chosen.
        only.IsCheckedChanged += (_, _) =>
        {
            folders.IsEnabled = only.IsChecked == true;
            add.IsEnabled = only.IsChecked == true;
        };
        row.Children.Add(folders);
        row.Children.Add(add);
        var problem = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(20, 2, 0, 0) };
        dialog.Body.Children.Add(problem);
        dialog.Body.Children.Add(new TextBlock { Text = "The PDF open in ZALVIDOR", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
        dialog.Note("Assistants can also work in the PDF shown in ZALVIDOR while Shown PDF on the Home tab is on (it is " + (Automation.Allowed ? "on" : "off") + " now; turn it off to let them work only on saved files). Then, when you ask, an assistant can read the document shown here (unsaved changes too), see a picture of this window, add or change markups and move your view, and each time it says so at the bottom of this window. With a folder limit, only a document from those folders.");
        // With "only these folders" chosen, every line must be a fully qualified path to an
        // existing folder and at least one line is needed. The first wrong line is named. With any
        // PDF chosen, this always passes.
        dialog.Valid = () =>
        {
            string? wrong = only.IsChecked == true ? Listed().FirstOrDefault(l => !Path.IsPathFullyQualified(l) || !Directory.Exists(l)) : null;
            bool none = only.IsChecked == true && !Listed().Any();
            problem.Text = none ? "List at least one folder, or choose any PDF" : wrong is null ? "" : "This is not a folder on this computer: " + wrong;
            problem.IsVisible = none || wrong is not null;
            return !none && wrong is null;
        };
        // A false result from Ask means the dialog was cancelled, and settings are left as they
        // were.
        if (!dialog.Ask()) return;

        // Disconnect asks the builder for text with a null command and no arguments.
        if (dialog.Chosen == "Disconnect")
        {
            try
            {
                WriteSettings(file, @with(text, null, []));
                Notice("ZALVIDOR's tools were taken out of " + name + ": now " + again);
                RestartNeeded(name, "stop using", again);
            }
            catch (Exception ex)
            {
                Notice(name + "'s settings could not be changed (" + ex.Message + "): nothing was changed");
            }
            return;
        }

        // Folders are made absolute, trailing separators are trimmed and duplicates dropped under
        // PathComparer, so "C:\Plans\" and "C:\Plans" become one entry. Choosing any PDF gives an
        // empty list.
        var chosen = only.IsChecked == true
            ? Listed().Select(l => Path.TrimEndingDirectorySeparator(Path.GetFullPath(l))).Distinct(PathComparer).ToList()
            : new List<string>();
        // Each folder becomes the pair "--root", folder; two folders give four arguments. No
        // folders give the single "--any-folder", which the next connect check reads back as
        // anywhere.
        List<string> toolArgs = chosen.Count != 0 ? chosen.SelectMany(f => new[] { FolderArg, f }).ToList() : [AnyFolderArg];
        // The wording for the notice: the whole computer, the single folder's path, or a folder
        // count.
        string scopeText = chosen.Count == 0 ? "any PDF on this computer" : chosen.Count == 1 ? chosen[0] : $"{chosen.Count} folders";
        try
        {
            // The write uses AssistantCommand, so a packaged install records its alias path. A
            // failed write is only reported.
            WriteSettings(file, @with(text, AssistantCommand, toolArgs));
            Notice($"ZALVIDOR's tools were added to {name} for {scopeText}{(Automation.Allowed ? ", and in the PDF shown here" : "")}: now {again}");
            RestartNeeded(name, "use", again);
        }
        catch (Exception ex)
        {
            Notice(name + "'s settings could not be changed (" + ex.Message + "): nothing was changed");
        }
    }
}
