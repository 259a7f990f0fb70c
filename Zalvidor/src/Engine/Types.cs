using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zalvidor.Model;
using Zalvidor.Native;

namespace Zalvidor.Engine;

public sealed record StoredData(int V, Markup Markup, PageScale? Scale = null, Written? W = null);

public sealed class ImportedSlot
{
    public int Index;
    public required string Id;
    public required string Snap;
    public bool Rewrite;
    public bool Native;

    public ImportedSlot With(int index) =>
        new() { Index = index, Id = Id, Snap = Snap, Rewrite = Rewrite, Native = Native };
}

public sealed class NativePage
{
    public required Dictionary<uint, (string Id, int Flags)> Objs;
    public required HashSet<int> Indices;
    public HashSet<string>? Shown;
}

/// <summary>
/// Decoded image: pixel width, height and raw pixel data.
/// </summary>
public sealed record RawImage(int W, int H, byte[] Data);

/// <summary>
/// PDF page geometry: displayed size, effective rotation, the page-to-device matrix snapped to 1/1000,
/// and the page's UserUnit.
/// </summary>
public static class PageGeometry
{
    /// <summary>Geometry of a loaded page, rendered at <paramref name="rotate"/> quarter turns; the matrix comes from
    /// <c>FPDF_PageToDevice</c> on a canvas scaled ×1000.</summary>
    public static unsafe PageInfo Of(nint page, int index, int rotate = 0)
    {
        // Normalises any quarter-turn count into 0..3, e.g. −1 → 3.
        int r = (rotate % 4 + 4) % 4;
        double w = Pdfium.FPDF_GetPageWidthF(page), h = Pdfium.FPDF_GetPageHeightF(page);
        double dw = r % 2 == 1 ? h : w, dh = r % 2 == 1 ? w : h;
        // Canvas size in thousandths, e.g. 612.3 → 612300.
        int sx = (int)Math.Floor(dw * 1000 + 0.5), sy = (int)Math.Floor(dh * 1000 + 0.5);
        return new PageInfo(index, dw, dh, (Pdfium.FPDFPage_GetRotation(page) + r) % 4, AffineOf((x, y) =>
        {
            int dx, dy;
            Pdfium.FPDF_PageToDevice(page, 0, 0, sx, sy, r, x, y, &dx, &dy);
            return new Pt(dx / 1000.0, dy / 1000.0);
        }), 1);
    }

    /// <summary>PDFium UserUnit (1 user unit = multiple of 1/72 in; default 1), used only when
    /// <c>EPDF_GetPageUserUnitByIndex</c> succeeds with a finite value &gt; 0 — otherwise 1.</summary>
    public static unsafe double UserUnitOf(nint doc, int index)
    {
        float u = 1f;
        return Pdfium.EPDF_GetPageUserUnitByIndex(doc, index, &u) != 0 && float.IsFinite(u) && u > 0f ? u : 1f;
    }

    /// <summary>Sample <paramref name="map"/> at the origin and on both axes, SNAP each ×1000, build the matrix affine.</summary>
    private static Mat AffineOf(Func<double, double, Pt> map)
    {
        double Snap(double v) => Math.Floor(v * 1000 + 0.5) / 1000 + 0; // +0 maps −0.0 → +0.0
        // The map is affine, so differences over 100 units give the per-unit coefficients with a
        // hundredth of the integer rounding error.
        var p00 = map(0, 0); var px = map(100, 0); var py = map(0, 100);
        return new Mat(Snap((px.X - p00.X) / 100), Snap((px.Y - p00.Y) / 100), Snap((py.X - p00.X) / 100), Snap((py.Y - p00.Y) / 100), Snap(p00.X), Snap(p00.Y));
    }

