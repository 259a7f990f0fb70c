/*
 * Holds the pure arithmetic of a tiled text detector and line recognizer over RGBA pages. A page
 * can be box-averaged down, cut into overlapping square tiles and turned into normalized,
 * white-padded CHW tensors. Tile probability maps are merged into a page map by trimming shared
 * halos, and thresholded maps become rotated boxes through flood fill, a convex hull, a
 * minimum-area rectangle, unclip growth and side normalization. Boxes are then resampled into
 * recognizer input, CTC output is greedily decoded, and right-to-left lines can be reordered.
 * Nothing is shared between calls except the readonly constants and tables.
 */
using System.Text.RegularExpressions;

namespace Zalvidor.Ocr;

/// <summary>
/// The tiling, preprocessing, normalization, sampling, hull, and CTC-decode math
/// of PP-OCR as pure arithmetic, so it is testable without model files.
/// </summary>
public static partial class OcrPipeline
{
    /// <summary>
    /// Tile starts advance by DetTile − DetOverlap = 896 pixels, and StitchTile keeps half of each
    /// 128-pixel overlap from either side.
    /// </summary>
    public const int DetTile = 1024;
    public const int DetOverlap = 128;
    public const int RecHeight = 48;

    /// <summary>
    /// Index 0 is applied to the byte at offset 2 of each pixel, which is written to the first
    /// plane, so channel statistics follow the written order rather than byte order.
    /// </summary>
    private static readonly double[] Mean = [0.485, 0.456, 0.406];
    private static readonly double[] Std = [0.229, 0.224, 0.225];

    /// <summary>
    /// Pixels above DetThresh join components, a component needs a mean score of at least
    /// BoxThresh, and rectangles with a side under MinSize are dropped; Unclip is both the growth
    /// ratio and the squareness limit in NormalizeBox.
    /// </summary>
    private const double DetThresh = 0.3;
    private const double BoxThresh = 0.6;
    private const double Unclip = 1.5;
    private const double MinSize = 3;

    // ---------------------------------------------------------------- shrink

