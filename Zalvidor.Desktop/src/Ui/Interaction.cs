using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System.Text.Json;
using Zalvidor.Desktop.Viewer;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>The pointer / keyboard state machine: one PDF-units implementation, two thin views.</summary>
public sealed partial class Interaction
{
    public string Tool { get; private set; } = "select";
    public readonly Dictionary<MarkupType, MarkupStyle> Styles =
        Enum.GetValues<MarkupType>().ToDictionary(t => t, t => Kinds.Of(t).DefaultStyle());
    public string Layer = "";
    public ToolPreset? Preset { get; private set; }

    public ITablePointer? Table;
    public ITablePointer? Extra;
    private string? hoverLink;      // surfaced link under the pointer (select tool)

    private const double SnapPx = 10;       // inter-markup snap tolerance, screen pixels

    private readonly PageViewer viewer;
    private readonly MarkupStore store;
    private readonly IInteractionHost host;
    private State s = new Idle();
    private (int Page, Snap kind)? mark; // transient snap-receiver markers at the cursor
    private Point? downAt;
    private List<string> downSel = [];
    private bool spaceDown;
    private (string Id, int Page)? counting;     // the running count markup and its page
    private (string Key, int W, int H)? pendingImage;   // image picked, waiting to be placed
    private (string Key, int W, int H)? givenImage;     // an already loaded picture to place next
    private (string Id, int I)? arrowPick;            // Tab-cycled arrow in click order
    private Point? lastPointer;     // last pointer position (screen px), for Ctrl+V paste
    private KeyModifiers lastMods;                       // from the last pointer event
    public Func<KeyModifiers> Mods;                      // chord source: key map, falling back to the pointer
    private KeyModifiers mods;
    private IPointer? pointer;                           // current drawing, for mouse capture
    private (List<Markup>, Dictionary<int, int>, string, Dictionary<string, ImageAsset>)? clipboard;
    private readonly Dictionary<(string, int), (string, int, int)> turnedImages = new();
    private readonly HashSet<Key> keysDown = [];
    private const double RotateGap = 22;

    private const string CutoutHint = "Cut-out: click the corners of the opening inside the area · double-click / Enter to finish · Esc to cancel";

    // dynamic measurement: while a preflight draw runs it pushes a <cmd, markup> snapshot into the
    // viewer (ShowDyn) to repaint the IDENTICAL native vector cmd under the cursor (affine per-vertex,
    // arrow/cap scale, round leader) - same pixels as the export, no rasterised markup
    public Action<int, Pt, Pt, Point>? ShowDyn;
    public Action? HideDyn;

    public static MarkupType? TypeOf(string tool) => TypeOfTool.TryGetValue(tool, out var type) ? type : null;

    /// <summary>The markup type a tool draws; calibration draws a plain length line.</summary>
    private static MarkupType? DrawType(string tool) => tool == "calibrate" ? MarkupType.Length : TypeOf(tool);

    private static Gesture? GestureOf(string tool) => DrawType(tool) is { } type ? Kinds.Of(type).Gesture : null;

    private bool Snaps(string tool) => DrawType(tool) is { } type && Kinds.Of(type).Snaps;

