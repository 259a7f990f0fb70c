/*
 * Converts between PDFium annotations and Markup objects, in both directions. ReadGeneric collects
 * the properties every annotation shares into a base style and two factory closures. It then hands
 * them to the importer picked for the annotation's subtype. The writing paths set each
 * annotation's rect, flags, strings and border, and text boxes queue their appearance generation
 * and font-text drawing on AfterSteps lists to run later. Loaded fonts are cached by name together
 * with the native buffer holding their bytes, and CloseFonts releases both and empties the caches.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Zalvidor.Markups;
using Zalvidor.Model;
using Zalvidor.Native;

namespace Zalvidor.Engine;

using Markups = Zalvidor.Model.Markups;

public sealed partial class PdfEngine
{
    // --------------------------- PDFium markup reading (the generic route) ---------------------------

    private unsafe Markup? ReadGeneric(nint a, int st, int pageIndex)
    {
        var ann = a;
        int pi = pageIndex;
        Pdfium.FS_RECTF r;
        Pdfium.FPDFAnnot_GetRect(ann, &r);
        double l = r.Left, t = r.Top, gx = r.Right, b = r.Bottom;
        var (borderWidth, dd) = ReadBorder(ann);
        // A missing or zero border width falls back to 1, so a border read as (0, dashes) imports
        // with width 1.0 and the dash is scaled against that.
        double width = borderWidth is { } bwv && bwv != 0 ? bwv : 1.0;
        var (dash, dashArray) = Markups.ImportedDash(dd, width);
        double op = OpacityOf(ann);
        bool locked = (Pdfium.FPDFAnnot_GetFlags(ann) & EngineTypes.FlagLocked) != 0;
        // Stroke comes from color type 0 and defaults to red when absent, while fill (type 1)
        // stays null when the annotation has none.
        string stroke = ReadColor(ann, 0) ?? "#ff0000";
        string? fill = ReadColor(ann, 1);
        string? contents = GetString(ann, "Contents");
        string created = EngineTypes.IsoDate(GetString(ann, "CreationDate")) is { Length: > 0 } c1
            ? c1
            : (EngineTypes.IsoDate(GetString(ann, "M")) is { Length: > 0 } m2 ? m2 : Iso.Now());
        string modified = EngineTypes.IsoDate(GetString(ann, "M")) is { Length: > 0 } m3 ? m3 : created;
        // An empty or missing NM yields a fresh id, so reading the same unnamed annotation twice
        // gives two different ids.
        string id = GetString(ann, "NM") is { Length: > 0 } nm ? nm : Markups.NewId();
        string? author = GetString(ann, "T");
        string? subj = GetString(ann, "Subj");
        var baseStyle = new MarkupStyle
        {
            Stroke = stroke,
            Fill = fill,
            Width = width,
            Opacity = op,
            FontSize = 10,
            Dash = dash,
            DashArray = dashArray
        };
        // Stored as lower-left then upper-right, taken from the PDF rect, whose y axis grows
        // upward.
        var rect = new List<Pt> { new(l, b), new(gx, t) };
        string? intent = GetIntent(ann);
        // Each markup receives its own clone of baseStyle, so a setStyle callback cannot change
        // other markups built in the same read.
        Markup Create(MarkupType type, List<Pt> points, Action<Markup>? setStyle)
        {
            var markup = new Markup
            {
                Id = id, Type = type, Subject = subj, Author = author,
                Created = created, Modified = modified,
                Style = baseStyle.Clone(), Locked = locked,
                Page = pi, Points = points
            };
            setStyle?.Invoke(markup);
            return markup;
        }

        // Geometry copies never keep a fill.
        Markup CreateGeometry(MarkupType type, List<Pt> points, MarkupType originalType) => Create(type, points, static mk => mk.Style.Fill = null);

        var reader = new Reader(a, rect, baseStyle, intent, contents, Create, CreateGeometry);
        // An unknown subtype or one with no importer makes the whole read return null.
        PdfSubtype? sub = EngineTypes.PdfSubtypeOf(st);
        Kind? k = sub is null ? null : Kinds.ImporterOf(sub.Value);
        return k?.Pdf.Read(reader);
    }
    private static unsafe int RotateOf(nint a)
    {
        // A missing Rotate key means no turn.
        if (Pdfium.FPDFAnnot_HasKey(a, "Rotate") == 0) { return 0; }
        float rot;
        double deg = Pdfium.FPDFAnnot_GetNumberValue(a, "Rotate", &rot) != 0 ? rot : 0;
        if (!double.IsFinite(deg)) { return 0; }
        // Rounds degrees to the nearest quarter turn and folds the result into 0..3. For example,
        // 270 gives 3, -90 gives floor(-0.5) = -1 and then 3, and 450 gives floor(5.5) = 5 and
        // then 1.
        return ((int)Math.Floor(deg / 90 + 0.5) % 4 + 4) % 4;
    }
    private void SetData(nint a, StoredData stored)
    {
        // The with-expression serializes a copy whose W is replaced by WrittenOf(a); the caller's
        // record keeps its own W.
        SetString(a, EngineTypes.DataKey, Json.Write(stored with { W = WrittenOf(a) }));
    }

    // --------------------------- Font-backed free text ---------------------------

    private unsafe nint FontFor(string ps)
    {
        // Loads the named font as a session-lived typed font; the PDF embeds its outlines.
        if (fontHandles.TryGetValue(ps, out var loaded)) { return loaded.Item1; }
        // Returns 0 when no bytes are registered under the name or they are empty; callers treat 0
        // as "no embedded font".
        if (!fonts.TryGetValue(ps, out var bytes) || bytes.Length == 0) { return 0; }
        // The native copy must outlive the font handle. It is kept in fontHandles and freed only
        // by CloseFonts, or at once if loading fails.
        byte* buf = (byte*)NativeMemory.Alloc((nuint)bytes.Length);
        bytes.CopyTo(new Span<byte>(buf, bytes.Length));
        nint font = Pdfium.FPDFText_LoadFont(curDoc, buf, (uint)bytes.Length, FontTrueType,
            1); // 1 = Type0 composite
        if (font == 0) { NativeMemory.Free(buf); return 0; }
        // The cache keeps one font and buffer per name for the session, so repeated calls do not
        // reload.
        fontHandles[ps] = (font, (nint)buf);
        return font;
    }
    // The font that ships beside the program, in its fonts folder; 0 when it is not there.
    private nint BundledFont()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "fonts", "IBMPlexSansArabic-Regular.ttf");
        // Bytes are read from disk once and cached in fonts. If the file is missing, FontFor finds
        // no entry and returns 0.
        if (!fonts.ContainsKey(path) && File.Exists(path)) { fonts[path] = File.ReadAllBytes(path); }
        return FontFor(path);
    }
    private unsafe void CloseFonts()
    {
        // Each cached font is closed before its backing buffer is freed.
        foreach (var (font, buf) in fontHandles.Values.ToList())
        {
            Pdfium.FPDFFont_Close(font);
            if (buf != 0) { NativeMemory.Free((void*)buf); }
        }
        // Once both maps are replaced, FontFor returns 0 for every name until its bytes are put
        // into fonts again. BundledFont does this for its own file.
        fontHandles = new();
        fonts = new();
    }
    private nint TextObj(nint font, double size, string text)
    {
        // The object is not attached to any page or annotation, so the caller must append or
        // destroy it.
        nint o = Pdfium.FPDFPageObj_CreateTextObj(curDoc, font, (float)size);
        _ = Pdfium.FPDFText_SetText(o, text);
        return o;
    }
    private unsafe double TextWidth(nint font, double size, string text)
    {
        // Empty text measures 0 without creating a native object.
        if (text.Length == 0) { return 0; }
        nint o = TextObj(font, size, text);
        float l, b, r, t;
        // If bounds cannot be read the width is 0, which WrapText then always counts as fitting.
        double w = Pdfium.FPDFPageObj_GetBounds(o, &l, &b, &r, &t) != 0 ? r - l : 0;
        Pdfium.FPDFPageObj_Destroy(o);
        return w;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(\s+)")]
    private static partial Regex Spaces();

    /// <summary>
    /// Greedy wrap. Each newline-separated paragraph is split into word and whitespace tokens, and
    /// tokens are appended while the line, measured without trailing spaces, stays within maxW.
    /// Every paragraph yields at least one line, so blank lines are kept as empty strings.
    /// </summary>
    private List<string> WrapText(nint font, double size, string text, double maxW)
    {
        List<string> lines = new();
        foreach (string para in System.Text.RegularExpressions.Regex.Split(text, @"\r?\n"))
        {
            string cur = "";
            // The capturing split keeps the runs of spaces as tokens.
            foreach (string tok in Spaces().Split(para).Where(x => x.Length > 0))
            {
                bool Fits(string s) => TextWidth(font, size, s.TrimEnd()) <= maxW;
                if (Fits(cur + tok)) { cur += tok; continue; }
                // A whitespace run that does not fit ends the line and is dropped, so the next
                // line does not start with spaces.
                if (tok.Trim().Length == 0) { lines.Add(cur.TrimEnd()); cur = ""; continue; }
                // The current line is flushed before a word that does not fit; a line holding only
                // spaces is discarded.
                if (cur.Trim().Length > 0) { lines.Add(cur.TrimEnd()); }
                cur = "";
                string w = tok;
                // A word wider than maxW is cut into the longest prefixes that fit. If "abcdef"
                // fits only up to "abc", the lines are "abc" then "def". A single character is
                // always taken even when it overflows, so the loop always advances.
                while (w.Length > 0 && !Fits(w))
                {
                    int i = 1;
                    while (i < w.Length && Fits(w[..(i + 1)])) { i++; } // at least one char
                    lines.Add(w[..i]);
                    w = w[i..];
                }
                // Whatever is left of the word starts the next line.
                cur = w;
            }
            lines.Add(cur.TrimEnd());
        }
        return lines;
    }
    /// <summary>
    /// Draws the wrapped text as page text objects inside a separate Stamp annotation. The stamp's
    /// NM is the markup id plus FontTextSuffix, and LeaderKey ties it to owner.
    /// </summary>
    private unsafe void WriteFontText(nint page, Markup mk, nint font, string owner, int turn = 0)
    {
        MarkupStyle s = mk.Style;
        Box bb = Markups.Bbox(Markups.BoxCorners(mk));
        double size = s.FontSize;
        Box fr = EngineTypes.TurnedFrame(bb, turn);
        // A transform matrix exists only for a nonzero turn; unturned text uses its local
        // placement directly.
        Mat? tm = turn == 0 ? null : EngineTypes.TurnMatrix(fr, bb, turn);
        Pt inset = Markups.TextInset(mk);
        double ins = inset.X, ins2 = inset.Y;
        // Line advance is 1.15 × size × line-height factor; size 10 with LineHeight 1.5 gives
        // 17.25.
        double lead = size * 1.15 * (s.LineHeight ?? 1);
        // Lines wrap to the frame width minus the horizontal inset on both sides.
        List<string> lines = WrapText(font, size, mk.Text, fr.Width - 2 * ins);
        if (!lines.Any(x => x.Length > 0)) { return; } // nothing visible: skip rather than emit a degenerate object
        float asc, desc;
        Pdfium.FPDFFont_GetAscent(font, (float)size, &asc);
        Pdfium.FPDFFont_GetDescent(font, (float)size, &desc);
        nint an = Pdfium.FPDFPage_CreateAnnot(page, EngineTypes.ST.Stamp);
        if (an == 0) { return; }
        SetRect(an, bb.X0, bb.Y0, bb.X1, bb.Y1);
        Pdfium.FPDFAnnot_SetFlags(an, EngineTypes.FlagsOf(mk));
        SetString(an, "T", mk.Author);
        SetString(an, "Subj", mk.Subject);
        SetString(an, "NM", mk.Id + EngineTypes.FontTextSuffix);
        SetString(an, EngineTypes.LeaderKey, owner);
        var (cr, cg, cb) = EngineTypes.Rgb(Markups.TextColorOf(s));
        // Wrap/align/stack run in display space: the rotation wrapper turns the band (a 90-turn
        // swaps its natural proportions) and lays the block's baseline orthogonally across it.
        string al = s.Align is TextAlign.Center or TextAlign.Right ? s.Align.ToString()!.ToLowerInvariant() : "left";
        // The first line band starts at the frame top less the vertical inset. Every line, empty
        // ones included, moves the band down by lead.
        double y = fr.Y1 - ins2;
        foreach (string raw in lines)
        {
            if (y - lead < fr.Y0 - 0.01) { break; } // growth is checked before overflow: fit, never clip / spill
            if (raw.Length > 0)
            {
                nint o = TextObj(font, size, raw);
                Pdfium.FPDFPageObj_SetFillColor(o, cr, cg, cb, 255);
                // Width is measured only for center and right alignment; left alignment needs no
                // width.
                double w = al != "left" ? TextWidth(font, size, raw) : 0;
                // Centering uses the full frame width and ignores the inset, while right and left
                // alignment keep it. With a frame of 0..200 and w = 50, center gives x = 75.
                double x = al switch { "center" => (fr.X0 + fr.X1 - w) / 2, "right" => fr.X1 - ins - w, _ => fr.X0 + ins };
                // Centers the ascent-to-descent span inside the lead band, then drops to the
                // baseline. With lead 11.5, asc 8 and desc -2, the baseline sits at y - 0.75 - 8 =
                // y - 8.75.
                var local = new Mat(1, 0, 0, 1, x, y - (lead - (asc - desc)) / 2 - asc); // PDFium's content stream is bottom-up
                // Placement is computed in the turned frame, and the turn matrix then maps it back
                // onto the page box.
                Mat m = tm is not { } r ? local : Mat.Mul(r, local);
                Pdfium.FPDFPageObj_Transform(o, m.A, m.B, m.C, m.D, m.E, m.F);
                _ = Pdfium.FPDFAnnot_AppendObject(an, o);
            }
            y -= lead;
        }
        Pdfium.FPDFPage_CloseAnnot(an);
    }

    // --------------------------- PDFium geometry helpers ---------------------------

    private static unsafe void SetRect(nint a, double x0, double y0, double x1, double y1)
    {
        Pdfium.FS_RECTF r = new() { Left = (float)x0, Bottom = (float)y0, Right = (float)x1, Top = (float)y1 };
        Pdfium.FPDFAnnot_SetRect(a, &r);
    }
    private static void SetColor(nint a, int type, string hex)
    {
        var (r, g, b) = EngineTypes.Rgb(hex);
        _ = Pdfium.EPDFAnnot_SetColor(a, type, r, g, b);
    }
    private static unsafe void WithPoints(IReadOnlyList<Pt> pts, Action<nint> fn)
    {
        // The array has at least one element, so even an empty list gives a valid pointer. That
        // pointer is valid only while fn runs.
        var arr = new Pdfium.FS_POINTF[Math.Max(1, pts.Count)];
        for (int i = 0; i < pts.Count; i++) { arr[i] = new() { X = (float)pts[i].X, Y = (float)pts[i].Y }; }
        fixed (Pdfium.FS_POINTF* p = arr) { fn((nint)p); }
    }
    private static unsafe void WithFloats(IReadOnlyList<double> vals, Action<nint> fn)
    {
        // The pinned pointer is valid only inside fn.
        fixed (float* p = vals.Select(v => (float)v).ToArray()) { fn((nint)p); }
    }
    private static unsafe void SetApMatrix(nint a, Mat m)
    {
        Pdfium.FS_MATRIX x = new() { A = (float)m.A, B = (float)m.B, C = (float)m.C, D = (float)m.D, E = (float)m.E, F = (float)m.F };
        _ = Pdfium.EPDFAnnot_SetAPMatrix(a, EngineTypes.ApNormal, &x);
    }
    private void WriteLinkAction(nint a, string? url, int? pageIndex)
    {
        nint action = 0;
        // A URL wins over a page index. A null, negative or out-of-range page leaves the
        // annotation with no action.
        if (url is not null)
        {
            action = Pdfium.EPDFAction_CreateURI(curDoc, url);
        }
        else if (pageIndex is int j && j >= 0 && j < Pdfium.FPDF_GetPageCount(curDoc))
        {
            // The target page is loaded only to build an XYZ destination and is closed right
            // after.
            nint tp = Pdfium.FPDF_LoadPage(curDoc, j);
            nint d = Pdfium.EPDFDest_CreateXYZ(tp, 0, 0, 0, 0, 0, 0);
            action = d == 0 ? 0 : Pdfium.EPDFAction_CreateGoTo(curDoc, d);
            Pdfium.FPDF_ClosePage(tp);
        }
        if (action != 0) { Pdfium.EPDFAnnot_SetAction(a, action); }
    }
    private unsafe void WriteTextBox(nint page, nint a, Markup m, (Pt Anchor, Pt Knee)? callout, string owner,
        AfterSteps after)
    {
        var s = m.Style;
        bool lined = s.LineHeight is { } lh1 && lh1 != 1;
        // Uses the markup's own Rot when set, otherwise the page rotation, and folds it into 0..3
        // so that -1 becomes 3.
        int rot = ((m.Rot ?? Pdfium.FPDFPage_GetRotation(page)) % 4 + 4) % 4;
        bool turnedCallout = callout is not null && rot != 0;
        // Picks the font that draws the text, or 0 when there is no text. With no named font, the
        // bundled one is used only for a non-default line height or a turned callout. With a named
        // font that fails to load, the fallback is the bundled font for turned callouts and 0
        // otherwise.
        nint embed = m.Text.Length == 0 ? 0 : s.Font is null
            ? (lined || turnedCallout) ? BundledFont() : 0
            : FontFor(s.Font) is { } fe and not 0 ? fe : turnedCallout ? BundledFont() : 0;
        // Offsets on top of the base font: bold and italic gives 6, bold 5, italic 7. A named font
        // always keeps 4.
        int daFont = 4 /* Helvetica */ + (s.Font is null
            ? (s.Bold == true && s.Italic == true ? 2 : s.Bold == true ? 1 : s.Italic == true ? 3 : 0)
            : 0);
        Box inner = Markups.Bbox(Markups.BoxCorners(m));
        double bw = Markups.BorderWidth(m);
        // Callouts are never turned; only a plain box follows the rotation.
        int turn = callout is null ? rot : 0;
        bool cloud = callout is null && m.Type == MarkupType.Text && m.Cloudy is { } ce0 && ce0 > 0;
        double ce = cloud ? Markups.CloudyRadius(m) : 0;
        // A cloudy box grows by the cloud radius on each side and is then inset by radius plus
        // border width. With inner 0..100, radius 5 and border 2, the rect is 2..98.
        Box outer = new Box(inner.X0 - ce, inner.Y0 - ce, inner.X1 + ce, inner.Y1 + ce);
        Box fr = EngineTypes.TurnedFrame(outer, turn);
        double ins = cloud ? ce + bw : 0;
        if (callout is { } kz)
        {
            // The callout rect is the unturned inner box, and its two vertices run from the anchor
            // to the knee.
            SetRect(a, inner.X0, inner.Y0, inner.X1, inner.Y1);
            _ = calloutsWritten.Add(owner);
            WithPoints([kz.Anchor, kz.Knee], ptsA =>
            {
                _ = Pdfium.EPDFAnnot_SetVertices(a, (Pdfium.FS_POINTF*)ptsA, 2);
            });
            _ = Pdfium.EPDFAnnot_SetIntent(a, "FreeTextCallout");
            _ = Pdfium.EPDFAnnot_SetLineEndings(a, 0, 4); // none, open arrow
        }
        else
        {
            SetRect(a, fr.X0 + ins, fr.Y0 + ins, fr.X1 - ins, fr.Y1 - ins);
        }
        // Contents carries the text only when no font object draws it; with an embedded font the
        // text is drawn by WriteFontText.
        SetString(a, "Contents", embed == 0 ? m.Text : "");
        // A cloudy box gets a zero border width here.
        double drawn = cloud ? 0 : bw;
        // The default-appearance color is the stroke when a border is drawn, otherwise the text
        // color.
        var (dtr, dtg, dtb) = EngineTypes.Rgb(drawn > 0 ? s.Stroke : Markups.TextColorOf(s));
        _ = Pdfium.EPDFAnnot_SetDefaultAppearance(a, daFont, (float)s.FontSize, dtr, dtg, dtb);
        if (s.Align is { } ta)
        {
            _ = Pdfium.EPDFAnnot_SetTextAlignment(a, EngineTypes.AlignOf(ta));
        }
        // A cloudy box is never filled here; otherwise fill is set or explicitly cleared.
        if (s.Fill is not null && !cloud) { SetColor(a, 0, s.Fill); }
        else { _ = Pdfium.EPDFAnnot_ClearColor(a, 0); }
        double[] dash = Markups.LineDash(s, drawn);
        _ = Pdfium.EPDFAnnot_SetBorderStyle(
            a, dash.Length == 0 ? 1 : 2, (float)drawn); // solid or dashed
        if (dash.Length != 0) { WithFloats(dash, ptr => _ = Pdfium.EPDFAnnot_SetBorderDashPattern(a, (float*)ptr, (uint)dash.Length)); }
        // Runs later from the Appearance list: the appearance is generated first, then its strokes
        // are rewritten with the dash pattern.
        after.Appearance.Add(() =>
        {
            GenerateAppearance(a);
            DashAppearance(a, dash, solidHeads: true);
        });
        // Font text is drawn from the Closed list, using the same turn the box frame used.
        if (embed != 0) { after.Closed.Add(() => WriteFontText(page, m, embed, owner, turn)); }
    }
    private static unsafe string DefaultStyle(nint font, MarkupStyle s)
    {
        // A first call with a null buffer returns the needed size, including the terminator, so n
        // ≤ 1 means there is no family name.
        nuint n = Pdfium.FPDFFont_GetFamilyName(font, null, 0);
        if (n <= 1) { return ""; }
        byte[] name = new byte[n];
        fixed (byte* buf = name) { _ = Pdfium.FPDFFont_GetFamilyName(font, buf, n); }
        // A CSS font name cannot carry ";" or ":" unescaped.
        string fam = Encoding.UTF8.GetString(name).TrimEnd('\0').Replace(';', ' ').Replace(':', ' ').Trim();
        if (fam.Length == 0) { return ""; }
        int ia;
        // Italic only when the angle can be read and is nonzero.
        bool italic = Pdfium.FPDFFont_GetItalicAngle(font, &ia) != 0 && ia != 0;
        // Weight 600 and above counts as bold; the color is written in uppercase hex.
        return $"font-family:{fam};font-size:{PdfSyntax.Fixed(s.FontSize, 2)}pt;" +
               (Pdfium.FPDFFont_GetWeight(font) >= 600 ? "font-weight:bold;" : "") +
               (italic ? "font-style:italic;" : "") +
               (s.Align is TextAlign.Center or TextAlign.Right ? $"text-align:{(s.Align == TextAlign.Center ? "center" : "right")};" : "") +
               $"color:{Markups.TextColorOf(s).ToUpperInvariant()};";
    }

    private static unsafe string GetAP(nint a) => Pdfium.ReadUtf16((p, n) => Pdfium.FPDFAnnot_GetAP(a, EngineTypes.ApNormal, (void*)p, n));
    private static void SetAP(nint a, string content) => _ = Pdfium.FPDFAnnot_SetAP(a, EngineTypes.ApNormal, content);
    /// <summary>
    /// After PDFium generates the appearance, its numbers are rewritten by PlainNumbers, and the
    /// stream is stored back only when that changed it.
    /// </summary>
    private static void GenerateAppearance(nint a)
    {
        _ = Pdfium.EPDFAnnot_GenerateAppearance(a);
        string ap = GetAP(a);
        string norm = ap.Length == 0 ? ap : PdfSyntax.PlainNumbers(ap);
        if (norm != ap) { SetAP(a, norm); }
    }
    private static void DashAppearance(nint a, double[] pattern, bool solidHeads = false)
    {
        string ap = GetAP(a);
        // With no appearance or an empty pattern the stream is left untouched.
        if (ap.Length == 0 || pattern.Length == 0) { return; }
        string fixedAp = PdfSyntax.WithDash(ap, pattern, solidHeads);
        if (fixedAp != ap) { SetAP(a, fixedAp); }
    }
    private static void ScaleEndings(nint a, List<double> factors, double w)
    {
        string ap = GetAP(a);
        if (ap.Length == 0) { return; }
        string fixedAp = PdfSyntax.WithEndScales(ap, factors, w);
        if (fixedAp != ap) { SetAP(a, fixedAp); }
    }
    /// <summary>
    /// The EPDF creation call is used when the markup has a status or replies, and the FPDF call
    /// otherwise.
    /// </summary>
    private static nint CreateAnnot(nint page, int st, Markup? data)
        => data is { Status: not null } or { Replies.Count: > 0 }
            ? Pdfium.EPDFPage_CreateAnnot(page, st)
            : Pdfium.FPDFPage_CreateAnnot(page, st);
    /// <summary>
    /// Returns 0 if creation fails. Otherwise the handle stays open for the caller, with the markup
    /// stored as version-1 data.
    /// </summary>
    private static nint StartStamp(nint page, Markup mk, Box b)
    {
        nint a = CreateAnnot(page, EngineTypes.ST.Stamp, mk);
        if (a == 0) { return 0; }
        SetRect(a, b.X0, b.Y0, b.X1, b.Y1);
        _ = Pdfium.FPDFAnnot_SetFlags(a, EngineTypes.FlagsOf(mk));
        _ = Pdfium.EPDFAnnot_SetOpacity(a, (float)mk.Style.Opacity);
        SetString(a, "Contents", mk.Comment);
        SetString(a, "T", mk.Author);
        SetString(a, "Subj", mk.Subject);
        SetString(a, "NM", mk.Id);
        WriteDates(a, mk);
        SetString(a, EngineTypes.DataKey, Json.Write(new StoredData(1, mk, null, null)));
        return a;
    }
    private static void WriteDates(nint a, Markup mk)
    {
        string cr = EngineTypes.PdfDate(mk.Created);
        string md = EngineTypes.PdfDate(mk.Modified);
        if (cr.Length > 0) { SetString(a, "CreationDate", cr); }
        // M falls back to the creation date; when neither date converts, no date key is written.
        if (md.Length > 0 || cr.Length > 0) { SetString(a, "M", md.Length > 0 ? md : cr); }
    }
    /// <summary>
    /// Writes the review status and replies as Text annotations linked to parent by IRT, each
    /// tagged with the markup id under LeaderKey. The status note is a hidden 20 × 20 box at the
    /// top-left of the markup's bounds, and each reply is a zero-size rect at that corner.
    /// </summary>
    private static void WriteReplies(nint page, nint parent, Markup mk)
    {
        Box b = Markups.Bbox(Markups.AllPoints(mk));
        if (mk.Status is { } st)
        {
            nint s = Pdfium.FPDFPage_CreateAnnot(page, EngineTypes.ST.Text);
            if (s != 0)
            {
                SetRect(s, b.X0, b.Y1 - 20, b.X0 + 20, b.Y1);
                _ = Pdfium.FPDFAnnot_SetFlags(s, EngineTypes.FlagHidden | EngineTypes.FlagPrint
                    | EngineTypes.FlagNoZoom | EngineTypes.FlagNoRotate);
                _ = Pdfium.EPDFAnnot_SetLinkedAnnot(s, "IRT", parent);
                SetString(s, "State", st.ToString());
                SetString(s, "StateModel", "Review");
                // An empty or missing StatusBy falls back to the markup's author.
                string who = mk.StatusBy is { Length: > 0 } sb ? sb : mk.Author;
                SetString(s, "T", who);
                SetString(s, "Contents", $"{st} set by {who}");
                SetString(s, "NM", mk.Id + "-status");
                SetString(s, EngineTypes.LeaderKey, mk.Id);
                Pdfium.FPDFPage_CloseAnnot(s);
            }
        }

        // Null replies write nothing.
        foreach (Reply rp in mk.Replies ?? [])
        {
            nint rn = Pdfium.FPDFPage_CreateAnnot(page, EngineTypes.ST.Text);
            if (rn == 0) { continue; }
            SetRect(rn, b.X0, b.Y1, b.X0, b.Y1);
            _ = Pdfium.FPDFAnnot_SetFlags(rn, EngineTypes.FlagPrint | EngineTypes.FlagNoZoom
                | EngineTypes.FlagNoRotate);
            _ = Pdfium.EPDFAnnot_SetLinkedAnnot(rn, "IRT", parent);
            SetString(rn, "T", rp.Author);
            SetString(rn, "Contents", rp.Text);
            SetString(rn, "Subj", "Reply");
            SetString(rn, "NM", rp.Id);
            string rd = EngineTypes.PdfDate(rp.Date);
            // When the reply date does not convert, neither date key is written.
            if (rd.Length > 0) { SetString(rn, "M", rd); SetString(rn, "CreationDate", rd); }
            SetString(rn, EngineTypes.LeaderKey, mk.Id);
            Pdfium.FPDFPage_CloseAnnot(rn);
        }
    }
}