    /// <summary>Box-filter downscale by an integer factor; alpha becomes opaque.</summary>
    public static Rgba Shrink(Rgba img, int f)
    {
        // A factor of 1 or less returns the same instance rather than a copy.
        if (f <= 1) return img;
        // Integer division ignores trailing rows and columns that do not fill a whole block, so a
        // width of 1031 with f = 2 gives 515.
        var w = Math.Max(1, img.Width / f);
        var h = Math.Max(1, img.Height / f);
        var data = new byte[w * h * 4];
        var src = img.Data;
        // Every output pixel averages f × f source pixels, so f = 2 divides each channel sum by 4.
        var ox = f * f;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                int r = 0, g = 0, b = 0;
                for (var dy = 0; dy < f; dy++)
                {
                    // Index of the leftmost pixel of block row dy; the inner loop advances one
                    // RGBA pixel (4 bytes) per step.
                    var i = ((y * f + dy) * img.Width + x * f) * 4;
                    for (var dx = 0; dx < f; dx++, i += 4)
                    {
                        r += src[i];
                        g += src[i + 1];
                        b += src[i + 2];
                    }
                }
                var o = (y * w + x) * 4;
                // Rounding is half-to-even, so an average of 126.5 becomes 126 and 127.5 becomes
                // 128.
                data[o] = Clamp((double)r / ox);
                data[o + 1] = Clamp((double)g / ox);
                data[o + 2] = Clamp((double)b / ox);
                // Source alpha is never read.
                data[o + 3] = 255;
            }
        return new Rgba(w, h, data);
    }

    static byte Clamp(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v, MidpointRounding.ToEven)));

    // ---------------------------------------------------------------- tiling

    /// <summary>The tiling — overlapping 1024×1024 tiles, the last one in each direction clamped to the edge.</summary>
    public static List<(int X, int Y, int W, int H)> TilesOf(int w, int h)
    {
        // One-axis start positions: a side no longer than a tile gets a single start at 0.
        static List<int> Starts(int n)
        {
            if (n <= DetTile) return [0];
            var step = DetTile - DetOverlap;
            // For n = 2000, (2000 − 1024) / 896 rounds up to 2, giving 3 starts: 0, 896 and
            // min(1792, 976) = 976, so the last tile sits flush with the edge and overlaps its
            // neighbour by more than 128.
            var count = (int)Math.Ceiling((double)(n - DetTile) / step) + 1;
            return Enumerable.Range(0, count).Select(i => Math.Min(i * step, n - DetTile)).ToList();
        }
        // Rows form the outer loop, so tiles come out row by row; a tile's size is cut to what
        // remains of the page, so a 600-pixel-wide page gives 600-wide tiles.
        return [.. Starts(h).SelectMany(y => Starts(w).Select(x => (x, y, Math.Min(DetTile, w - x), Math.Min(DetTile, h - y))))];
    }

    /// <summary>ImageNet mean/std normalization + white padding to a multiple of 32, CHW float32.</summary>
    public static (float[] Tensor, int W, int H) DetInput(Rgba img, (int X, int Y, int W, int H) t)
    {
        // Each side rounds up to a multiple of 32 with a minimum of 32: a 1000-pixel tile becomes
        // 1024 and a 10-pixel tile becomes 32.
        var w = Math.Max(32, (int)Math.Ceiling(t.W / 32.0) * 32);
        var h = Math.Max(32, (int)Math.Ceiling(t.H / 32.0) * 32);
        var plane = w * h;
        var tensor = new float[3 * plane];
        var src = img.Data;
        // Channels are written in BGR order.
        var pad = Enumerable.Range(0, 3).Select(c => (float)((1 - Mean[c]) / Std[c])).ToArray();
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var o = y * w + x;
                // Cells beyond the tile's real size get the normalized value of pure white in
                // every channel.
                if (x >= t.W || y >= t.H)
                {
                    tensor[o] = pad[0];
                    tensor[plane + o] = pad[1];
                    tensor[2 * plane + o] = pad[2];
                    continue;
                }
                // The tile offset maps tensor cell (x, y) to page pixel (t.X + x, t.Y + y).
                var i = ((t.Y + y) * img.Width + t.X + x) * 4;
                tensor[o] = (float)((src[i + 2] / 255.0 - Mean[0]) / Std[0]);
                tensor[plane + o] = (float)((src[i + 1] / 255.0 - Mean[1]) / Std[1]);
                tensor[2 * plane + o] = (float)((src[i] / 255.0 - Mean[2]) / Std[2]);
            }
        // The padded size is returned, and every plane in the tensor has that size.
        return (tensor, w, h);
    }

    // ---------------------------------------------------------------- hull

    private static List<(double X, double Y)> Hull(List<(double X, double Y)> pts)
    {
        // Sorts the caller's list in place, which is why MinAreaRect passes a copy; with fewer
        // than three points the sorted list is returned as it is.
        pts.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        if (pts.Count < 3) return pts;
        static double Cross((double X, double Y) o, (double X, double Y) a, (double X, double Y) b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var lower = new List<(double X, double Y)>();
        var upper = new List<(double X, double Y)>();
        foreach (var p in pts)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], p) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(p);
        }
        for (var i = pts.Count - 1; i >= 0; i--)
        {
            var p = pts[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], p) <= 0) upper.RemoveAt(upper.Count - 1);
            upper.Add(p);
        }
        // The last point of each chain is the first of the other, so each is removed once before
        // joining to avoid listing the two end points twice.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>Hull-of-points rotating-calipers minimum-area box.</summary>
    public static (double Cx, double Cy, double Width, double Height, double Angle) MinAreaRect(
        List<(double X, double Y)> points)
    {
        // A single point yields a zero-size rectangle at that point.
        var hull = Hull([.. points]);
        if (hull.Count == 1)
            return (hull[0].X, hull[0].Y, 0, 0, 0);
        var best = double.PositiveInfinity;
        (double Cx, double Cy, double Width, double Height, double Angle) res = default;
        // One side of a minimum-area rectangle lies along a hull edge, so each edge direction is
        // tried: all hull points are projected onto the edge (a) and its normal (b), and the
        // spread of each projection gives that orientation's bounding rectangle.
        for (var i = 0; i < hull.Count; i++)
        {
            var ex = hull[i];
            var en = hull[(i + 1) % hull.Count];
            var elen = Math.Sqrt((en.X - ex.X) * (en.X - ex.X) + (en.Y - ex.Y) * (en.Y - ex.Y));
            if (elen == 0) continue;
            var ux = (en.X - ex.X) / elen;
            var uy = (en.Y - ex.Y) / elen;
            double minA = double.PositiveInfinity, maxA = double.NegativeInfinity;
            double minB = double.PositiveInfinity, maxB = double.NegativeInfinity;
            foreach (var p in hull)
            {
                var a = p.X * ux + p.Y * uy;
                var b = -p.X * uy + p.Y * ux;
                if (a < minA) minA = a;
                if (a > maxA) maxA = a;
                if (b < minB) minB = b;
                if (b > maxB) maxB = b;
            }
            var area = (maxA - minA) * (maxB - minB);
            // Ties keep the earlier edge.
            if (area >= best) continue;
            best = area;
            var ca = (minA + maxA) / 2;
            var cb = (minB + maxB) / 2;
            // The centre is rotated back from edge coordinates to page coordinates, and Width runs
            // along the edge direction. A square with corners (0,0), (2,2) gives centre (1,1),
            // size 2 × 2 and angle 0 on its first edge.
            res = (ca * ux - cb * uy, ca * uy + cb * ux, maxA - minA, maxB - minB, Math.Atan2(uy, ux));
        }
        return res;
    }

    // ---------------------------------------------------------------- boxes

    /// <summary>
    /// Makes the width the long side and wraps the angle into (−π/2, π/2]. A box
    /// that is nearly square (width under 1.5 × height) and tilted by more than
    /// π/4 has its sides swapped once more and its angle turned back by π/2.
    /// </summary>
    public static RBox NormalizeBox(RBox b)
    {
        // Wraps an angle into (−π/2, π/2] by whole turns of π, since a rectangle looks the same
        // after a half turn.
        static double Wrap(double g)
        {
            while (g <= -Math.PI / 2) g += Math.PI;
            while (g > Math.PI / 2) g -= Math.PI;
            return g;
        }
        var w = b.W;
        var h = b.H;
        var ang = b.Angle;
        // Swapping the sides moves the width axis onto the old height axis, so the angle turns by
        // π/2.
        if (h > w)
        {
            var t = h;
            h = w;
            w = t;
            ang += Math.PI / 2;
        }
        ang = Wrap(ang);
        // Example: W = 10, H = 8 at angle 1.0 rad passes 10 < 12 and 1.0 > π/4, so it becomes W =
        // 8, H = 10 at angle about −0.571.
        if (w < h * Unclip && Math.Abs(ang) > Math.PI / 4)
        {
            var t = h;
            h = w;
            w = t;
            ang = Wrap(ang - Math.PI / 2);
        }
        return b with { W = w, H = h, Angle = ang };
    }

    /// <summary>Grid → components (4-connectivity) → min-area rect + unclip, in one pass.</summary>
    public static List<RBox> BoxesFromMap(float[] prob, int W, int tw, int th, int tile)
    {
        // Rows in prob are W cells long, but only the first tw columns and th rows are read;
        // visited marks cells already assigned to a component.
        var visited = new byte[W * th];
        var boxes = new List<RBox>();
        var stack = new Stack<int>();
        for (var start = 0; start < W * th; start++)
        {
            // Each unvisited cell above the threshold inside the tile seeds a new component, so
            // every such cell belongs to exactly one component.
            if (start % W >= tw || visited[start] != 0 || prob[start] <= DetThresh) continue;
            int n = 0;
            double scoreSum = 0;
            var outline = new List<(double X, double Y)>();
            stack.Push(start);
            visited[start] = 1;
            // An explicit stack keeps large components from running out of call-stack depth.
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                var x = p % W;
                var y = (p - x) / W;
                n++;
                scoreSum += prob[p];
                var edge = false;
                foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                {
                    // A neighbour outside the tile counts as background, so a component touching
                    // the tile border has that side on its outline.
                    if (nx < 0 || ny < 0 || nx >= tw || ny >= th) { edge = true; continue; }
                    var np = ny * W + nx;
                    if (prob[np] <= DetThresh) { edge = true; continue; }
                    if (visited[np] != 0) continue;
                    visited[np] = 1;
                    stack.Push(np);
                }
                if (edge)
                {
                    // A pixel on the component boundary contributes its four corners —
                    // the true min-area rect depends only on the component's outline.
                    outline.Add((x, y));
                    // Pixel (x, y) covers the unit square from (x, y) to (x + 1, y + 1), so box
                    // coordinates are in pixel-edge units.
                    outline.Add((x + 1, y));
                    outline.Add((x, y + 1));
                    outline.Add((x + 1, y + 1));
                }
            }
            // Components of fewer than 4 pixels, or with a mean probability below 0.6, are
            // dropped.
            if (n < 4 || scoreSum / n < BoxThresh) continue;
            var mr = MinAreaRect(outline);
            if (Math.Min(mr.Width, mr.Height) < MinSize) continue;
            // Growth distance is area × 1.5 / perimeter, added on every side: a 30 × 10 rectangle
            // gets u = 450 / 80 = 5.625 and becomes 41.25 × 21.25.
            var u = mr.Width * mr.Height * Unclip / (2 * (mr.Width + mr.Height));
            boxes.Add(NormalizeBox(new RBox(mr.Cx, mr.Cy, mr.Width + 2 * u, mr.Height + 2 * u,
                mr.Angle, scoreSum / n, tile)));
        }
        return boxes;
    }

    /// <summary>
    /// Corners start at (−W/2, −H/2) in the box frame and go round; with angle 0 in y-down
    /// coordinates that is top-left, top-right, bottom-right, bottom-left. Centre (10, 5) with size
    /// 4 × 2 gives (8,4), (12,4), (12,6), (8,6).
    /// </summary>
    public static (double X, double Y)[] QuadOf(RBox b)
    {
        var ux = Math.Cos(b.Angle);
        var uy = Math.Sin(b.Angle);
        var vx = -uy;
        var vy = ux;
        (double, double) Pt(int su, int sv)
            => (b.Cx + ux * su * b.W / 2 + vx * sv * b.H / 2,
                b.Cy + uy * su * b.W / 2 + vy * sv * b.H / 2);
        return [Pt(-1, -1), Pt(1, -1), Pt(1, 1), Pt(-1, 1)];
    }

    // ---------------------------------------------------------------- stitch

    /// <summary>
    /// Overlap stitching: a tile drops a 64 px halo along each edge it shares with
    /// another tile and copies the rest of its probability map into the page map.
    /// </summary>
    public static void StitchTile(float[] map, int mapW, int mapH, float[] prob, int W,
        (int X, int Y, int W, int H) t)
    {
        // The halo is trimmed only on sides that face another tile, never at the page border.
        const int halo = DetOverlap / 2;
        // With tiles at 0 and 896, the first keeps columns up to 960 and the second starts at 896
        // + 64 = 960, so they meet exactly. Where the last tile is clamped, the kept parts
        // overlap, and whichever tile is stitched later wins.
        var x0 = t.X > 0 ? halo : 0;
        var x1 = t.X + t.W < mapW ? t.W - halo : t.W;
        var y0 = t.Y > 0 ? halo : 0;
        var y1 = t.Y + t.H < mapH ? t.H - halo : t.H;
        for (var yy = y0; yy < y1; yy++)
            Array.Copy(prob, yy * W + x0, map, (t.Y + yy) * mapW + t.X + x0, x1 - x0);
    }

    // ---------------------------------------------------------------- sampling

    /// <summary>
    /// Rotated-rect → axis-aligned crop, bilinear. CHW float32 for one region.
    /// norm(value, channel) selects the model's input scale.
    /// </summary>
    public static void SampleBox(Rgba img, RBox b, int outW, int outH,
        Func<double, int, double> norm, float[] into, int offset, int stride)
    {
        // u runs along the box width at the box angle and v is its normal, the same frame QuadOf
        // uses.
        var ct = Math.Cos(b.Angle);
        var st = Math.Sin(b.Angle);
        var vx = -st;
        var vy = ct;
        // Source pixels per output pixel on each axis.
        var srcX = b.W / outW;
        var srcY = b.H / outH;
        // Supersampling: one point per destination pixel aliases whole strokes out.
        var med = (int)Math.Ceiling(Math.Max(srcX, srcY) / 1.5);
        var k = Math.Min(4, Math.Max(1, med));
        // Output uses planar layout with rows stride long, so offset places this region inside a
        // wider shared buffer.
        var plane = outH * stride;
        var W = img.Width;
        var H = img.Height;
        var src = img.Data;

        // A point off the page reads as white.
        double Px(double x, double y, int c)
        {
            // The check is per sample point, so a point partly off the page averages in white.
            if (x < 0 || y < 0 || x > W - 1 || y > H - 1) return 255;
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            // Neighbours are clamped only when a point lies exactly on the last row or column.
            var x1 = Math.Min(W - 1, x0 + 1);
            var y1 = Math.Min(H - 1, y0 + 1);
            var fx = x - x0;
            var fy = y - y0;
            double At(int xx, int yy) => src[(yy * W + xx) * 4 + c];
            return (At(x0, y0) * (1 - fx) + At(x1, y0) * fx) * (1 - fy)
                + (At(x0, y1) * (1 - fx) + At(x1, y1) * fx) * fy;
        }

        // The box corner at (−W/2, −H/2) in the box frame, where the u and v offsets start.
        var sx0 = b.Cx - ct * b.W / 2 - vx * b.H / 2;
        var sy0 = b.Cy - st * b.W / 2 - vy * b.H / 2;
        for (var y = 0; y < outH; y++)
        {
            for (var x = 0; x < outW; x++)
            {
                double r = 0, g = 0, bl = 0;
                for (var sy = 0; sy < k; sy++)
                    for (var sx = 0; sx < k; sx++)
                    {
                        // Each sample sits at the centre of one k × k sub-cell of the destination
                        // pixel.
                        var u = (x + (sx + 0.5) / k) * srcX;
                        var v = (y + (sy + 0.5) / k) * srcY;
                        // Subtracting 0.5 turns the pixel-edge box coordinates into the
                        // pixel-centre coordinates that bilinear lookup uses.
                        var hx = sx0 + ct * u + vx * v - 0.5;
                        var hy = sy0 + st * u + vy * v - 0.5;
                        r += Px(hx, hy, 0);
                        g += Px(hx, hy, 1);
                        bl += Px(hx, hy, 2);
                    }
                var n = k * k;
                var p = offset + y * stride + x;
                // The first plane takes the byte-2 average with norm channel 0, the same order
                // DetInput writes.
                into[p] = (float)norm(bl / n, 0);
                into[plane + p] = (float)norm(g / n, 1);
                into[2 * plane + p] = (float)norm(r / n, 2);
            }
        }
    }

    /// <summary>ImageNet mean/std normalization.</summary>
    public static double OriNorm(double v, int c) => (v / 255.0 - Mean[c]) / Std[c];

    /// <summary>(v/255 − 0.5) / 0.5</summary>
    public static double RecNorm(double v, int c) => v / 127.5 - 1;

    // ---------------------------------------------------------------- recognition

    public static RBox FlipBox(RBox b)
        => b with { Angle = b.Angle + (b.Angle > 0 ? -Math.PI : Math.PI) };

    /// <summary>
    /// The width keeps the box aspect at height 48 and is clamped to [16, 3200], with heights under
    /// 1 treated as 1: W = 200 and H = 30 gives 320.
    /// </summary>
    public static int RecWidth(RBox b) =>
        Math.Max(16, Math.Min(3200, (int)Math.Round(RecHeight * b.W / Math.Max(1, b.H), MidpointRounding.AwayFromZero)));

    /// <summary>
    /// CTC greedy decode — argmax + consecutive-dedupe + blank removal. Real spaces
    /// are emitted and de-duplicated, not stripped; trailing spaces are dropped.
    /// </summary>
    public static (string Text, double Confidence, double[] CharX) CtcDecode(
        ReadOnlySpan<float> probs, int T, int C, string[] chars)
    {
        // probs holds T rows of C scores; class 0 is blank and class c decodes to chars[c − 1].
        var outChars = new List<(string C, double X)>();
        double sum = 0;
        var count = 0;
        var prev = -1;
        for (var t = 0; t < T; t++)
        {
            // A strict comparison keeps the lowest index on ties.
            var best = 0;
            var bestP = -1f;
            for (var c = 0; c < C; c++)
            {
                var p = probs[t * C + c];
                if (p <= bestP) continue;
                bestP = p;
                best = c;
            }
            // A class repeated on back-to-back frames is emitted once, and a blank frame between
            // two repeats lets a doubled letter through, because prev also tracks blanks.
            if (best != 0 && best != prev)
            {
                // Classes beyond the table decode as a space.
                var ch = best <= chars.Length ? chars[best - 1] : " ";
                // A whitespace token becomes one " ", and only after a non-space, so leading and
                // repeated spaces vanish. X is the frame centre as a fraction: with T = 80, frame
                // 0 gives 0.00625.
                if (!Regex.IsMatch(ch, "\\s")) outChars.Add((ch, (t + 0.5) / T));
                else if (outChars.Count > 0 && outChars[^1].C != " ")
                    outChars.Add((" ", (t + 0.5) / T));
                // Confidence averages the winning scores of every emitted step, including spaces
                // that were dropped.
                sum += bestP;
                count++;
            }
            prev = best;
        }
        while (outChars.Count > 0 && outChars[^1].C == " ") outChars.RemoveAt(outChars.Count - 1);
        // CharX holds one position per emitted token, not per UTF-16 char of Text.
        return (string.Concat(outChars.Select(x => x.C)), count > 0 ? sum / count : 0,
            outChars.Select(x => x.X).ToArray());
    }

    // A Latin letter, ASCII digit or common punctuation stays in left-to-right order.
    [GeneratedRegex("[a-zA-Z0-9 :*./%+\\-]")]
    private static partial Regex LtrRun();

    /// <summary>
    /// Reverses a line into visual order: each run of left-to-right characters keeps
    /// its inner order, while the runs and every other character are reversed.
    /// </summary>
    public static List<T> ArabicOrderOf<T>(List<T> items, Func<T, string> c)
    {
        // Each non-matching item is its own run and consecutive matching items share one. With a,
        // b, c non-matching and 1, 2 matching, a b 1 2 c becomes c 1 2 b a.
        var runs = new List<List<T>>();
        var cur = new List<T>();
        foreach (var it in items)
        {
            // IsMatch succeeds if any character of the item's string matches, and space counts as
            // left-to-right.
            if (LtrRun().IsMatch(c(it))) cur.Add(it);
            else
            {
                if (cur.Count > 0) runs.Add(cur);
                runs.Add([it]);
                cur = [];
            }
        }
        // The last left-to-right run is flushed before the run order is reversed.
        if (cur.Count > 0) runs.Add(cur);
        runs.Reverse();
        return [.. runs.SelectMany(p => p)];
    }

    /// <summary>
    /// Splitting into code points keeps a surrogate pair from being split and reordered.
    /// </summary>
    public static string ArabicOrder(string s)
        => string.Concat(ArabicOrderOf(CodePoints(s), x => x));

    /// <summary>
    /// A single character from the Arabic, Arabic Supplement or Arabic presentation-form ranges is
    /// enough for a match.
    /// </summary>
    [GeneratedRegex("[؀-ۿݐ-ݿﭐ-﷿ﹰ-\uFEFF]")]
    private static partial Regex ArabicLetter();

    /// <summary>Whether the string holds an Arabic letter and needs ordering — a Latin string needs none.</summary>
    public static bool HasArabic(string s) => ArabicLetter().IsMatch(s);

    /// <summary>Code points, so a surrogate pair stays one character.</summary>
    public static List<string> CodePoints(string s)
    {
        var o = new List<string>();
        for (var i = 0; i < s.Length; i++)
            o.Add(char.IsHighSurrogate(s[i]) && i + 1 < s.Length ? s.Substring(i++, 2) : s[i].ToString());
        return o;
    }
}