    public Interaction(PageViewer viewer, MarkupStore store, IInteractionHost host)
    {
        this.viewer = viewer;
        this.store = store;
        this.host = host;
        // Reads the last pointer event's modifiers through Normal, so on macOS a Cmd chord also
        // carries Control and the same key map serves every platform.
        Mods = () => Normal(mods);          // drawing code reads the key map - any layout
        void Down(object? _, PointerPressedEventArgs e)
        {
                pointer = e.Pointer; mods = e.KeyModifiers;
            // left button only - right-drag (cloud stamp) lands here too; capture keeps the rest of the gesture coming home
            if (!e.GetCurrentPoint(viewer.Viewport).Properties.IsLeftButtonPressed) return;
            // not for the scrollbars; tunnelling also runs before any template part presses
            if (!IsScrollBar(e.Source as Visual) && PointerDown(Pos(e), e.ClickCount)) e.Handled = true;
        }
        // Tunnel routing lets the viewport see the press before any child element handles it,
        // which is why scrollbar sources are filtered inside the handler.
        viewer.Viewport.AddHandler(InputElement.PointerPressedEvent, Down, RoutingStrategies.Tunnel);
        void Move(object? _, PointerEventArgs e)
        {
                pointer = e.Pointer; mods = e.KeyModifiers;
            PointerMove(Pos(e), e.GetCurrentPoint(viewer.Viewport).Properties.IsLeftButtonPressed);
        }
        viewer.Viewport.AddHandler(InputElement.PointerMovedEvent, Move, RoutingStrategies.Tunnel);
        void Up(object? _, PointerReleasedEventArgs e)
        {
                pointer = e.Pointer; mods = e.KeyModifiers;
            if (e.InitialPressMouseButton == MouseButton.Left) PointerUp(Pos(e));
        }
        viewer.Viewport.AddHandler(InputElement.PointerReleasedEvent, Up, RoutingStrategies.Tunnel);
        // Clearing lastPointer makes a later paste fall back to placing next to the selection; the
        // snap marker is cleared only when idle, since a running gesture still owns it.
        viewer.Viewport.PointerExited += (_, _) => { lastPointer = null; if (s is Idle && mark is { } gone) { mark = null; host.Redraw(gone.Page); } };
    }

    public bool DrawingPoly => s is Poly;
    private void ShowLink(LinkInfo? link)
    {
        var label = link?.Label;
        // An unchanged label returns early so moves over the same link don't reset the cursor and
        // hint; Pick clears hoverLink to force re-evaluation.
        if (label == hoverLink) return;
        hoverLink = label;
        if (Tool != "pan")
            viewer.Viewport.Cursor = label is not null ? Curs.Hand
                : Tool == "textselect" ? Curs.IBeam : null;
        host.Hint(label is not null ? label + (Tool == "select" ? " · Shift+click to select" : "")
                  : Hints.GetValueOrDefault(Tool, ""));
    }
    private void CaptureMouse() => pointer?.Capture(viewer.Viewport);
    private void ReleaseMouseCapture() => pointer?.Capture(null);

    /// <param name="preset">Kept only when the tool draws the preset's type, so a mismatched
    /// pairing lands here already demoted to a plain create.</param>
    public void SetTool(string t, ToolPreset? preset) { var p = preset is { } x && TypeOf(t) == x.Type ? x : null; Pick(t, p); }

    public void SetTool(string t) => Pick(t, null);
    private void Pick(string t, ToolPreset? preset)
    {
        Preset = preset;
        // Cancel runs while the old state is still current, so a text move is restored and its
        // page redrawn before the tool changes.
        Cancel();
        counting = null;     // a running count shouldn't go on into the next tool
        CutoutFor = null;
        Tool = t;
        if (t != "select") store.Select((string?)null);   // the selection belongs to the gesture, not the tab
        host.ToolChanged(t);
        hoverLink = null;    // re-evaluate the cursor and the hover label for the new tool
        host.Hint(Hints.GetValueOrDefault(t, ""));
        viewer.Viewport.Cursor = t == "select" ? null : t == "pan" ? Curs.Hand : t == "textselect" ? Curs.IBeam : Curs.Cross;
        // Fire-and-forget: ChooseImage checks the tool again after the picker returns.
        if (t == "image") _ = ChooseImage();     // pick the file first; placing it then gives the size
    }

    /// <summary>Image → Import as markup: jump straight to placing an already loaded picture.</summary>
    public void UsePicture((string Key, int W, int H) img) { givenImage = img; SetTool("image"); }

