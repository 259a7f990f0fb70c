/*
 * Builds a MainWindow over a shared engine client in a fixed order. First every control, store,
 * cache and timer is created. Then InitializeComponent lays them out, the ribbon and viewer are
 * put in place, and each feature's Init method wires its own controls. Last, the window attaches
 * its own handlers for the buttons, viewer, keys, drops and closing. Layout, the ribbon and the
 * Init calls work with fields made above them, so new fields belong before InitializeComponent.
 * BarButton gives the title-bar buttons their shared look.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalvidor.Desktop.Ui;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    /// <summary>A window over the shared engine: it makes its controls, lays them out
    /// (InitializeComponent) and hands each part its events.</summary>
    public MainWindow(EngineClient engine)
    {
        // The PageViewer gets the same engine instance, so the window and its viewer talk to one
        // engine.
        this.engine = engine;
        // store and otherStore are two separate instances. Only store's Changed event is hooked
        // below, to OnLiveInvalidate.
        store = new MarkupStore();
        otherStore = new MarkupStore();
        otherPictures = [];
        viewer = new PageViewer(engine);

        // Title bar: document groups, the buttons on its right.
        RibbonTabs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
        BtnUndo = BarButton("↶", "Undo (Ctrl+Z)");
        BtnRedo = BarButton("↷", "Redo (Ctrl+Y)");
        BtnSave = BarButton("Save", "Save (Ctrl+S)");
        BtnMore = BarButton("⋯", "More: save a copy, author, markups in and out, recent files");
        BtnPanel = new ToggleButton { Content = "▥", IsChecked = true }.Cls("ribbon", "small").Tip("Show or hide the side panel");
        RibbonHost = new ContentControl();
        QuickAccess = new StackPanel { Margin = new Thickness(4) };

        // The body's columns: left pane, splitters, side rail.
        LeftCol = new ColumnDefinition(LeftDefault, GridUnitType.Pixel) { MinWidth = 0 };
        SideCol = new ColumnDefinition(SideDefault, GridUnitType.Pixel) { MinWidth = 0 };
        LeftSplitCol = new ColumnDefinition(SplitW, GridUnitType.Pixel);
        SideSplitCol = new ColumnDefinition(SplitW, GridUnitType.Pixel);
        LeftSplit = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, Background = Res.Line };
        SideSplit = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, Background = Res.Line };
        LeftPanel = new Border { Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        Side = new Border { Background = Res.Panel, BorderBrush = Res.Line, BorderThickness = new Thickness(1, 0, 0, 0) };
        SideTabs = new StackPanel { Orientation = Orientation.Horizontal };
        SideHost = new ContentControl();
        sideTabs = [];
        listCount = new TextBlock { Margin = new Thickness(4, 0, 0, 0), Foreground = Res.Muted };

        // The document tabs and the view.
        Panes = new Grid();
        ActiveCell = new DockPanel();
        OtherCell = new DockPanel { IsVisible = false };
        OtherTabsBar = new Border { Background = Res.Bg };
        OtherTabs = new StackPanel { Orientation = Orientation.Horizontal };
        PanesSplit = new GridSplitter { Background = Res.Line, IsVisible = false };
        DocTabsBar = new Border { Background = Res.Bg, Height = TabRowH };
        DocTabs = new StackPanel { Orientation = Orientation.Horizontal };
        TabStrip = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // The drop layer is not hit-testable, so it never takes pointer input from the tabs under
        // it. Its marker line starts hidden.
        TabDropLayer = new Canvas { IsHitTestVisible = false };
        // The marker is 2 units wide and 6 units shorter than a tab row.
        TabDropLine = new Avalonia.Controls.Shapes.Rectangle { Width = 2, Height = TabRowH - 6, Fill = Res.Accent, IsVisible = false };
        ViewHost = new Grid { Background = Res.Bg, ClipToBounds = true };
        Empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 560 };
        EmptyOpen = LinkButton("open one");
        EmptySample = LinkButton("try the sample drawing");
        peekLayer = new Canvas();

        // Status bar.
        StatusHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Res.Muted, TextTrimming = TextTrimming.CharacterEllipsis };
        StatusCoords = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Res.Muted, Margin = new Thickness(10, 0, 0, 0), MinWidth = 120, TextAlignment = TextAlignment.Right };
        // Any stored value other than "0" turns snapping on, including no stored value at all. A
        // missing setting gives true; "0" gives false.
        SnapMarkups = AppSettings.Get(SnapMarkupsKey) != "0";
        SnapContent = AppSettings.Get(SnapContentKey) != "0";
        SnapMarkupsPill = SnapPill("Snap to markups", "Points snap to the ends, middles and crossings of markups (click to turn off or on)");
        SnapContentPill = SnapPill("Snap to drawing", "Points snap to the line work of the page (click to turn off or on)");

        // OCR progress, find and replace, text editing and text selection.
        ocrProgress = new Border { IsVisible = false, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 0, 16), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        // Progress is a fraction from 0 to 1, so a value of 0.25 fills a quarter of the 160-unit
        // bar.
        ocrBar = new ProgressBar { Width = 160, Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        ocrText = new TextBlock { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // A ZIndex of 50 draws the find bar above siblings with a lower ZIndex, such as
        // editorLayer at 40 when both share a panel.
        findBar = new Border { IsVisible = false, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(6), Margin = new Thickness(0, 8, 20, 0), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), ZIndex = 50 };
        findInput = new TextBox { Width = 220, PlaceholderText = "Find" };
        findCount = new TextBlock { MinWidth = 60, Margin = new Thickness(6, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Res.Muted };
        findInPdf = new CheckBox { Content = "Text of the PDF", Margin = new Thickness(0, 4, 12, 0) };
        findInMarkups = new CheckBox { Content = "Markups", Margin = new Thickness(0, 4, 0, 0) };
        // A DispatcherTimer does not tick until it is started; only its 250 ms interval is set
        // here.
        findTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        replaceInput = new TextBox { Width = 220, PlaceholderText = "Replace with" };
        replaceRow = new StackPanel { Orientation = Orientation.Horizontal, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
        search = new SearchState();
        // The popup opens down and to the right of its anchor's top-left corner. With light
        // dismiss off, a click elsewhere leaves it open.
        textbar = new Popup { Placement = PlacementMode.AnchorAndGravity, PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopLeft, PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight, IsLightDismissEnabled = false };
        editorLayer = new Canvas { ZIndex = 40 };
        editor = new TextBox { IsVisible = false, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(2), MinWidth = 0, MinHeight = 0 };
        pdfTextInput = new TextBox { IsVisible = false, AcceptsReturn = true, Padding = new Thickness(2), MinWidth = 0, MinHeight = 0, BorderThickness = new Thickness(1.5) };
        // This target frame and the move outline are drawn but not hit-testable, so pointer input
        // passes through them to the page.
        pdfTextTarget = new Border { IsVisible = false, BorderThickness = new Thickness(1), IsHitTestVisible = false };
        textMoveOutline = new Border { IsVisible = false, IsHitTestVisible = false };

        // The second document beside this one, and the scale selector.
        sideWrap = new DockPanel { IsVisible = false, HorizontalAlignment = HorizontalAlignment.Left };
        sideTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0), TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeight.SemiBold };
        sideLock = new ToggleButton { Padding = new Thickness(8, 0), Margin = new Thickness(2) }.Cls("secondary");
        scaleSel = new ComboBox { MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };

        // What each document has cached.
        shownOcr = [];
        infoCache = [];
        userUnits = [];
        pageTexts = [];
        editFontBytes = [];
        shownTextEdits = [];
        geometry = [];
        // Both start as completed tasks, so awaiting either one before any write or file work has
        // begun returns at once.
        pdfTextWrites = Task.CompletedTask;
        fileWork = Task.CompletedTask;

        // InitializeComponent follows every field above because it lays out those controls. The
        // ribbon is built after it from RibbonTabs, RibbonHost and QuickAccess.
        InitializeComponent();
        ribbon = new Ribbon(this, RibbonTabs, RibbonHost, QuickAccess);
        // Inserting at index 0 puts the viewer first among ViewHost's children, so every child
        // already there draws over it at equal ZIndex. The viewer also starts hidden.
        ViewHost.Children.Insert(0, viewer);
        viewer.IsVisible = false;
        if (App.Icon is { } icon) Icon = icon;
        // When Program.Viewport is set, it overrides the window's size; App.Icon likewise replaces
        // the icon only when present.
        if (Program.Viewport is { } size) { Width = size.Width; Height = size.Height; }

        // The parts, each wiring its own controls.
        InitTools();
        InitSide();
        InitSideView();
        InitGroups();
        InitLinks();
        InitFind();
        InitReplace();
        InitTextbar();
        InitTextEdit();
        InitTables();
        InitCompare();
        InitEyedropper();
        InitOcr();
        InitScale();
        InitMenu();
        RegisterWindow();

        // What the window answers itself.
        BtnUndo.Click += Undo;
        BtnRedo.Click += Redo;
        BtnSave.Click += SaveNow;
        BtnPanel.Click += TogglePanel;
        EmptyOpen.Click += Open;
        store.Changed += OnLiveInvalidate;
        // PageChanged runs both handlers in the order they are added: OnPageChanged first, then
        // OnMarkupsChanged.
        viewer.PageChanged += OnPageChanged;
        viewer.PageChanged += OnMarkupsChanged;
        viewer.ZoomChanged += OnZoomChanged;
        viewer.Rendered += OnRendered;
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Bubble);
        // Ctrl+Tab goes to the next document before the window's focus moves with Tab.
        AddHandler(KeyDownEvent, (s, e) => { if (e.Key == Key.Tab && ModsOf(e).HasFlag(KeyModifiers.Control)) OnKey(s, e); }, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, AppKeyUp, RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop);
        // The base. prefix names the window's Closing event, since the bare name Closing here is
        // the handler method.
        base.Closing += Closing;
        // SyncUndo runs once, last, when the buttons and stores are all in place.
        SyncUndo();
    }

    /// <summary>A title-bar button: light ink on the dark bar.</summary>
    static Button BarButton(string text, string tip) =>
        new Button { Content = text, Foreground = Res.BarInk, Padding = new Thickness(10, 4), VerticalAlignment = VerticalAlignment.Center }
            .Cls("ribbon", "small").Tip(tip);
}