    /// <summary>
    /// Page geometry read by page index without loading the page: the visible area is the MediaBox intersected with the
    /// CropBox, turned upright by the page's /Rotate, and it must match <c>FPDF_GetPageSizeByIndexF</c> — otherwise
    /// <c>null</c>. The matrix maps PDF user space to the device canvas (×1000) at <paramref name="rotate"/> extra quarter
    /// turns; <paramref name="as"/> overrides the page number put into the result.
    /// </summary>
    public static unsafe PageInfo? At(nint doc, int index, int rotate = 0, int? @as = null)
    {
        // a box is degenerate when it has no positive extent on either axis
        bool Empty(float[] bw) => !(bw[0] < bw[2] && bw[1] < bw[3]);
        float[]? BoundsOf(int type)
        {
            Pdfium.FS_RECTF rc;
            if (Pdfium.EPDF_GetPageBoxByIndex(doc, index, type, &rc) == 0) return null;
            // Reorders corners so a box given with swapped edges still reads as [left, bottom,
            // right, top].
            return new[] { Math.Min(rc.Left, rc.Right), Math.Min(rc.Top, rc.Bottom), Math.Max(rc.Left, rc.Right), Math.Max(rc.Top, rc.Bottom) };
        }
        Pdfium.FS_SIZEF sz;
        if (Pdfium.FPDF_GetPageSizeByIndexF(doc, index, &sz) == 0) return null;
        float w0 = sz.Width, h0 = sz.Height;          // the page size as PDFium reports it
        int ir;
        if (Pdfium.EPDF_GetPageRotateByIndex(doc, index, &ir) == 0) return null;
        // Negative /Rotate wraps: −90 → −1 → 3. Values that are not multiples of 90 truncate
        // toward zero.
        int E = ir / 90 % 4; if (E < 0) E += 4;
        float[]? b0 = BoundsOf(0); if (b0 == null || Empty(b0)) return null; // MediaBox
        float[]? b1 = BoundsOf(1); // CropBox
        float left, bot, right, top;
        // A missing or degenerate CropBox falls back to the bare MediaBox.
        if (b1 != null && !Empty(b1)) { left = Math.Max(b1[0], b0[0]); bot = Math.Max(b1[1], b0[1]); right = Math.Min(b1[2], b0[2]); top = Math.Min(b1[3], b0[3]); }
        else { left = b0[0]; bot = b0[1]; right = b0[2]; top = b0[3]; }
        float up1Width = E % 2 == 1 ? top - bot : right - left, up1Height = E % 2 == 1 ? right - left : top - bot;
        // Returns null if the size rebuilt from the boxes differs from PDFium's by more than 1e-3.
        // A CropBox that misses the MediaBox gives a negative extent and also ends here.
        if (!(w0 > 0f && h0 > 0f) || (float)Math.Abs(up1Width - w0) > 1e-3 || (float)Math.Abs(up1Height - h0) > 1e-3) return null;
        // user space → upright page space for the page's own /Rotate
        float[] upright = E switch
        {
            0 => new[] { 1f, 0f, 0f, 1f, -left, -bot },
            1 => new[] { 0f, -1f, 1f, 0f, -bot, right },
            2 => new[] { -1f, 0f, 0f, -1f, right, top },
            _ => new[] { 0f, 1f, -1f, 0f, top, -left },
        };
        int r = (rotate % 4 + 4) % 4;
        double dw = r % 2 == 1 ? h0 : w0, dh = r % 2 == 1 ? w0 : h0;
        int sx = (int)Math.Floor(dw * 1000 + 0.5), sy = (int)Math.Floor(dh * 1000 + 0.5);
        float t = sx, u = sy;
        // device positions of the upright page's origin, top-left and bottom-right corners
        float[] corners = r switch
        {
            0 => new[] { 0f, u, 0f, 0f, t, u },
            1 => new[] { 0f, 0f, t, 0f, 0f, u },
            2 => new[] { t, 0f, t, u, 0f, 0f },
            _ => new[] { t, u, 0f, u, t, 0f },
        };
        // Maps the upright page (0..w0, 0..h0) onto the canvas from the three corners. For r = 0
        // on a 612×792 page it gives {1000, 0, 0, −1000, 0, 792000}, flipping y so the page bottom
        // lands at canvas row 792000.
        float[] device = { (corners[4] - corners[0]) / w0, (corners[5] - corners[1]) / w0, (corners[2] - corners[0]) / h0, (corners[3] - corners[1]) / h0, corners[0], corners[1] };
        // Composes upright then device in row-vector form, (x, y, 1)·M, so user space goes
        // straight to canvas units.
        float[] m =
        {
            upright[0] * device[0] + upright[1] * device[2], upright[0] * device[1] + upright[1] * device[3],
            upright[2] * device[0] + upright[3] * device[2], upright[2] * device[1] + upright[3] * device[3],
            upright[4] * device[0] + upright[5] * device[2] + device[4], upright[4] * device[1] + upright[5] * device[3] + device[5],
        };
        Pt Map(double x, double y)
        {
            float fx = (float)x, fy = (float)y;
            // Rounds to whole canvas units before dividing by 1000, so results sit on the same
            // 1/1000 grid as the integer device points used by Of.
            return new Pt(RoundAway(m[0] * fx + m[2] * fy + m[4]) / 1000.0, RoundAway(m[1] * fx + m[3] * fy + m[5]) / 1000.0);
        }
        return new PageInfo(@as ?? index, dw, dh, (E + r) % 4, AffineOf(Map), UserUnitOf(doc, index));
    }

    /// <summary>
    /// Rounds halves away from zero on both signs. The +0 turns −0.0 into +0.0.
    /// </summary>
    internal static double RoundAway(float v) =>
        (v < 0f ? -Math.Round(-(double)v, MidpointRounding.AwayFromZero) : Math.Round((double)v, MidpointRounding.AwayFromZero)) + 0;
}