    /// <summary>Image tool: pick a file, then place it by dragging (proportions kept) or one click at
    /// its pixel size - paper printed with its dpi. The frame shows which page it lands on.</summary>
    private async Task ChooseImage()
    {
        pendingImage = null;
        // The given picture is used once; a later switch to the image tool opens the picker again.
        var given = givenImage;
        givenImage = null;
        var img = given ?? await host.PickImage();
        // The tool may have changed while the picker was awaited, so a late result is dropped.
        if (Tool != "image") return;     // user moved on while the picker was open
        if (img is null) { SetTool("select"); return; }
        pendingImage = img;
        host.Hint("Drag to place the image (proportions kept) or click to place it · Esc to cancel");
    }
    public void Cancel()
    {
        // Must run before s is replaced, because it needs the moving state's page.
        if (s is TextMoving tm) host.TextMove(tm.Pv.Info.Index, TextMovePhase.Cancel, new Pt(0, 0));  // restore, canonical
        // Captured before the reset so the page the gesture touched is still redrawn.
        var pv = PvOf(s);
        s = new Idle();
        mark = null;
        HideDyn?.Invoke();
        ReleaseMouseCapture();
        if (pv is not null) host.Redraw(pv.Info.Index);
    }
    private static PageView? PvOf(State st) => st switch { TextSel { Pv: var p } => p, TextMoving { Pv: var p } => p, Draw { Pv: var p } => p,
        Poly { Pv: var p } => p, CloudText { Pv: var p } => p, Move { Pv: var p } => p, Handle { Pv: var p } => p, BoxSel { Pv: var p } => p, _ => null };

    // ---- coordinates: page (CropBox, y-up) <-> screen --------------------

