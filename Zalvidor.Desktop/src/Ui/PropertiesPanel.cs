/*
 * Builds and drives a side panel that edits either the selected markups or, with nothing selected,
 * the style the current drawing tool will use next. The constructor lays out labelled rows, Wire
 * attaches handlers that push edits through EditStyle or direct store updates, and Sync copies
 * model values back into the controls while the syncing flag stops those programmatic changes from
 * being taken as user edits. Tool styles, sequence settings and the default stamp title are
 * written to AppSettings as JSON under fixed keys. The static sequence settings are shared by
 * every panel and by NextSeq, which numbers new markups as they are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalvidor.Fonts;
using Zalvidor.Markups;
using Zalvidor.Model;

namespace Zalvidor.Desktop.Ui;

/// <summary>
/// The properties panel for the selected markups or the drawing tool's live
/// style. One-shot controls edit on change (buttons) or commit (text); sliders
/// coalesce into one history edit while dragging and commit once on release.
/// </summary>
public sealed partial class PropertiesPanel : ScrollViewer
{
    /// <summary>
    /// Parsing and formatting of stored numbers and dates use the invariant culture, so the values
    /// read the same on every locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The owning window; the store, the tool state, notices, the author name and several commands
    /// all come through it.
    /// </summary>
    private readonly MainWindow w;
    private MarkupStore Store => w.Store;
    private Interaction Tools => w.Tools;

    /// <summary>
    /// Every row and section is stacked in this panel, which is the scroll viewer's content.
    /// </summary>
    private readonly StackPanel body = new() { Margin = new Thickness(12, 8, 12, 16) };

    // ----- controls -----
    private readonly TextBlock title = new() { FontWeight = FontWeight.SemiBold, FontSize = 14, Margin = new Thickness(0, 2, 0, 10), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Stamp titles: the presets, the current title if it is custom, and a last "Custom…" entry
    /// tagged CustomStamp.
    /// </summary>
    private readonly ComboBox pStamp;
    /// <summary>
    /// pFill and pBoxFill are built with a "No fill" label; their empty value is stored as a null
    /// fill.
    /// </summary>
    private readonly ColorField pText, pStroke, pFill, pBoxFill;
    private readonly CheckBox pBorder, pFillOn;
    /// <summary>
    /// Each item's Tag holds the stored value (a dash name, a LineEnd or a line-height string),
    /// which Select matches and the handlers read back.
    /// </summary>
    private readonly ComboBox pDash, pEndStart, pEndEnd, pSpacing;
    private const string NotYet = " (Not in the WPF build yet)";
    /// <summary>
    /// Tag values and display names for the dash list; the two cloudy entries are only shown when
    /// every selected markup is a cloud.
    /// </summary>
    private static readonly (string Value, string Name)[] DashChoices =
    [
        ("solid", "Solid"), ("dashed", "Dashed"), ("hidden", "Hidden"), ("dotted", "Dotted"),
        ("dashdot", "Dash-dot"), ("center", "Center"), ("phantom", "Phantom"),
        ("cloudy1", "Cloudy"), ("cloudy2", "Cloudy extra"),
    ];
    /// <summary>
    /// One display name per LineEnd; the constructor looks up every enum value here, so a LineEnd
    /// without an entry would throw a KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<LineEnd, string> EndNames = new()
    {
        [LineEnd.None] = "None",
        [LineEnd.Square] = "Square",
        [LineEnd.Circle] = "Circle",
        [LineEnd.Diamond] = "Diamond",
        [LineEnd.OpenArrow] = "Open Arrow",
        [LineEnd.ClosedArrow] = "Closed Arrow",
        [LineEnd.Butt] = "Butt",
        [LineEnd.ROpenArrow] = "Open Arrow (reversed)",
        [LineEnd.RClosedArrow] = "Closed Arrow (reversed)",
        [LineEnd.Slash] = "Slash",
    };
    /// <summary>
    /// Scale boxes show an empty field for a factor of 1, read as Auto; pFont is created in the
    /// constructor.
    /// </summary>
    private readonly NumberBox pScaleStart = ScaleBox(), pScaleEnd = ScaleBox(), pSymScale = ScaleBox(), pFont;
    /// <summary>
    /// An editable font picker: the list is filled lazily by LoadFontList and the typed text is
    /// committed by CommitFace.
    /// </summary>
    private readonly ComboBox pFace;
    /// <summary>
    /// Stays empty until the first drop-down or focus, so the installed fonts are only enumerated
    /// when the picker is used.
    /// </summary>
    private IReadOnlyList<FontEntry> fontList = [];
    /// <summary>
    /// The entry for the standard font; choosing it, or leaving the box empty, stores a null font.
    /// </summary>
    private const string Helvetica = "Helvetica (standard)";
    private void LoadFontList()
    {   // the first open lists the installed fonts after Helvetica
        // Once a non-empty list is loaded this returns at once; if no fonts were found the list
        // stays empty, so the scan and the notice repeat on the next open.
        if (fontList.Count > 0) return;
        fontList = FontLook.List();
        // Clearing the items can disturb the editable text, so the typed or shown family is kept
        // and put back after the rebuild.
        var current = pFace.Text;
        pFace.Items.Clear();
        pFace.Items.Add(Helvetica);
        foreach (var f in fontList) pFace.Items.Add(f.Name);
        pFace.Text = current;
        if (fontList.Count == 0) w.Notice("No installed TrueType fonts were found");
    }
    private void CommitFace()
    {   // Enter or leaving the box commits the typed family
        // The name is matched case-insensitively against the loaded list; an empty box or the
        // Helvetica entry means the standard font and gives a null entry.
        var typed = (pFace.Text ?? "").Trim();
        var entry = typed.Length > 0 && typed != Helvetica
            ? fontList.FirstOrDefault(x => string.Equals(x.Name, typed, StringComparison.OrdinalIgnoreCase)) : null;
        // An unknown family is refused: the notice names it and Sync puts back the font the target
        // really has.
        if (typed.Length > 0 && typed != Helvetica && entry == null)
        {
            w.Notice("\"" + typed + "\" is not an installed TrueType font");
            Sync();
            return;
        }
        // The stored value is the entry's Ps name, or null for the standard font, so the same
        // family can be compared with TargetFontNow.
        var want = entry?.Ps;
        // Nothing is written when the font is unchanged, so repeated commits from closing the list
        // and then leaving the box add no history step.
        if (TargetFontNow() == want) return;
        EditStyle((s, type, _) => { if (HasText(type)) s.Font = want; }, final: true);
        Sync();
    }
    private string? TargetFontNow()
    {
        // Same target as TargetStyle: the first selected markup's style, else the current tool's
        // style, else null when no tool has a markup type.
        var m = Store.Selection.FirstOrDefault()?.Style
            ?? (Interaction.TypeOf(Tools.Tool) is { } t ? Tools.StyleOf(t) : null);
        return m?.Font;
    }
    private void ToggleStyle(bool bold)
    {   // the B / I buttons
        var s = TargetStyle();
        // The new state is the opposite of the first target's: Bold true turns it off, null or
        // false turns it on, so a mixed selection follows the first markup. Off is stored as null
        // rather than false.
        var on = (bold ? s?.Bold : s?.Italic) != true;
        EditStyle((x, type, _) =>
        {
            if (!HasText(type)) return;
            if (bold) x.Bold = on ? true : null;
            else x.Italic = on ? true : null;
        }, final: true);
        Sync();
    }
    /// <summary>
    /// Slider ranges and snap steps: width 0.5–10 pt in 0.5 steps, the opacities 0.1–1 in 0.05
    /// steps.
    /// </summary>
    private readonly Slider pWidth = SliderOf(0.5, 10, 0.5);
    private readonly Slider pOpacity = SliderOf(0.1, 1, 0.05);
    private readonly Slider pBoxOp = SliderOf(0.1, 1, 0.05);
    private readonly Slider pFillOp = SliderOf(0.1, 1, 0.05);
    /// <summary>
    /// Readouts beside each slider; BindSlider rewrites them on every value change, and Sync sets
    /// them from the model.
    /// </summary>
    private readonly TextBlock oWidth = Out();
    private readonly TextBlock oOpacity = Out();
    private readonly TextBlock oBoxOp = Out();
    private readonly TextBlock oFillOp = Out();
    private readonly ToggleButton pBold, pItalic;
    private readonly ToggleButton[] alignBtns;
    private readonly CheckBox pSeqOn;
    private readonly TextBox pSeqFmt;
    private readonly NumberBox pSeqNext;
    private readonly Button btnReset;
    /// <summary>
    /// Labels whose text Sync changes with the target types, for example "Border colour" or
    /// "Colour".
    /// </summary>
    private readonly TextBlock lblStroke = new(), lblFill = new(), lblDash = new();
    private readonly TextBlock lblWidth = new(), lblOpacity = new(), lblFont = new();

    // rows
    private readonly Control rowStamp, rowText, rowBorder, rowStroke, rowFill, rowDash, rowEndStart,
        rowEndEnd, rowScaleStart, rowScaleEnd, rowSymScale, rowWidth, rowOpacity, rowBoxFill, rowBoxOp,
        rowFillOp, rowFace, rowFont, rowTStyle, rowSpacing, rowSeq;
    /// <summary>
    /// Holds everything that only applies to existing markups; Sync hides it whenever nothing is
    /// selected.
    /// </summary>
    private readonly StackPanel markupPart = new();
    private readonly ComboBox pStatus, pLayer;
    private readonly CheckBox pLocked;
    private readonly Button[] orderBtns;
    private readonly TextBox pSeq, pSubject, pComment;
    private readonly Button btnAddArrow, btnRemoveArrow;
    private readonly NumberBox pDepth;
    private readonly TextBlock depthUnit;
    private readonly Button btnAddCutout, btnRemoveCutout, btnViewport;
    private readonly TextBlock meta;
    private readonly TextBlock replyHead;
    private readonly StackPanel replyList;
    private readonly TextBox pReply;
    private readonly Button btnReply, btnChestSave, btnDelete;
    private readonly Control rowLayer, rowNumber, rowSubject, rowComment, calloutArrows, areaExtra, repliesBox;
    /// <summary>
    /// True while Sync writes into the controls; EditStyle and several selection handlers return at
    /// once while it is set, so filling the controls never writes back into the model.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// The Tag of the "Custom…" stamp entry, chosen so it cannot be confused with a stamp title.
    /// </summary>
    private const string CustomStamp = "__custom__";

    /// <summary>
    /// Fixed width shared by the number boxes.
    /// </summary>
    private const double NumWidth = 110;
    // A scale box: empty reads Auto.
    private static NumberBox ScaleBox()
        => new NumberBox(0.1, 10, 0.1, "Auto", false) { Width = NumWidth, EmptyStart = 1.0 }.Tip("Empty: Auto");

    /// <summary>
    /// Builds every row in display order, then wires the handlers, then syncs; the handlers must
    /// exist before Sync and the syncing flag keeps that first fill from producing edits.
    /// </summary>
    public PropertiesPanel(MainWindow w)
    {
        this.w = w;
        // Only vertical scrolling; with horizontal scrolling disabled the rows are measured to the
        // panel's width, so wrapping labels and stretched controls fit.
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        Content = body;

        pStamp = Combo();
        pFont = new NumberBox(4, 1000, 1, null, false) { Width = NumWidth };
        pText = new ColorField(null);
        pStroke = new ColorField(null);
        pFill = new ColorField("No fill");
        pBoxFill = new ColorField("No fill");
        pBorder = new CheckBox { MinWidth = 0 };
        pFillOn = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), MinWidth = 0 };
        pDash = Combo();
        pEndStart = Combo();
        pEndEnd = Combo();
        pSpacing = Combo();
        pFace = new ComboBox { IsEditable = true };
        pFace.IsTextSearchEnabled = true;
        // Each dash item shows a small line drawn in its own pattern next to its name.
        foreach (var (value, name) in DashChoices)
        {
            pDash.Items.Add(new ComboBoxItem { Content = DashPicture(value, name), Tag = value });
        }
        // Both end lists get every LineEnd in enum order, tagged with the enum value itself.
        foreach (var v in Enum.GetValues<LineEnd>())
        {
            pEndStart.Items.Add(new ComboBoxItem { Content = EndNames[v], Tag = v });
            pEndEnd.Items.Add(new ComboBoxItem { Content = EndNames[v], Tag = v });
        }
        // Line spacing tags are strings parsed with the invariant culture on change; Sync looks
        // them up with the style's line height formatted by Js, so the two must produce the same
        // text.
        foreach (var (value, name) in new[] { ("1", "Single"), ("1.5", "1.5 lines"), ("2", "Double") })
        {
            pSpacing.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        }

        pBold = Seg("B", "Bold (Helvetica)");
        pItalic = Seg("I", "Italic (Helvetica)");
        pBold.FontWeight = FontWeight.Bold;
        pItalic.FontStyle = FontStyle.Italic;
        // The three alignment buttons must stay in this order: their index is cast to TextAlign
        // both when syncing and when wiring.
        alignBtns =
        [
            Seg(Glyph("M2 3h12M2 6.5h8M2 10h12M2 13.5h8"), "Align left"),
            Seg(Glyph("M2 3h12M4 6.5h8M2 10h12M4 13.5h8"), "Centre"),
            Seg(Glyph("M2 3h12M6 6.5h8M2 10h12M6 13.5h8"), "Align right"),
        ];
        pSeqOn = new CheckBox { VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 }
            .Tip("Number each new markup of this tool");
        pSeqFmt = new TextBox { Width = 64, MaxLength = 30, Margin = new Thickness(6, 0, 6, 0) }
            .Tip("Format: # marks the number (### = 001); without #, the number is added at the end");
        // Accepts any non-negative int as the next sequence number.
        pSeqNext = new NumberBox(0, 2147483647, 1, null, true) { Width = 64 }.Tip("Next number");
        btnReset = Secondary("Reset format", "Back to this tool's original format");

        body.Children.Add(title);
        rowStamp = Add("Stamp", pStamp);
        rowText = Add("Font colour", pText);
        rowBorder = Add("Border", pBorder);
        rowStroke = Add(lblStroke, pStroke);
        // The fill row pairs an on/off check box with the colour; turning the fill off stores a
        // null fill.
        rowFill = Add(lblFill, new StackPanel { Orientation = Orientation.Horizontal, Children = { pFillOn, pFill } });
        rowDash = Add(lblDash, pDash);
        rowEndStart = Add("Start", pEndStart, "How the line starts (where you first clicked)");
        rowEndEnd = Add("End", pEndEnd, "How the line ends");
        rowScaleStart = Add("Start scale", pScaleStart, "Size of the start's ending, times its usual size (empty: Auto, in proportion to the line width)");
        rowScaleEnd = Add("End scale", pScaleEnd, "Size of the end's ending, times its usual size (empty: Auto)");
        rowSymScale = Add("Symbol scale", pSymScale, "Size of the symbol, times its usual size (empty: Auto)");
        rowWidth = Add(lblWidth, SliderRow(pWidth, oWidth));
        rowOpacity = Add(lblOpacity, SliderRow(pOpacity, oOpacity));
        rowBoxFill = Add("Text box fill", pBoxFill, "The text box's own background (the cloud keeps its fill)");
        rowBoxOp = Add("Text box fill opacity", SliderRow(pBoxOp, oBoxOp),
            "How see-through the text box's fill is (its text and border stay solid)");
        rowFillOp = Add("Fill opacity", SliderRow(pFillOp, oFillOp),
            "How see-through the fill is (the line keeps its opacity)");
        // Starts on the standard font before any style is known; Sync replaces it once a target
        // exists.
        pFace.Text = Helvetica;
        rowFace = Add("Font", pFace, "Installed TrueType fonts (Helvetica: the PDF's standard font)");
        rowFont = Add(lblFont, pFont);
        var style = new StackPanel { Orientation = Orientation.Horizontal };
        style.Children.Add(pBold);
        style.Children.Add(pItalic);
        style.Children.Add(new Avalonia.Controls.Border { Width = 8 });
        foreach (var b in alignBtns) style.Children.Add(b);
        rowTStyle = Add("Text", style);
        rowSpacing = Add("Line spacing", pSpacing);
        rowSeq = Add("Sequence", new StackPanel { Orientation = Orientation.Horizontal, Children = { pSeqOn, pSeqFmt, pSeqNext } });
        btnReset.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(btnReset);

        // The markup-only section comes after all style rows, so a selection shows the style part
        // first.
        body.Children.Add(markupPart);

        markupPart.Margin = new Thickness(0, 14, 0, 0);
        pStatus = Combo();
        // A "None" status with an empty Tag comes first; the other entries use the enum names as
        // both text and Tag.
        pStatus.Items.Add(new ComboBoxItem { Content = "None", Tag = "" });
        foreach (var v in Enum.GetValues<ReviewStatus>())
            pStatus.Items.Add(new ComboBoxItem { Content = v.ToString(), Tag = v.ToString() });
        AddTo(markupPart, "Status", pStatus);
        pLocked = new CheckBox { IsThreeState = false, MinWidth = 0 }
            .Tip("A locked markup can't be moved, resized, restyled or deleted");
        AddTo(markupPart, "Locked", pLocked);
        pLayer = Combo();
        rowLayer = AddTo(markupPart, "Layer", pLayer);
        var order = new StackPanel { Orientation = Orientation.Horizontal };
        // One button per StackMove value, each with its own icon, a tooltip from Stacking.Names
        // and Stacking.Keys, and a click that rearranges the selection.
        orderBtns = Enum.GetValues<StackMove>().Select(a =>
        {
            var b = new Button
            {
                Content = Glyph(a switch
                {
                    StackMove.Front => "M3 2.5h10M8 14V5.5M4.5 9 8 5.5 11.5 9",
                    StackMove.Forward => "M8 13.5V3M4.5 6.5 8 3l3.5 3.5",
                    StackMove.Backward => "M8 2.5V13M4.5 9.5 8 13l3.5-3.5",
                    _ => "M3 13.5h10M8 2v8.5M4.5 7 8 10.5 11.5 7",
                }),
                Tag = a,
                Width = 30,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            }.Tip(Stacking.Names[a] + " (" + Stacking.Keys[a] + ")");
            b.Click += (_, _) => w.ArrangeSelection(a);
            order.Children.Add(b);
            return b;
        }).ToArray();
        AddTo(markupPart, "Order", order);
        pSeq = new TextBox { MaxLength = 40 }.Tip("Sequence number, shown in a tag on the markup");
        rowNumber = AddTo(markupPart, "Number", pSeq);
        pSubject = new TextBox();
        rowSubject = AddTo(markupPart, "Subject", pSubject);
        pComment = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 54 };
        rowComment = AddTo(markupPart, "Comment", pComment);
        btnAddArrow = Secondary("+ Arrow", "Adds an arrow beside the last one; drag its tip into place");
        btnRemoveArrow = Secondary("− Arrow", "Remove the arrow you clicked (highlighted); with none clicked, the most recently added one");
        calloutArrows = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4), Children = { btnAddArrow, btnRemoveArrow } };
        btnAddArrow.Margin = new Thickness(0, 0, 6, 0);
        markupPart.Children.Add(calloutArrows);
        // The depth is edited in the scale's unit and has no upper bound; an empty box reads None.
        pDepth = new NumberBox(0, double.PositiveInfinity, 1, "None", false) { Width = NumWidth }.Tip("Thickness or depth: the area then also shows its volume");
        depthUnit = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        var area = new StackPanel();
        AddTo(area, "Depth", new StackPanel { Orientation = Orientation.Horizontal, Children = { pDepth, depthUnit } });
        btnAddCutout = Secondary("+ Cut-out", "Draw an opening inside this area");
        btnRemoveCutout = Secondary("− Cut-out", "Remove the most recently added cut-out");
        btnAddCutout.Margin = new Thickness(0, 0, 6, 0);
        area.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4), Children = { btnAddCutout, btnRemoveCutout } });
        areaExtra = area;
        markupPart.Children.Add(areaExtra);
        btnViewport = Secondary("Viewport name and scale…", "This viewport's name and scale");
        btnViewport.Margin = new Thickness(0, 4, 0, 4);
        btnViewport.HorizontalAlignment = HorizontalAlignment.Left;
        markupPart.Children.Add(btnViewport);
        meta = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        markupPart.Children.Add(meta);
        replyHead = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 4) };
        replyList = new StackPanel();
        pReply = new TextBox { AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 40 }
            .Tip("Write a reply… (Ctrl+Enter)");
        btnReply = Secondary("Reply", "");
        btnReply.Margin = new Thickness(0, 4, 0, 0);
        btnReply.HorizontalAlignment = HorizontalAlignment.Left;
        // Heading, the rendered replies, the reply box and the send button, shown together only
        // for a single selected markup.
        repliesBox = new StackPanel { Children = { replyHead, replyList, pReply, btnReply } };
        markupPart.Children.Add(repliesBox);
        btnChestSave = Secondary("Add to My Tools", "Save this markup's tool and format in My Tools");
        btnChestSave.Margin = new Thickness(0, 12, 0, 0);
        btnChestSave.Click += (_, _) => w.Chest.AddSelection();
        markupPart.Children.Add(btnChestSave);
        btnDelete = new Button { Content = "Delete markup", Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 5), Foreground = Brushes.White };
        btnDelete.Template = SideKit.FlatButton();
        btnDelete.Background = Res.Danger;
        pComment.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        markupPart.Children.Add(btnDelete);

        Wire();
        Sync();
    }

    /// <summary>
    /// Makes this subclass use the theme and styles of ScrollViewer, since Avalonia keys a
    /// control's styling by type.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);

    // ----- construction helpers -----
    private static ComboBox Combo() => new() { MinWidth = 150, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// IsSnapToTickEnabled with TickFrequency equal to the step snaps every value, dragged or
    /// typed, to a multiple of the step.
    /// </summary>
    private static Slider SliderOf(double min, double max, double step) => new()
    {
        Minimum = min,
        Maximum = max,
        SmallChange = step,
        LargeChange = step,
        TickFrequency = step,
        IsSnapToTickEnabled = true,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static TextBlock Out() => new() { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 38, TextAlignment = Avalonia.Media.TextAlignment.Right };

    private static Avalonia.Controls.DockPanel SliderRow(Slider s, TextBlock o)
    {
        // The readout is docked right first so the slider, added last, fills the remaining width.
        var p = new Avalonia.Controls.DockPanel { LastChildFill = true };
        Avalonia.Controls.DockPanel.SetDock(o, Dock.Right);
        p.Children.Add(o);
        p.Children.Add(s);
        return p;
    }

    /// <summary>
    /// Builds a 16×16 stroked icon from SVG path data, used by the alignment and order buttons.
    /// </summary>
    private static Avalonia.Controls.Shapes.Path Glyph(string d) => new()
    {
        Data = Avalonia.Media.Geometry.Parse(d),
        Width = 16,
        Height = 16,
        StrokeThickness = 1.4,
        StrokeLineCap = Avalonia.Media.PenLineCap.Round,
        Stroke = Res.Ink,
    };

    private static ToggleButton Seg(object content, string tip)
        => new ToggleButton { Content = content, Width = 26, Height = 24, Margin = new Thickness(0, 0, 1, 0), Padding = new Thickness(1), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center }.Tip(tip);

    /// <summary>
    /// The tooltip is only set when non-empty; the Reply button passes an empty one.
    /// </summary>
    private static Button Secondary(string text, string tip)
    {
        var b = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left }.Cls("secondary");
        if (tip.Length > 0) b.Tip(tip);
        return b;
    }

    /// <summary>Label + control row. Returns the row so callers can hide it.</summary>
    private Control Add(object label, Control control, string? tip = null)
        => AddTo(body, label, control, tip);

    /// <summary>
    /// Lays out a two-column grid with a fixed 104-pixel label column. A label given as a TextBlock
    /// is used as is so Sync can change its text later; any other label must be a string or the
    /// cast throws. The grid is returned so callers can show or hide the whole row.
    /// </summary>
    private static Control AddTo(Panel to, object label, Control control, string? tip = null)
    {
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lbl = label as TextBlock ?? new TextBlock { Text = (string)label };
        lbl.VerticalAlignment = VerticalAlignment.Center;
        lbl.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        grid.Children.Add(lbl);
        Grid.SetColumn(control, 1);
        // A slider or a text box without a fixed width fills its column; a
        // combo keeps its natural width.
        control.HorizontalAlignment = control is TextBox && double.IsNaN(control.Width)
            || control is Slider ? HorizontalAlignment.Stretch : control.HorizontalAlignment;
        grid.Children.Add(control);
        if (tip != null)
        {
            grid.Tip(tip);
        }

        to.Children.Add(grid);
        return grid;
    }

    /// <summary>
    /// Avalonia's StrokeDashArray is in multiples of the stroke thickness, so the pattern built for
    /// a 1.5-wide line is divided by 1.5 to get back to units. Solid lines keep no dash array,
    /// names that don't parse as a LineStyle stay solid, and the cloudy entries show only their
    /// name with no line.
    /// </summary>
    private static Control DashPicture(string v, string name)
    {
        var line = new Avalonia.Controls.Shapes.Line { StartPoint = new Avalonia.Point(0, 6), EndPoint = new Avalonia.Point(40, 6), Stroke = Res.Ink, StrokeThickness = 1.5, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        if (v != "solid" && !v.StartsWith("cloudy") && Enum.TryParse<LineStyle>(v, true, out var style))
        {
            line.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double>(Model.Markups.DashPattern(style, 1.5).Select(x => x / 1.5));
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (!v.StartsWith("cloudy"))
        {
            row.Children.Add(line);
        }

        row.Children.Add(new TextBlock { Text = name });
        return row;
    }

    // ----- target resolution, edits, persistence -----
    private List<MarkupType?> TargetTypes()
        => Store.Selection.Count > 0 ? Store.Selection.Select(m => (MarkupType?)m.Type).Distinct().ToList() : [Interaction.TypeOf(Tools.Tool)];

    /// <summary>
    /// With a selection, the style shown is the first selected markup's; the others may differ and
    /// are only touched when an edit is applied.
    /// </summary>
    private MarkupStyle? TargetStyle()
    {
        var sel = Store.Selection;
        if (sel.Count > 0)
        {
            return sel[0].Style;
        }

        return Interaction.TypeOf(Tools.Tool) is { } t ? Tools.StyleOf(t) : null;
    }

    /// <summary>
    /// A style edit: the style to change, the markup type it belongs to, and the markup itself, or
    /// null when a tool's style is edited.
    /// </summary>
    private delegate void StyleFn(MarkupStyle s, MarkupType type, Markup? m);

    /// <summary>
    /// The ids of the markups the last non-final edit went to, joined by "|"; while it matches,
    /// further edits merge into the same history step.
    /// </summary>
    private string? styleEditId;

    /// Applies a style edit to the selection or the tool. Continuous controls
    /// pass final:false (coalesces into one history edit while dragging).
    private void EditStyle(StyleFn fn, bool final)
    {
        // Edits raised while Sync fills the controls are dropped here.
        if (syncing)
        {
            return;
        }

        var sel = Store.Selection;
        var unlocked = sel.Where(m => !Store.IsLocked(m)).Select(m => m.Id).ToList();
        // If every selected markup is locked nothing changes, not even the tool's style, and
        // nothing is saved.
        if (sel.Count > 0 && unlocked.Count == 0)
        {
            return;   // locked markups are immutable
        }

        // Each edit with a different set of unlocked markups, or the first after a final one,
        // starts a new history checkpoint. A drag traces as: first move, ids "a|b" differ from
        // null so a checkpoint is made and styleEditId becomes "a|b"; later moves merge; the final
        // release merges and resets to null, so the next edit starts a fresh step.
        if (unlocked.Count > 0)
        {
            var edit = string.Join("|", unlocked);
            Store.UpdateMany(unlocked, x => fn(x.Style, x.Type, x), checkpoint: styleEditId != edit);
            styleEditId = final ? null : edit;
            // Each unlocked type in the selection also gets the edit applied to the tool's own
            // style, with a null markup, so the next markup drawn with that tool matches.
            foreach (var t in sel.Where(m => !Store.IsLocked(m)).Select(m => m.Type).Distinct())
            {
                fn(Tools.Styles[t], t, null);   // keep the tool's personal style in step with the edit
            }
        }
        else if (Interaction.TypeOf(Tools.Tool) is { } tt)
        {
            fn(Tools.StyleOf(tt), tt, null);
            Sync();
        }

        // Only final edits are saved, so a drag writes the settings once, on release.
        if (final)
        {
            SaveToolStyles();
            if (Tools.Preset != null && sel.Count == 0)
            {
                ToolChest.Save();   // a selected chest tool keeps its saved format in step
            }
        }
    }

    private const string StylesKey = "pmk.toolStyles";

    /// <summary>
    /// Saves every tool style as one JSON object keyed by the type's Json.Name.
    /// </summary>
    private void SaveToolStyles()
    {
        AppSettings.Set(StylesKey, JsonSerializer.Serialize(
            Tools.Styles.ToDictionary(kv => Json.Name(kv.Key), kv => kv.Value), Json.Options));
    }

    /// <summary>
    /// Reads the saved tool styles back into tools.Styles. A missing key leaves the defaults. Each
    /// known type is only replaced when its entry is a JSON object, and the style is rebuilt
    /// through Sanitize.Style. Unreadable JSON is ignored; any types already replaced before a
    /// failure keep their loaded styles.
    /// </summary>
    public static void LoadToolStyles(Interaction tools)
    {
        try
        {
            var json = AppSettings.Get(StylesKey);
            if (json == null)
            {
                return;
            }

            using var doc = JsonDocument.Parse(json);
            foreach (var t in Enum.GetValues<MarkupType>())
            {
                if (doc.RootElement.TryGetProperty(Json.Name(t), out var e) && e.ValueKind == JsonValueKind.Object)
                {
                    tools.Styles[t] = Sanitize.Style(e, t);
                }
            }
        }
        catch
        {
        }
    }

    // ----- sequences -----
    private sealed record SeqSetting(bool On, string Fmt, int Next);
    /// <summary>
    /// Loaded once on first use through Seqs and shared by every panel instance.
    /// </summary>
    private static Dictionary<MarkupType, SeqSetting>? seqs;
    private const string SeqKey = "pmk.sequences";
    /// <summary>
    /// Types that can carry a sequence number: all types except the enum ranges from Highlight to
    /// Strikeout and from Count to Table, so the order of MarkupType members decides membership.
    /// </summary>
    private static readonly HashSet<MarkupType> SeqTypes = Enum.GetValues<MarkupType>().Where(t =>
        t is not ((>= MarkupType.Highlight and <= MarkupType.Strikeout)
            or (>= MarkupType.Count and <= MarkupType.Table))).ToHashSet();

    private static Dictionary<MarkupType, SeqSetting> Seqs
    {
        get
        {
            // Each entry is checked separately: "on" counts only as JSON true, a format is trimmed
            // and capped at 30 characters with "#" for a missing or blank one, and a next number
            // must be a non-negative Int32, else 1. Types outside SeqTypes are never read.
            if (seqs != null) return seqs;
            seqs = new Dictionary<MarkupType, SeqSetting>();
            try
            {
                var json = AppSettings.Get(SeqKey);
                if (json != null)
                {
                    using var doc = JsonDocument.Parse(json);
                    foreach (var t in SeqTypes)
                    {
                        if (doc.RootElement.TryGetProperty(Json.Name(t), out var e)
                            && e.ValueKind == JsonValueKind.Object)
                        {
                            var on = e.TryGetProperty("on", out var v) && v.ValueKind == JsonValueKind.True;
                            var fmt = e.TryGetProperty("fmt", out v) && v.ValueKind == JsonValueKind.String
                                && v.GetString()!.Trim().Length > 0 ? v.GetString()!.Trim()[..Math.Min(30, v.GetString()!.Trim().Length)] : "#";
                            var next = e.TryGetProperty("next", out v) && v.TryGetInt32(out var n) && n >= 0 ? n : 1;
                            seqs[t] = new SeqSetting(on, fmt, next);
                        }
                    }
                }
            }
            catch
            {
                // Any read or parse failure leaves no settings at all, rather than some of them.
                seqs = new();
            }

            return seqs;
        }
    }

    /// <summary>
    /// Types never saved default to off, the format "#", next number 1.
    /// </summary>
    private static SeqSetting SeqOf(MarkupType t) => Seqs.GetValueOrDefault(t) ?? new SeqSetting(false, "#", 1);

    private static void SaveSeqs() => AppSettings.Set(SeqKey,
        JsonSerializer.Serialize(Seqs.ToDictionary(kv => Json.Name(kv.Key), kv => new { on = kv.Value.On, fmt = kv.Value.Fmt, next = kv.Value.Next })));

    [GeneratedRegex("#+")]
    private static partial Regex Hashes();

    /// <summary>Applies the format: the # run is the zero-padded number
    /// (### = 001); without #, the number is added at the end.</summary>
    private static string SeqLabel(string fmt, int n)
    {
        var m = Hashes().Match(fmt);
        return m == null || !m.Success
            ? fmt + n
            : fmt[..m.Index] + n.ToString().PadLeft(m.Length, '0') + fmt[(m.Index + m.Length)..];
    }

    /// <summary>
    /// Builds an anchored pattern from the format with the # run replaced by a digit group of any
    /// length, and returns that number, or NaN when the label doesn't fit. With "A-###", "A-0042"
    /// gives 42 and "B-7" gives NaN.
    /// </summary>
    private static double SeqNumber(string fmt, string label)
    {
        var m = Hashes().Match(fmt);
        var pattern = m.Success
            ? "^" + Regex.Escape(fmt[..m.Index]) + "([0-9]+)" + Regex.Escape(fmt[(m.Index + m.Length)..]) + "$"
            : "^" + Regex.Escape(fmt) + "([0-9]+)$";
        var hit = Regex.Match(label, pattern);
        return hit.Success && double.TryParse(hit.Groups[1].Value, Inv, out var n) ? n : double.NaN;
    }

    /// <summary>The next label of the tool's sequence: one past the highest
    /// number the document already uses with this format, or the stored next
    /// number if that is higher.</summary>
    public static string? NextSeq(MarkupStore store, MarkupType type)
    {
        // Returns null when the type has no saved setting or numbering is off, so no number is
        // assigned.
        if (!Seqs.TryGetValue(type, out var s) || !s.On) return null;
        var highest = 0d;
        foreach (var m in store.Markups)
        {
            // NaN compares false, so labels in another format, or markups without a number, never
            // raise the highest value.
            var n = m.Seq != null ? SeqNumber(s.Fmt, m.Seq) : double.NaN;
            if (n > highest) highest = n;
        }

        // With a stored next of 5 and 9 the highest used, the label gets 10 and the stored next
        // becomes 11. Calling this both reserves the number and saves the settings.
        var next = (int)Math.Max(s.Next, highest + 1);
        Seqs[type] = s with { Next = next + 1 };   // the next placement moves past it
        SaveSeqs();
        return SeqLabel(s.Fmt, next);
    }

    // ----- stamps -----
    private const string StampKey = "pmk.stampTitle";

    public static string StampTitle
    {
        // An empty or missing saved title falls back to the first preset's label.
        get => AppSettings.Get(StampKey) is { Length: > 0 } t ? t : Markups.StampKind.Stamps[0].Label;
        set => AppSettings.Set(StampKey, value);
    }

    private void SyncStampSelect(string current)
    {
        // A title that is not a preset is appended, so a custom title can still be shown as the
        // current choice.
        var presets = Markups.StampKind.Stamps.Select(x => x.Label).ToList();
        if (current.Length > 0 && !presets.Contains(current))
        {
            presets.Add(current);
        }

        pStamp.Items.Clear();
        foreach (var t in presets)
        {
            pStamp.Items.Add(new ComboBoxItem { Content = t, Tag = t });
        }

        pStamp.Items.Add(new ComboBoxItem { Content = "Custom…", Tag = CustomStamp });
        // IndexOf gives -1 when the title is empty, which leaves the list with no selection.
        pStamp.SelectedIndex = presets.IndexOf(current);
    }

    /// <summary>Sets the title (and a preset's colour) of the given unlocked stamps.</summary>
    public void ApplyStampTo(string title, IReadOnlyCollection<string> ids)
    {
        // Stamps holds values, so a title that matches no preset gives the default, whose Label is
        // null. Custom titles then keep their colour.
        var preset = Markups.StampKind.Stamps.FirstOrDefault(x => x.Label == title);
        var targets = ids.Where(id =>
        {
            var s = Store.Get(id);
            return s is { Type: MarkupType.Stamp } && !Store.IsLocked(s);
        });
        Store.UpdateMany(targets.ToList(), m =>
        {
            m.Text = title;
            if (preset.Label != null)
            {
                m.Style.Stroke = preset.Color;
            }
        }, checkpoint: true);
        Sync();
    }

    private void ApplyStamp(string title)
    {
        var preset = Markups.StampKind.Stamps.FirstOrDefault(x => x.Label == title);   // custom titles keep their colour
        // The title goes to one of three places: the unlocked stamps in the selection, else a
        // selected My Tools stamp preset, which is then saved, else the stamp tool's default title
        // and, for a preset title, its saved colour.
        if (Store.Selection.Count > 0)
        {
            var stamps = Store.Selection.Where(m => m.Type == MarkupType.Stamp && !Store.IsLocked(m)).Select(m => m.Id).ToList();
            Store.UpdateMany(stamps, m =>
            {
                m.Text = title;
                if (preset.Label != null)
                {
                    m.Style.Stroke = preset.Color;
                }
            }, checkpoint: true);
        }
        else if (Tools.Preset is { Type: MarkupType.Stamp } t)
        {
            t.Text = title;
            if (preset.Label != null)
            {
                t.Style.Stroke = preset.Color;
            }

            ToolChest.Save();
        }
        else
        {
            StampTitle = title;
            if (preset.Label != null)
            {
                Tools.Styles[MarkupType.Stamp].Stroke = preset.Color;
                SaveToolStyles();
            }
        }

        Sync();
    }

    // ----- sync: pull model values into the controls -----
    private static void Show(Control e, bool on) => e.IsVisible = on;

    /// <summary>
    /// Rounds half up to a whole percent: 0.555 gives floor(55.5 + 0.5) = 56, shown as "56%".
    /// </summary>
    private static string Pct(double v) => $"{Math.Floor(v * 100 + 0.5)}%";
    private static string Factor(double k) => k != 1 ? k.Js() : "";   // empty means Auto
    /// <summary>
    /// A text box the user is typing in keeps its text, so a sync triggered by other changes
    /// doesn't overwrite an edit in progress.
    /// </summary>
    private static void SetText(TextBox t, string v) { if (!t.IsKeyboardFocusWithin) t.Text = v; }
    private static void SetText(NumberBox t, string v) => t.Show(NumberBox.Parse(v));

    /// <summary>
    /// Tags are compared with Equals, so string tags match by value and enum tags by enum value;
    /// with no match the selection is cleared rather than left on a stale item.
    /// </summary>
    private static void Select(ComboBox c, object tag)
    {
        foreach (var item in c.Items.OfType<ComboBoxItem>())
        {
            if (Equals(item.Tag, tag))
            {
                c.SelectedItem = item;
                return;
            }
        }

        c.SelectedIndex = -1;
    }

    /// <summary>
    /// The flag is reset in finally, so an exception inside SyncNow can't leave every later edit
    /// ignored.
    /// </summary>
    public void Sync() { syncing = true; try { SyncNow(); } finally { syncing = false; } }

    private void SyncNow()
    {
        var sel = Store.Selected;
        var selection = Store.Selection;
        var n = selection.Count;
        var style = TargetStyle();
        // Title: one markup shows its subject, page (counted from 1) and lock; several show a
        // count; a My Tools preset shows its name; a tool shows its defaults; otherwise a prompt.
        title.Text = sel != null ? $"{sel.Subject} · page {sel.Page + 1}{(Store.IsLocked(sel) ? " · locked" : "")}" : n > 1 ? $"{n} markups selected" : Tools.Preset is { } preset ? $"My Tools: {preset.Name}" : style != null && Interaction.TypeOf(Tools.Tool) is { } t2 ? Model.Markups.DefaultSubject(t2) + " defaults" : "Select a markup or a drawing tool";

        var targetType = Interaction.TypeOf(Tools.Tool);
        // True when a selection exists and every markup in it is locked; the style controls, order
        // buttons and delete button are then disabled.
        var multi = n > 0 && selection.All(Store.IsLocked);
        foreach (var c in new Control[]
        {
            pStroke, pFillOn, pFill, pWidth, pOpacity, pFillOp, pBoxFill, pBoxOp, pFont, pText, pBorder, pDash,
            pBold, pItalic, pSpacing, pStamp,
        }.Concat(alignBtns))
        {
            c.IsEnabled = style != null && !multi;
        }

        // The row flags below require every target type to qualify. With no selection and no
        // markup tool, types is a single null and every flag is false.
        var types = TargetTypes();
        var infos = types.Select(t => t == null ? null : Model.Markups.Info(t.Value)).ToList();
        var allText = infos.All(i => i?.TextBox == true);
        var allBorder = infos.All(i => i?.Border == BorderKind.Optional);
        var allStrokeBorder = infos.All(i => i?.StrokeIsBorder == true && i.Border == BorderKind.Optional);
        var anyStrokeBorder = infos.All(i => i?.StrokeIsBorder == true);

        Show(rowText, allText);
        Show(rowFace, allText);
        Show(rowTStyle, allText);
        Show(rowSpacing, allText);
        var hasDash = types.All(t => t != null && Model.Markups.LineStyleTypes.Contains(t.Value));
        Show(rowDash, allText || hasDash);
        var allStamp = types.All(t => t.GetValueOrDefault() == MarkupType.Stamp);
        Show(rowStamp, allStamp);
        if (allStamp)
        {
            // A selected stamp's title, else the chest preset's, else the tool's.
            var ptitle = sel?.Type == MarkupType.Stamp ? sel.Text
                : n == 0 && Tools.Preset is { Type: MarkupType.Stamp } ptell && ptell.Text is { Length: > 0 } pit ? pit
                : n == 0 ? StampTitle : "";
            SyncStampSelect(ptitle);
        }
        Show(rowBorder, allBorder);
        var allOpacityOnly = infos.All(i => i?.OpacityOnly == true);
        Show(rowStroke, !allOpacityOnly);
        Show(rowWidth, !allOpacityOnly);
        Show(rowFill, !allOpacityOnly);
        Show(rowFillOp, types.All(t => t != null && Model.Markups.FillOpacityTypes.Contains(t.Value)));
        var allCloud = types.All(t => t.GetValueOrDefault() == MarkupType.CloudCallout);
        Show(rowBoxFill, allCloud);
        Show(rowBoxOp, allCloud);
        lblFill.Text = allCloud ? "Cloud fill" : "Fill";
        var allEnds = types.All(t => t != null && Model.Markups.LineEndTypes.Contains(t.Value));
        foreach (var r in new[] { rowEndStart, rowEndEnd, rowScaleStart, rowScaleEnd })
        {
            Show(r, allEnds);
        }

        if (allEnds && style != null)
        {
            // the markup's own endings when one is selected
            var at = sel?.Style ?? selection.FirstOrDefault()?.Style ?? style;
            var ends = Model.Markups.LineEnds(sel?.Type ?? types.FirstOrDefault(x => x != null) ?? targetType!.Value, at);
            var scales = Model.Markups.EndScalesOf(at);
            Select(pEndStart, ends[0]);
            Select(pEndEnd, ends[1]);
            pEndStart.IsEnabled = pEndEnd.IsEnabled = !multi;
            SetText(pScaleStart, Factor(scales[0]));
            SetText(pScaleEnd, Factor(scales[1]));
            // A scale box is disabled while its end is None, since there is no ending to size.
            pScaleStart.IsEnabled = !multi && ends[0] != LineEnd.None;   // nothing to scale: off
            pScaleEnd.IsEnabled = !multi && ends[1] != LineEnd.None;
        }

        var allSymbolScale = types.All(t => t != null && Model.Markups.SymbolScaleTypes.Contains(t.Value));
        Show(rowSymScale, allSymbolScale);
        if (allSymbolScale && style != null)
        {
            SetText(pSymScale, Factor((sel?.Style ?? selection.FirstOrDefault()?.Style ?? style).SymbolScale ?? 1));
            pSymScale.IsEnabled = !multi;
        }

        Show(rowFont, !allOpacityOnly && !allStamp);
        // Count marks reuse the font size row for the mark size.
        lblFont.Text = types.All(t => t.GetValueOrDefault() == MarkupType.Count) ? "Mark size" : "Font size";
        lblStroke.Text = anyStrokeBorder ? "Border colour" : "Colour";
        lblWidth.Text = anyStrokeBorder ? "Border width" : "Line width";
        lblDash.Text = allText ? "Border style" : "Line style";

        if (style != null)
        {
            // noBorder is true when every target has an optional border and the shown style has it
            // off; border colour, width and dash are then disabled.
            var noBorder = allBorder && style.Border != true;
            pBorder.IsChecked = style.Border == true;
            var cloudy = n > 0 && selection.All(x => x.Type == MarkupType.Cloud);
            // Cloudy dash choices are only visible when the selection exists and is all clouds.
            foreach (var item in pDash.Items.OfType<ComboBoxItem>())
            {
                if (((string)item.Tag!).StartsWith("cloudy"))
                {
                    item.IsVisible = cloudy;
                }
            }

            // The cloud amount is read from the selected markup; 1.5 or more selects "Cloudy
            // extra", any smaller positive value "Cloudy", and zero falls back to the style's
            // dash.
            var cloud = cloudy ? sel?.Cloudy ?? 0 : 0;
            Select(pDash, cloud > 0 ? (cloud >= 1.5 ? "cloudy2" : "cloudy1") : style.Dash is { } dash ? Json.Name(dash) : "solid");
            pDash.IsEnabled = !(noBorder && cloud == 0 || multi);
            pStroke.IsEnabled = pWidth.IsEnabled = !(noBorder && allStrokeBorder || multi);
            pStroke.Value = style.Stroke;
            pText.Value = Model.Markups.TextColorOf(style);
            pFillOn.IsChecked = style.Fill != null;
            pFill.Value = style.Fill ?? "";
            pFillOp.Value = style.FillOpacity ?? 1;
            pFillOp.IsEnabled = style.Fill != null && !multi;
            oFillOp.Text = Pct(style.FillOpacity ?? 1);
            pWidth.Value = style.Width;
            pOpacity.Value = style.Opacity;
            // The same slider labels itself as the cloud's fill opacity, a text box's fill
            // opacity, or general opacity; for text boxes it is only enabled while a fill is set.
            lblOpacity.Text = allCloud ? "Cloud fill opacity" : allText ? "Fill opacity" : "Opacity";
            if (allText)
            {
                pOpacity.IsEnabled = style.Fill != null && !multi;
            }

            pBoxFill.Value = style.BoxFill ?? "";
            pBoxOp.Value = style.BoxOpacity ?? 1;
            pBoxOp.IsEnabled = style.BoxFill != null && !multi;
            oBoxOp.Text = Pct(style.BoxOpacity ?? 1);
            SetText(pFont, style.FontSize.Js());
            if (!pFace.IsKeyboardFocusWithin)
            {
                pFace.Text = style.Font != null
                    ? InstalledFonts.NameOf(style.Font) : Helvetica;
            }
            // Bold and italic are only shown and enabled for the standard font; with an installed
            // font chosen both are off and disabled.
            pBold.IsChecked = style.Bold == true && style.Font == null;
            pItalic.IsChecked = style.Italic == true && style.Font == null;
            pBold.IsEnabled = pItalic.IsEnabled = style.Font == null && !multi;   // B/I choose the base font
            var align = style.Align ?? TextAlign.Left;
            // Index 0, 1 and 2 match TextAlign values 0, 1 and 2, and a missing alignment counts
            // as left.
            for (var i = 0; i < 3; i++)
            {
                alignBtns[i].IsChecked = (int)align == i;
            }

            // A missing line height is 1, which selects "Single".
            Select(pSpacing, (style.LineHeight ?? 1).Js());
            oWidth.Text = $"{style.Width.Js()} pt";
            oOpacity.Text = Pct(style.Opacity);
        }

        Show(markupPart, n > 0);
        Show(rowSubject, sel != null);
        Show(rowComment, sel != null);
        Show(meta, sel != null);
        Show(calloutArrows, sel?.Type == MarkupType.Callout);
        Show(areaExtra, sel?.Type == MarkupType.Area);
        Show(btnViewport, sel?.Type == MarkupType.Viewport);
        // Reset is only offered for a plain tool style, not for a selection or a My Tools preset.
        Show(btnReset, n == 0 && style != null && Tools.Preset == null);
        btnDelete.Content = n > 1 ? $"Delete {n} markups" : "Delete markup";
        btnDelete.IsEnabled = !multi;

        if (n > 0)
        {
            // A mixed selection of statuses selects "None", since only one status can be shown.
            var statuses = selection.Select(x => x.Status is { } s ? s.ToString() : "").Distinct().ToList();
            Select(pStatus, statuses.Count == 1 ? statuses[0] : "");
            var locked = selection.Count(x => x.Locked == true);
            // The check box only becomes three-state for a mixed selection: all locked is checked,
            // none unchecked, some indeterminate.
            pLocked.IsThreeState = locked > 0 && locked < n;
            pLocked.IsChecked = locked == n ? true : locked == 0 ? false : null;
            var layers = selection.Select(x => x.Layer ?? "").Distinct().ToList();
            // The layer list is rebuilt on every sync so names, hidden and locked markers follow
            // the store's layers.
            pLayer.Items.Clear();
            pLayer.Items.Add(new ComboBoxItem { Content = "None", Tag = "" });
            foreach (var l in Store.Layers)
            {
                pLayer.Items.Add(new ComboBoxItem
                {
                    Content = l.Name + (l.Hidden == true ? " (hidden)" : "") + (l.Locked == true ? " (locked)" : ""),
                    Tag = l.Name,
                });
            }

            if (layers.Count > 1)
            {
                // For a mixed selection a disabled "(several)" entry is added and shown; its
                // handler ignores it.
                pLayer.Items.Add(new ComboBoxItem { Content = "(several)", Tag = "__mixed__", IsEnabled = false });
            }

            Select(pLayer, layers.Count > 1 ? "__mixed__" : layers[0]);
            pLayer.IsEnabled = !selection.All(x => Store.Layer(x.Layer)?.Locked == true);   // markups on locked layers stay put
        }

        Show(rowLayer, n > 0 && Store.Layers.Count > 0);
        foreach (var b in orderBtns)
        {
            b.IsEnabled = !multi;
        }

        // Sequence settings are only shown with no selection, for a current tool whose type is in
        // SeqTypes.
        var tsel = n == 0 && targetType != null && SeqTypes.Contains(targetType.Value) ? targetType : null;
        Show(rowSeq, tsel != null);
        if (tsel is { } ts)
        {
            var s = SeqOf(ts);
            pSeqOn.IsChecked = s.On;
            SetText(pSeqFmt, s.Fmt);
            SetText(pSeqNext, ((int)s.Next).ToString(Inv));
            pSeqNext.IsEnabled = pSeqFmt.IsEnabled = s.On;
        }

        // The number row appears for a selected type that can be numbered, or any markup that
        // already carries a number.
        Show(rowNumber, sel != null && (SeqTypes.Contains(sel.Type) || sel.Seq != null));
        if (sel != null) SetText(pSeq, sel.Seq ?? "");
        pSeq.IsEnabled = sel == null || !Store.IsLocked(sel);
        Show(repliesBox, sel != null);
        if (sel == null)
        {
            return;
        }

        RenderReplies(sel);

        SetText(pSubject, sel.Subject);
        SetText(pComment, sel.Comment);
        pSubject.IsEnabled = pComment.IsEnabled = true;   // notes are editable even when locked
        // A callout needs more than three points to have an arrow to remove.
        btnRemoveArrow.IsEnabled = sel.Points.Count > 3 && !Store.IsLocked(sel);
        btnAddArrow.IsEnabled = !Store.IsLocked(sel);

        if (sel.Type == MarkupType.Area)
        {
            // The depth is in the page scale's unit; unlinked scales use paper millimetres.
            var unit = DepthUnit(Store.ScaleOf(sel));
            depthUnit.Text = Json.Name(unit);
            // The stored depth is divided by Measure.MPer of the unit and rounded to six decimals;
            // a null or zero depth shows an empty box.
            SetText(pDepth, sel.Depth is { } d && d != 0 ? Math.Round(d / Model.Measure.MPer(unit), 6).Js() : "");
            pDepth.IsEnabled = !Store.IsLocked(sel);
            btnRemoveCutout.IsEnabled = sel.Cutouts is { Count: > 0 } && !Store.IsLocked(sel);
            btnAddCutout.IsEnabled = !Store.IsLocked(sel);
        }

        var bits = Model.Measure.MeasurementOf(sel, Store.ScaleOf(sel));
        var inl = new Avalonia.Controls.Documents.InlineCollection();
        if (bits.Length > 0) { inl.Add(new Avalonia.Controls.Documents.Run(bits) { FontWeight = FontWeight.Bold }); inl.Add(new Avalonia.Controls.Documents.LineBreak()); }
        // The modified time is parsed as a round-trip timestamp and shown as a local short date
        // and time; text that doesn't parse is shown as stored.
        var stamp = DateTime.TryParse(sel.Modified, Inv, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
            ? when.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : sel.Modified;
        inl.Add(new Avalonia.Controls.Documents.Run($"{sel.Author} · {stamp}"));
        if (sel.Status is { } rs)
        {
            inl.Add(new Avalonia.Controls.Documents.LineBreak());
            inl.Add(new Avalonia.Controls.Documents.Run($"{rs}{(sel.StatusBy != null ? " by " + sel.StatusBy : "")}"));
        }

        if (sel.Layer != null)
        {
            inl.Add(new Avalonia.Controls.Documents.LineBreak());
            inl.Add(new Avalonia.Controls.Documents.Run("Layer: " + sel.Layer + (Store.Layer(sel.Layer)?.Locked == true ? " (locked)" : "")));
        }

        meta.Inlines = inl;   // the measurement readout is bold
    }

    /// <summary>
    /// Feet-and-inches scales take the depth in inches; every other unit is used as is.
    /// </summary>
    private static LengthUnit DepthUnit(PageScale s) => s.Unit is LengthUnit.FtIn ? LengthUnit.In : s.Unit;

    private void RenderReplies(Markup m)
    {
        // A null reply list counts as empty; the list is rebuilt from scratch on each sync.
        var list = m.Replies ?? [];
        replyHead.Text = list.Count > 0 ? $"Replies ({list.Count})" : "Replies";
        replyList.Children.Clear();
        foreach (var r in list)
        {
            var head = new DockPanel();
            if (r.Author == w.Author)   // delete only your own
            {
                var del = new Button { Content = "✕", Padding = new Thickness(4, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                del.Tip("Delete this reply");
                // Removes the reply by id and sets the list back to null when it becomes empty, as
                // one history step.
                del.Click += (_, _) => Store.Update(m.Id, x => { x.Replies = (x.Replies ?? []).Where(y => y.Id != r.Id).ToList(); if (x.Replies.Count == 0) x.Replies = null; }, checkpoint: true);
                DockPanel.SetDock(del, Dock.Right);
                head.Children.Add(del);
            }

            // A date that doesn't parse shows no time at all.
            var stamp = DateTime.TryParse(r.Date, Inv, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
                ? d.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "";
            head.Children.Add(new TextBlock
            {
                Inlines =
                [
                    new Avalonia.Controls.Documents.Run(r.Author.Length > 0 ? r.Author : "(no author)") { FontWeight = FontWeight.SemiBold },
                    new Avalonia.Controls.Documents.Run("  " + stamp) { Foreground = Brushes.Gray },
                ],
            });
            var one = new Avalonia.Controls.Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(6),
                Background = Res.Hover,   // the comment bubble
                Child = new StackPanel { Children = { head, new TextBlock { Text = r.Text, TextWrapping = Avalonia.Media.TextWrapping.Wrap } } },
            };
            replyList.Children.Add(one);
        }
    }

    private void AddReply()
    {
        var sel = Store.Selected;
        var text = (pReply.Text ?? "").Trim();
        // Nothing is sent with no single selected markup or a blank reply; the text is trimmed
        // first.
        if (sel == null || text.Length == 0)
        {
            return;
        }

        Store.Update(sel.Id, x =>
        {
            // Each reply gets a new id, the window's author and the current time; the box is only
            // cleared after the store update.
            x.Replies = (x.Replies ?? []).Append(new Reply(Model.Markups.NewId(), w.Author, Iso.Now(), text)).ToList();
        }, checkpoint: true);
        pReply.Text = "";
    }

    // ----- wiring -----
    private void BindSlider(Slider s, StyleFn fn, TextBlock? output = null, Func<double, string>? fmt = null)
    {
        // One flag per slider, shared by the three handlers below and set only by a left-button
        // press.
        var dragging = false;
        s.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(s).Properties.IsLeftButtonPressed)
            {
                dragging = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);   // tunnelling, so the slider's own handling doesn't hide the press
        s.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {   // the release ends the drag and commits it as one history step
            if (dragging && e.InitialPressMouseButton == MouseButton.Left)
            {
                dragging = false;
                EditStyle(fn, final: true);
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);
        // Each value change applies the edit: while dragging it merges into one history step, and
        // a change from keys or a click, with no drag, is final straight away.
        s.ValueChanged += (_, _) =>
        {
            if (output != null && fmt != null)
            {
                output.Text = fmt(s.Value);
            }

            EditStyle(fn, final: !dragging);
        };
    }

    /// <summary>
    /// Commits on Enter and on losing focus, so one edit can call the action twice; callers that
    /// compare with the stored value make the second call a no-op.
    /// </summary>
    private static void OnCommit(TextBox t, Action act)
    {
        t.LostFocus += (_, _) => act();
        t.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                act();
            }
        };
    }

    /// NumberBox commit: fires once, on Enter or when focus leaves the box.
    private static void OnCommit(NumberBox t, Action act) => t.Committed += act;

    /// <summary>
    /// An empty box means Auto and gives 1; any other number goes through Model.Markups.SizeFactor.
    /// </summary>
    private static double FactorIn(NumberBox t) => t.Number is { } n ? Model.Markups.SizeFactor(n) : 1;

    private static bool HasText(MarkupType t) => Model.Markups.HasTextBox(t);

    /// <summary>
    /// Control, or Command on macOS.
    /// </summary>
    private static bool CtrlOf(KeyEventArgs e) => e.KeyModifiers.HasFlag(KeyModifiers.Control)
        || OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Meta);

    /// <summary>
    /// True when the element is the control itself or lies inside it by the visual or the logical
    /// tree, so a drop-down item living in a popup still counts as inside.
    /// </summary>
    private static bool Within(object? el, Control c)
        => el is Avalonia.Visual v && (v == c || c.IsVisualAncestorOf(v) || v.GetLogicalAncestors().Contains(c));

    private void CommitSeq()
    {
        // Skipped while syncing and when the current tool can't be numbered.
        if (syncing || Interaction.TypeOf(Tools.Tool) is not { } t || !SeqTypes.Contains(t))
        {
            return;
        }

        // An empty next-number box keeps the stored value; the format is trimmed, capped at 30
        // characters and falls back to "#".
        var next = pSeqNext.Number is { } d ? (int)d : SeqOf(t).Next;
        var fmt = (pSeqFmt.Text ?? "").Trim();
        Seqs[t] = new SeqSetting(pSeqOn.IsChecked == true, fmt.Length > 0 ? fmt[..Math.Min(30, fmt.Length)] : "#", next);
        SaveSeqs();
        Sync();
    }

    private void Wire()
    {
        // Before a text markup's stroke changes, the text colour TextColorOf reports now is
        // written into the style, so the font colour is stored explicitly instead of being derived
        // after the change.
        pStroke.Changed += v => EditStyle((s, type, _) =>
        {
            if (HasText(type))
            {
                s.TextColor = Model.Markups.TextColorOf(s);
            }

            s.Stroke = v;
        }, final: true);
        pText.Changed += v => EditStyle((s, type, _) =>
        {
            if (HasText(type))
            {
                s.TextColor = v;
            }
        }, final: true);
        // Only types with an optional border are changed; turning the border on with a width of
        // zero, below zero or NaN sets it to 1 so the border is visible.
        pBorder.Click += (_, _) => EditStyle((s, type, _) =>
        {
            if (Model.Markups.Info(type).Border != BorderKind.Optional)
            {
                return;
            }

            s.TextColor = Model.Markups.TextColorOf(s);
            s.Border = pBorder.IsChecked == true;
            if (s.Border == true && !(s.Width > 0))
            {
                s.Width = 1;
            }
        }, final: true);
        pDash.SelectionChanged += (_, _) =>
        {
            if (pDash.SelectedItem is not ComboBoxItem { Tag: string dash })
            {
                return;
            }

            // Only text types and types in LineStyleTypes are changed, and a dash array is cleared
            // on any choice. The cloudy choices only apply to cloud markups, with 1 or 2 for the
            // two levels and no dash; for a tool's style, with a null markup, they leave the dash
            // as it was. Solid is stored as a null dash.
            EditStyle((s, type, m) =>
            {
                if (!HasText(type) && !Model.Markups.LineStyleTypes.Contains(type))
                {
                    return;
                }

                s.DashArray = null;
                var cloud = dash == "cloudy2" ? 2 : dash == "cloudy1" ? 1 : 0;
                if (cloud > 0)
                {
                    if (m?.Type == MarkupType.Cloud)
                    {
                        m.Cloudy = cloud;
                        s.Dash = null;
                    }
                }
                else
                {
                    if (m?.Type == MarkupType.Cloud)
                    {
                        m.Cloudy = null;
                    }

                    s.Dash = dash == "solid" ? null : Enum.Parse<LineStyle>(dash, true);
                }
            }, final: true);
        };
        pFill.Changed += v => EditStyle((s, _, _) => s.Fill = v.Length > 0 ? v : null, final: true);
        pFillOn.Click += (_, _) => EditStyle((s, _, _) =>
        {
            // Turning the fill on reuses the colour in the field, or white when it is empty.
            s.Fill = pFillOn.IsChecked == true ? pFill.Value.Length > 0 ? pFill.Value : "#ffffff" : null;
        }, final: true);
        BindSlider(pFillOp, (s, type, _) =>
        {   // the fill only; the line keeps its opacity
            if (!Model.Markups.FillOpacityTypes.Contains(type))
            {
                return;
            }

            // Full opacity is stored as null, as are the other defaults below.
            s.FillOpacity = pFillOp.Value < 1 ? pFillOp.Value : null;
        }, oFillOp, Pct);
        pBoxFill.Changed += v => EditStyle((s, type, _) =>
        {
            if (type == MarkupType.CloudCallout)
            {
                s.BoxFill = v.Length > 0 ? v : null;
            }
        }, final: true);
        BindSlider(pBoxOp, (s, type, _) =>
        {
            if (type == MarkupType.CloudCallout)
            {
                s.BoxOpacity = pBoxOp.Value < 1 ? pBoxOp.Value : null;
            }
        }, oBoxOp, Pct);
        // i is 0 for the start box and 1 for the end box, matching the positions in the scales
        // array.
        foreach (var (box, i) in new[] { (pScaleStart, 0), (pScaleEnd, 1) })
        {
            box.Committed += () => EditStyle((s, type, _) =>
            {
                if (!Model.Markups.LineEndTypes.Contains(type))
                {
                    return;
                }

                var scales = Model.Markups.EndScalesOf(s).ToArray();
                scales[i] = FactorIn(box);
                // When both ends are back to 1 the scales are dropped altogether.
                s.EndScales = scales[0] == 1 && scales[1] == 1 ? null : scales;
            }, final: true);
        }
        pSymScale.Committed += () => EditStyle((s, type, _) =>
        {
            if (!Model.Markups.SymbolScaleTypes.Contains(type))
            {
                return;
            }

            var f = FactorIn(pSymScale);
            s.SymbolScale = f == 1 ? null : f;
        }, final: true);
        foreach (var (sel, i) in new[] { (pEndStart, 0), (pEndEnd, 1) })
        {
            sel.SelectionChanged += (_, _) =>
            {
                // The syncing check is done here as well, before the ends are computed.
                if (syncing || sel.SelectedItem is not ComboBoxItem { Tag: LineEnd val })
                {
                    return;
                }

                EditStyle((s, type, m) =>
                {
                    if (!Model.Markups.LineEndTypes.Contains(type))
                    {
                        return;
                    }

                    // The current ends are read through LineEnds for this type and style, one
                    // replaced, and written back through EndingsFor.
                    var ends = Model.Markups.LineEnds(type, s).ToArray();
                    ends[i] = val;
                    // An arrow with arrowheads at both ends becomes a double
                    // arrow, and back; a default subject follows the type.
                    if (m != null && type is MarkupType.Arrow or MarkupType.Arrow2)
                    {
                        // The type becomes Arrow2 when both ends are in ArrowEnds and Arrow
                        // otherwise; the subject only follows when it still equals the old type's
                        // default, so a typed subject is kept.
                        var newType = Model.Markups.ArrowEnds.Contains(ends[0]) && Model.Markups.ArrowEnds.Contains(ends[1])
                            ? MarkupType.Arrow2 : MarkupType.Arrow;
                        if (newType != type)
                        {
                            if (m.Subject == Model.Markups.DefaultSubject(type))
                            {
                                m.Subject = Model.Markups.DefaultSubject(newType);
                            }

                            m.Type = type = newType;
                        }
                    }

                    s.Endings = Model.Markups.EndingsFor(type, ends);
                }, final: true);
                // The type may have changed, so the rows and labels are rebuilt.
                Sync();
            };
        }

        BindSlider(pWidth, (s, _, _) => s.Width = pWidth.Value, oWidth, v => $"{v.Js()} pt");
        // Opacity is stored rounded to two decimals, so snapped steps such as 0.35 don't keep
        // floating-point noise.
        BindSlider(pOpacity, (s, _, _) => s.Opacity = Math.Round(pOpacity.Value, 2), oOpacity, Pct);
        pFace.DropDownOpened += (_, _) => LoadFontList();
        pFace.GotFocus += (_, _) => LoadFontList();
        pFace.DropDownClosed += (_, _) => CommitFace();
        // Focus moving into the box's own drop-down is not a commit; only leaving the box
        // altogether is.
        pFace.LostFocus += (_, e) => { if (!Within(e.NewFocusedElement, pFace)) CommitFace(); };
        pFace.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; CommitFace(); }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);   // tunnel: the box handles Enter itself
        OnCommit(pFont, () =>
        {
            // Sizes below 4 are raised to 4; an empty box just restores the current size.
            if (pFont.Number is { } d) EditStyle((s, _, _) => s.FontSize = Math.Max(4, d), final: true);
            else Sync();
        });
        pBold.Click += (_, _) => ToggleStyle(bold: true);
        pItalic.Click += (_, _) => ToggleStyle(bold: false);
        for (var i = 0; i < 3; i++)
        {
            var align = (TextAlign)i;
            alignBtns[i].Click += (_, _) =>
            {
                EditStyle((s, type, _) =>
                {
                    if (HasText(type))
                    {
                        // The button order gives Left, Centre and Right; Left is stored as null.
                        s.Align = align == TextAlign.Left ? null : align;   // left is the default
                    }
                }, final: true);
                Sync();
            };
        }

        pSpacing.SelectionChanged += (_, _) =>
        {
            if (pSpacing.SelectedItem is not ComboBoxItem { Tag: string lh })
            {
                return;
            }

            var v = double.Parse(lh, Inv);
            EditStyle((s, type, _) =>
            {
                if (HasText(type))
                {
                    // Single spacing, 1, is stored as null.
                    s.LineHeight = v != 1 ? v : null;
                }
            }, final: true);
        };
        btnReset.Click += (_, _) =>
        {
            if (Interaction.TypeOf(Tools.Tool) is not { } t)
            {
                return;
            }

            // The tool's style is replaced by its kind's default style and saved; markups already
            // drawn are not touched.
            Tools.Styles[t] = Kinds.Of(t).DefaultStyle();
            SaveToolStyles();
            Sync();
        };
        pStamp.SelectionChanged += (_, _) =>
        {
            // Ignores the list being refilled by Sync and any item without a string Tag.
            if (syncing || pStamp.SelectedItem is not ComboBoxItem { Tag: string choice })
            {
                return;
            }

            var picked = choice;
            if (choice == CustomStamp)
            {
                // Custom: ask for the title.
                var current = Store.Selected?.Text ?? StampTitle;
                picked = Ask.Text(w, "Custom stamp",
                    Markups.StampKind.Stamps.Any(x => x.Label == current) ? "" : current,
                    "e.g. CHECKED", 60);
                // A cancelled or empty answer is treated as no choice.
                if (string.IsNullOrEmpty(picked)) picked = null;
            }

            // Both rebuild this list, which it can't take while it is telling of its own
            // selection: they run once the change is done.
            if (picked != null)
            {
                Dispatcher.UIThread.Post(() => ApplyStamp(picked));
            }
            else
            {
                Dispatcher.UIThread.Post(Sync);   // cancelled: back to the current title
            }
        };
        pSeqOn.Click += (_, _) => CommitSeq();
        OnCommit(pSeqFmt, CommitSeq);
        OnCommit(pSeqNext, CommitSeq);

        // The selected markup's own number.
        OnCommit(pSeq, () =>
        {
            var m = Store.Selected;
            var v = (pSeq.Text ?? "").Trim();
            // Numbers are trimmed and cut to 40 characters, the box's own limit.
            if (v.Length > 40)
            {
                v = v[..40];
            }

            if (m == null || Store.IsLocked(m) || v == (m.Seq ?? ""))
            {
                return;
            }

            // An empty number removes it by storing null.
            Store.Update(m.Id, x => x.Seq = v.Length > 0 ? v : null, checkpoint: true);
        });

        OnCommit(pSubject, () =>
        {
            var m = Store.Selected;
            if (m != null && m.Subject != (pSubject.Text ?? ""))
            {
                Store.Update(m.Id, x => x.Subject = pSubject.Text ?? "", checkpoint: true);
            }
        });
        pComment.LostFocus += (_, _) =>
        {
            var m = Store.Selected;
            // Line breaks are normalised to "\n" before comparing and storing. Enter inserts a
            // line here, so the comment commits only on losing focus.
            if (m != null && m.Comment != (pComment.Text ?? "").Replace("\r\n", "\n"))
            {
                Store.Update(m.Id, x => x.Comment = (pComment.Text ?? "").Replace("\r\n", "\n"), checkpoint: true);
            }
        };
        btnDelete.Click += (_, _) => Tools.DeleteSelection();

        pStatus.SelectionChanged += (_, _) =>
        {
            if (syncing || pStatus.SelectedItem is not ComboBoxItem { Tag: string st })
            {
                return;
            }

            // Applies to every selected id; a status records the window's author as StatusBy, and
            // "None" clears both.
            Store.UpdateMany(Store.SelectedIds, x =>
            {
                if (st.Length > 0)
                {
                    x.Status = Enum.Parse<ReviewStatus>(st);
                    x.StatusBy = w.Author;
                }
                else
                {
                    x.Status = null;
                    x.StatusBy = null;
                }
            }, checkpoint: true);
        };
        pLayer.SelectionChanged += (_, _) =>
        {
            if (syncing || pLayer.SelectedItem is not ComboBoxItem { Tag: string layer } || layer == "__mixed__")
            {
                return;
            }

            // Markups on locked layers are left out; the ids are taken now, before the posted
            // update runs.
            var ids = Store.Selection.Where(x => Store.Layer(x.Layer)?.Locked != true)
                .Select(x => x.Id).ToList();
            // The change rebuilds this list, which it can't take while it is telling of its own
            // selection: it runs once the change is done.
            Dispatcher.UIThread.Post(() =>
            {
            Store.UpdateMany(ids, x => x.Layer = layer.Length > 0 ? layer : null, checkpoint: true);
            var l = Store.Layer(layer);
            // Markups moved to a hidden layer would vanish while still selected, so the selection
            // is cleared with a notice.
            if (l?.Hidden == true)
            {
                w.Notice("Moved to hidden layer \"" + layer + "\"");
                Store.SetSelection([]);
            }
            });
        };
        pLocked.Click += (_, _) =>
        {
            // An unchecked or indeterminate box unlocks all selected markups, stored as null.
            var on = pLocked.IsChecked == true;
            Store.UpdateMany(Store.SelectedIds, x => x.Locked = on ? true : null, checkpoint: true);
        };
        btnAddArrow.Click += (_, _) =>
        {
            if (Store.Selected is not { Type: MarkupType.Callout } m)
            {
                return;
            }

            // The suggested tip and knee come from NextCalloutArrow before the update.
            var (tip, knee) = Model.Markups.NextCalloutArrow(m);
            // Each arrow keeps its own bend; the new one gets the suggested knee.
            Store.Update(m.Id, x =>
            {
                var count = Model.Markups.CalloutTips(x).Count;
                // The knee list is first made exactly as long as the current tips, padding with
                // null, then the new knee is appended. With two tips and knees [k0], it becomes
                // [k0, null, knee].
                x.Knees = Enumerable.Range(0, count)
                    .Select(i => x.Knees is { } ks && i < ks.Count ? ks[i] : null).Append(knee).ToList();
                x.Points.Add(tip);
            }, checkpoint: true);
        };
        btnRemoveArrow.Click += (_, _) =>
        {
            // An arrow picked on the page is removed first; only when none was removed does the
            // last point go.
            if (Tools.RemovePickedArrow())
            {
                return;
            }

            if (Store.Selected is { Type: MarkupType.Callout } c && c.Points.Count > 3)
            {
                Store.Update(c.Id, x =>
                {
                    x.Points.RemoveAt(x.Points.Count - 1);
                    if (x.Knees != null)
                    {
                        // The knee list is cut back to the remaining number of tips.
                        x.Knees = x.Knees.Take(Model.Markups.CalloutTips(x).Count).ToList();
                    }
                }, checkpoint: true);
            }
        };
        OnCommit(pDepth, () =>
        {
            if (Store.Selected is not { Type: MarkupType.Area } m || Store.IsLocked(m))
            {
                return;
            }

            // An empty, non-finite, zero or negative entry clears the depth; otherwise it is
            // multiplied by Measure.MPer of the page scale's depth unit.
            double? depth = pDepth.Number is { } dd && double.IsFinite(dd) && dd > 0 ? dd * Model.Measure.MPer(DepthUnit(Store.ScaleOf(m)))
                : null;
            if (depth == m.Depth)
            {
                return;
            }

            Store.Update(m.Id, x => x.Depth = depth, checkpoint: true);
        });
        btnAddCutout.Click += (_, _) =>
        {
            if (Store.Selected is { } m)
            {
                // Starts drawing a cut-out on the page for this markup.
                w.Tools.DrawCutout(m.Id);   // draw the opening on the page
            }
        };
        btnViewport.Click += (_, _) =>
        {
            if (Store.Selected is { Type: MarkupType.Viewport } m)
            {
                w.EditViewport(m, false);
            }
        };
        btnRemoveCutout.Click += (_, _) =>
        {
            if (Store.Selected is { Type: MarkupType.Area } m && m.Cutouts is { Count: > 0 } && !Store.IsLocked(m))
            {
                Store.Update(m.Id, x =>
                {
                    // The newest cut-out is the last one; an empty list is stored as null.
                    x.Cutouts = x.Cutouts!.Take(x.Cutouts.Count - 1).ToList();
                    if (x.Cutouts.Count == 0) x.Cutouts = null;
                }, checkpoint: true);
            }
        };
        btnReply.Click += (_, _) => AddReply();
        pReply.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && CtrlOf(e))   // Ctrl+Enter sends
            {
                e.Handled = true;
                AddReply();
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);   // tunnel: the box handles Enter itself
    }

    /// <summary>Flattened "Label=value" for the verification script's panel check.</summary>
    public string Describe()
    {
        // Rows are collected in on-screen order, skipping hidden controls and everything inside
        // them.
        var rows = new List<string>();
        void Walk(Panel p)
        {
            foreach (var c in p.Children)
            {
                if (!c.IsVisible)
                {
                    continue;
                }

                // A row is a grid with exactly a label and a control; its value comes from
                // MainWindow.Options.FieldValue and a disabled control is marked "(off)". Other
                // panels are searched recursively.
                if (c is Avalonia.Controls.Grid g && g.Children.Count == 2 && g.Children[0] is TextBlock lbl)
                {
                    rows.Add(lbl.Text + "=" + MainWindow.Options.FieldValue(g.Children[1]) + (g.Children[1].IsEnabled ? "" : "(off)"));
                }
                else if (c is Panel q)
                {
                    Walk(q);
                }
            }
        }

        Walk(body);
        // The title comes first in brackets, then the rows joined by "; ", for example "[Arrow
        // defaults] Colour=…; Line width=…".
        return "[" + title.Text + "] " + string.Join("; ", rows);
    }
}