    private Point Pos(PointerEventArgs e) => e.GetPosition(viewer.Viewport);
    private double Zoom => viewer.Zoom;
    private static Pt Sub(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    private static Pt D(PageView pv, Pt p) => pv.Info.Matrix.Apply(p);
    private Pt PtOf(PageView pv, Point at, Pt? from = null)
    {
        var p = viewer.ToPage(pv, at);
        if (from is { } f && Mods().HasFlag(KeyModifiers.Shift)) p = Snap45(f, p);
        return p;
    }      // Shift: snap to 45°

    /// <summary>The visible markup under a screen point, item-level snap a click selects - a hover, so
    /// none of the select tool's side effects (that belongs to the full pointer path below).</summary>
    public (Markup M, string Item)? MarkupUnder(Point at)
        => viewer.PageAt(at) is { } pv ? MarkupAt(pv, at) : null;

    /// <summary>Which arrow of a multi-arrow markup the last pick aimed at; click order, null for older data.</summary>
    public int? PickedArrow(Markup m) => arrowPick is var (id, i) && id == m.Id ? i : null;

    /// <summary>Ctrl+V where the keyboard says: at the cursor if it is over the page, else next to
    /// the selection - or the in-place vertex when Vertices owns Ctrl+V.</summary>
    public void PasteAt(Point at, bool inPlace)
    {
        lastPointer = at;
        Paste(inPlace);
    }

    /// <summary>The pointer's live modifiers - the host menus build their items from the same source
    /// the chord resolver uses, so a Mac app modifier ⌃ can never leak into the document.</summary>
    public void NoteModifiers(KeyModifiers m) => mods = m;

    /// <summary>Ctrl maps to Cmd on macOS - Avalonia never does, and the app menu claims Cmd+C/V/G/Z/Y,
    /// which would otherwise kill the clipboard, grid and undo keys outright.</summary>
    private static KeyModifiers Normal(KeyModifiers m) =>
        OperatingSystem.IsMacOS() && m.HasFlag(KeyModifiers.Meta) ? m | KeyModifiers.Control : m;

    private Pt Spt(PageView pv, Point at, IReadOnlyList<Pt>? from = null, string? exclude = null)
    {
        var raw = viewer.ToPage(pv, at);
        // Tolerance in page units, e.g. 10 px at zoom 2 gives 5 units, so the snap reach stays
        // constant on screen.
        var tol = SnapPx / Zoom;
        // Alt turns off geometry snapping entirely, but a Shift angle lock still applies through
        // the fallback below.
        var sh = Mods().HasFlag(KeyModifiers.Alt);
        var angular = Mods().HasFlag(KeyModifiers.Shift) && from is not null;
        // Candidates are ordered by distance from the raw point, so lines[0] is always the lock
        // closest to the cursor.
        var lines = angular
            ? from!.Select(f => (From: f, To: Snap45(f, raw))).OrderBy(l => (l.To - raw).Length).ToList()
            : new();
        Snap? snap = null;
        // axis/angle lock first - a deliberate lock wins over nearby geometry; when the two
        // candidate directions meet (90° corner) the crossing is the more welcoming pick
        if (!sh)
        {
            // Takes the crossing of the two nearest locks only when it lies within tolerance of
            // the nearest one; otherwise the host's geometry snap gets that lock as its guide
            // line.
            if (lines.Count >= 2 && Crossing(lines[0], lines[1]) is { } x && (x - lines[0].To).Length <= tol)
                snap = new(x, SnapKind.Int, null);     // one vertex both ways
            else
                snap = host.Snap(pv.Info.Index, raw, tol, exclude, lines.Count > 0 ? lines[0] : null);
        }
        // Rewritten on every call, so the receiver marker disappears as soon as nothing snaps.
        mark = snap is null ? null : (pv.Info.Index, snap);
        // A geometry snap wins, then the nearest angle lock, then the raw point.
        return snap?.P ?? (lines.Count > 0 ? lines[0].To : raw);
    }

    /// <summary>Captured when the dimension options open, resolved once per gesture.</summary>
    private static List<Pt> LockFrom(Markup? m, string[] parts)
    {
        if (m is null) return [];
        var g = Kinds.Of(m.Type).Gesture;
        // A two-point line locks against the other end, so parts[1] must be 0 or 1; a non-numeric
        // part throws from int.Parse.
        if (parts[0] == "p" && g == Gesture.Poly)
        {
            if (m.Points.Count != 2) return [];
            return [m.Points[1 - int.Parse(parts[1])]];     // the other end of the selected segment
        }
        if (g != Gesture.Poly) return [];
        // A cutout reference is honoured only when its index is in range; its vertex index then
        // sits in parts[2].
        var hole = parts[0] == "c" && m.Cutouts is not null && int.Parse(parts[1]) < m.Cutouts.Count
            ? m.Cutouts[int.Parse(parts[1])] : null;
        var pts = parts[0] == "p" ? m.Points : hole;
        if (pts is null) return [];
        var i = int.Parse(parts[hole is null ? 1 : 2]);
        var n = pts.Count;
        // Holes are always closed rings; an outline is open only when its type's JSON name is in
        // OpenPoly.
        var closed = hole is not null || !OpenPoly.Contains(JsonSerializer.Serialize(m.Type, Json.Options).Trim('"'));
        // Closed rings wrap around for neighbours; an open end has only one neighbour.
        Pt? before = i > 0 ? pts[i - 1] : closed ? pts[^1] : null;
        Pt? after = i < n - 1 ? pts[i + 1] : closed ? pts[0] : null;
        // Drops neighbours that coincide with the vertex and duplicates, e.g. a two-point ring
        // whose both neighbours are the same point.
        return new[] { before, after }.OfType<Pt>().Where(q => q != pts[i]).Distinct().Select(q => q).ToList();
    }
    /// <summary>
    /// The preset's style applies only to its own type; every other type uses the per-type style.
    /// </summary>
    public MarkupStyle StyleOf(MarkupType type) => Preset?.Type == type ? Preset.Style : Styles[type];

    // ---- gestures ---------------------------------------------------------

    /// <summary>Stamp text to size the callout ghost and its commit by: the drafted preset's line
    /// while it still types stamps, else what the inspector already shows verbatim.</summary>
    private string? StampText => Preset?.Type == MarkupType.Stamp && Preset.Text is { Length: > 0 } t
        ? t : host.StampTitle;

    private Markup NewMarkup(MarkupType type, int page, List<Pt> points, Action<Markup>? extra = null)
    {
        var now = Iso.Now();
        // the drafted layer only while it is visible and unlocked - else it lands unfiled, as before
        var ly = store.Layer(Layer);
        var m = new Markup { Id = Model.Markups.NewId(), Page = page, Type = type, Points = points,
            Style = StyleOf(type).Clone(), Text = "", Comment = "",
            Subject = Preset?.Type == type ? Preset.Subject : Model.Markups.DefaultSubject(type),
            Author = host.Author, Created = now, Modified = now,
            Layer = ly is { Hidden: not true, Locked: not true } ? ly.Name : null };
        // Guards against a page index beyond the loaded pages before reading its matrix.
        if (Model.Markups.HasTextBox(type) && page < viewer.Pages.Count)
        {
            // new boxes start with their text running the page's way - a landscape rectangle
            // carrying a portrait label on a portrait page is always hand-fixed first; rot 0
            // (upright) leaves the box behind the text when the page is portrait
            m.Rot = TableKind.UprightTurn(viewer.Pages[page].Info.Matrix);
        }
        // Runs after the defaults, so callers can override any field set above.
        extra?.Invoke(m);
        return m;
    }

    /// <summary>A new table markup's grid, reading the page's way.</summary>
    private static void AddTable(Markup m) => m.Table = TableKind.NewTable(m.Rot ?? 0);

    /// <summary>A box with no width or no height (a bare click) is given w by h from its first corner.</summary>
    private static void Fit(Markup m, double w, double h)
    {
        if (m.Points.Count < 2) return;
        var (a, b) = (m.Points[0], m.Points[1]);
        if (Math.Abs(b.X - a.X) < 1e-9 || Math.Abs(b.Y - a.Y) < 1e-9) m.Points[1] = new Pt(a.X + w, a.Y - h);
    }

    /// <summary>Assign the next sequence number from the host - overlay tools apply only. The store stays agnostic:
    /// only callers with an overlay know those semantics, and a second assignment path would double-count.</summary>
    private void AddNew(Markup m)
    {
        // The sequence number is assigned before the store sees the markup, and only here.
        if (host.NextSeq(m.Type) is { } seq) m.Seq = seq;
        store.Add(m);
    }

    /// <summary>Moves a page point by a screen-space offset and maps it back to page units.</summary>
    private static Pt Offset(PageView pv, Pt p, double dx, double dy)
    {
        var sP = D(pv, p);
        return pv.Inv.Apply(new Pt(sP.X + dx, sP.Y + dy));
    }

    /// <summary>A click ("tip here") reads as the speech-pointer default; a drag is the author's own leader.</summary>
    private bool CalloutDragged(Pt tip, Pt at) => (at - tip).Length > 4 / Zoom;
    private List<Pt> CalloutPts(PageView pv, Pt tip, Pt at)
    {
        // An undragged callout gets a knee 40 px across and -60 px in screen y from the tip.
        var knee = CalloutDragged(tip, at) ? at : Offset(pv, tip, 40, -60);
        var sT = D(pv, tip);
        var sK = D(pv, knee);
        // The foot runs 150 px horizontally and 38 px vertically away from the tip's side of the
        // knee.
        return [tip, knee, Offset(pv, knee, sK.X < sT.X ? -150 : 150, sK.Y > sT.Y ? 38 : -38)];   // foot one text line beyond
    }
    /// <summary>Cloud Text's tail: tip, the cloud centre, then a foot laid flat one text line past the knee.</summary>
    private static List<Pt> CloudTextPts(PageView pv, List<Pt> cloud, Pt knee)
    {
        var b = Model.Markups.Bbox(cloud.Select(p => D(pv, p)));
        var sK = D(pv, knee);
        // Compared in screen coordinates, so the page's rotation doesn't flip which side counts as
        // above.
        var above = sK.Y < (b.Y0 + b.Y1) / 2;              // knee above the cloud → the text runs up and out
        var dy = above ? sK.Y - 30 : sK.Y + 30;
        var lift = above ? -26 : 26;
        // Point order is cloud vertices, then the two foot points, with the knee last.
        return [.. cloud, pv.Inv.Apply(new Pt(sK.X - 70, dy)), pv.Inv.Apply(new Pt(sK.X + 70, dy + lift)), knee];
    }

    /// <summary>Stamp callout drag: a drag hangs the pop-out at its end (initial size, corner ignored for now); a
    /// click differs from a tiny drag by nothing, a plain down-then-up - the fallback hangs below at one text width.</summary>
    private List<Pt> StampPts(PageView pv, Pt start, Pt cur)
    {
        if (CalloutDragged(start, cur)) return [start, cur];
        // A click sizes the pop-out from the stamp text's size, offset from the start point in
        // screen pixels.
        var (tw, th) = StampKind.StampSize(StampText);
        return [start, Offset(pv, start, tw, th)];
    }
}
