using Zalvidor.Model;
namespace Zalvidor.Markups;

/// A <c>TableData</c> grid: rows, columns, what's in each cell. Column/row
/// share weights live in <c>TableData</c> so drag-resized proportions survive;
/// optional per-cell formats and merge blocks ride in the same payload.
public sealed class TableKind : Kind
{
    /// Every parameter of the grid derived in one pass: fitted rectangle, the
    /// quadrant the two locked corners landed in, share-weighted edges in fitted
    /// space, and both coordinate maps — P → PDF user space (drawing), Back →
    /// normalized fitted space (editing), so neither mapping is written twice.
    public sealed record Frame(
        TableData T, int Q, double W, double H,
        Func<double, double, Pt> P, Func<Pt, (double X, double Y)> Back,
        double[] Xs, double[] Ys);

    private static readonly Pt[] Dirs = { new(1, 0), new(0, 1), new(-1, 0), new(0, -1) };

    /// A new grid with an empty cell per row and column, a header row, and the
    /// given quarter-turn rotation.
    public static TableData NewTable(int rot, int rows = 3, int cols = 3)
        => new()
        {
            Rows = rows, Cols = cols, Header = true, Rot = rot,
            Cells = Enumerable.Range(0, rows).Select(_ => Enumerable.Repeat("", cols).ToList()).ToList(),
        };

    /// The quarter turn whose direction points furthest along the matrix's
    /// horizontal axis — lets a new grid read upright on a rotated page.
    public static int UprightTurn(Mat matrix)
    {
        int turn = 0;
        for (int k = 1; k < 4; k++)
            if (matrix.A * Dirs[k].X + matrix.C * Dirs[k].Y > matrix.A * Dirs[turn].X + matrix.C * Dirs[turn].Y)
                turn = k;
        return turn;
    }

    // MARK: – geometry

    /// <summary>
    /// Every parameter of the grid, returned as a <c>Frame</c>: the fitted
    /// rectangle inside the stroke, the quadrant the two locked corners
    /// landed in, the share-weighted edges in fitted space, and the two
    /// maps — `P` carries fitted space onto the page and `Back` undoes it,
    /// so neither mapping is written twice and the anchoring can't drift.
    /// </summary>
    public static Frame TableFrame(Markup m)
    {
        TableData t = m.Table!;
        Box b = Model.Markups.Bbox(m.Points);
        double inset = Math.Max(0, m.Style.Width) / 2;
        // Normalizes any rotation, including negative ones, to 0..3; for example, -1 becomes 3.
        int q = ((t.Rot % 4) + 4) % 4;
        Pt u = Dirs[q];
        Pt v = new(-u.Y, u.X);
        double x0 = b.X0 + inset, y0 = b.Y0 + inset;
        double x1 = b.X1 - inset, y1 = b.Y1 - inset;
        var corners = new[] { new Pt(x0, y0), new Pt(x1, y0), new Pt(x1, y1), new Pt(x0, y1) };
        // The origin is the corner no further along u or v than any other, so fitted (0,0) sits
        // there for every quarter turn. The 1e-9 slack lets a box collapsed by the inset still
        // settle on a corner. For q = 1, u = (0,1) and v = (-1,0), which gives (x1, y0).
        Pt origin = corners.Aggregate((a, c) =>
            c.X * u.X + c.Y * u.Y <= a.X * u.X + a.Y * u.Y + 1e-9 &&
            c.X * v.X + c.Y * v.Y <= a.X * v.X + a.Y * v.Y + 1e-9 ? c : a);
        // On odd quarter turns fitted X runs along page y, so width and height swap. Both are
        // floored at 1.
        double w = Math.Max(1, q % 2 == 1 ? y1 - y0 : x1 - x0);
        double h = Math.Max(1, q % 2 == 1 ? x1 - x0 : y1 - y0);
        return new Frame(t, q, w, h,
            (X, Y) => new Pt(origin.X + X * u.X + Y * v.X, origin.Y + X * u.Y + Y * v.Y),
            p => ((p.X - origin.X) * u.X + (p.Y - origin.Y) * u.Y,
                  (p.X - origin.X) * v.X + (p.Y - origin.Y) * v.Y),
            Edges(t.ColW, t.Cols, w, 0, 1), Edges(t.RowH, t.Rows, h, h, -1));
    }

    /// Edge rows along one axis from share weights, in fitted space (stays pure: no page
    /// matrices in the grid model).
    static double[] Edges(double[]? shares, int n, double size, double start, int dir)
    {
        // Null shares mean equal lines. Shares are taken to sum to 1, so the last edge lands at
        // start + dir * size.
        var s = shares ?? Enumerable.Repeat(1.0 / n, n).ToArray();
        var edges = new List<double> { start };
        foreach (var share in s) edges.Add(edges[edges.Count - 1] + dir * share * size);
        return edges.ToArray();
    }

    /// Saved as a stamp composed from the same shapes the editor draws.
    public override PdfSpec Pdf { get; } = new Spec();

    sealed class Spec : PdfSpec
    {
        public override PdfSubtype Subtype => PdfSubtype.Stamp;
        public override bool Composes => true;
        public override void Compose(Markup m, IAnnotComposer c) => c.Drawing(m, m.Points, TableShapes(m));
    }

    public override MarkupType Type => MarkupType.Table;
    public override Gesture Gesture => Gesture.Box;
    public override bool Snaps => true;

    public override MarkupStyle DefaultStyle() => S("#000000", "#e5e7eb", 0.75, 1, 10);

    public override void Draw(
        Markup m, DrawCtx ctx, List<Vis> body, List<Hit> hit)
    {
        body.Add(new PageShapesVis(TableShapes(m), ctx.Matrix));
        hit.Add(new Hit(new PolyGeo(ctx.D(Zalvidor.Markups.Draw.BoxOutline(m.Points)), true)));
    }

    public override List<PageHandle> Handles(Markup m)
        => Zalvidor.Markups.Draw.BoxHandles(m);

    public override void Snap(
        Markup m, ISnapSink sink)
    {
        sink.Loop(Zalvidor.Markups.Draw.BoxOutline(m.Points));
    }

    public override bool Touches(Markup m, IHitKit hit)
        => hit.Area(m.Points);

    // MARK: – format, spans, structure (the model verbs)

    public static string FmtKey(int r, int c) => $"{r},{c}";
    public static CellFormat FmtOf(TableData t, int r, int c)
        => t.Fmt != null && t.Fmt.TryGetValue(FmtKey(r, c), out var f) ? f : new CellFormat();

    /// The merge block owning a cell, else the cell's own 1x1.
    public static TableMerge BlockAt(TableData t, int r, int c)
        => t.Merges?.FirstOrDefault(m => r >= m.R && r < m.R + m.Rs && c >= m.C && c < m.C + m.Cs)
           ?? new TableMerge(r, c, 1, 1);

    /// Every merge block as (row, col, rowSpan, colSpan), each once.
    public static List<TableMerge> Blocks(TableData t)
    {
        var result = new List<TableMerge>();
        for (int r = 0; r < t.Rows; r++)
            for (int c = 0; c < t.Cols; c++)
            {
                // Anchor cell of each block only (a slave reports its anchor's coverage).
                var b = BlockAt(t, r, c);
                // Only a block's anchor adds it, so each block appears once.
                if (b.R == r && b.C == c) result.Add(b);
            }
        return result;
    }

    /// Grow the selection to whole merge blocks so an action never half-applies.
    public static CellRange WholeRange(TableData t, CellRange rg)
    {
        int r0 = Math.Min(rg.R0, rg.R1), c0 = Math.Min(rg.C0, rg.C1);
        int r1 = Math.Max(rg.R0, rg.R1), c1 = Math.Max(rg.C0, rg.C1);
        bool grew = true;
        // Repeat until stable, because taking in one block can widen the range onto another block.
        while (grew)
        {
            grew = false;
            foreach (var m in t.Merges ?? new List<TableMerge>())
            {
                if (m.R > r1 || m.R + m.Rs - 1 < r0 || m.C > c1 || m.C + m.Cs - 1 < c0) continue;
                int nr0 = Math.Min(r0, m.R), nc0 = Math.Min(c0, m.C);
                int nr1 = Math.Max(r1, m.R + m.Rs - 1), nc1 = Math.Max(c1, m.C + m.Cs - 1);
                if (nr0 != r0 || nc0 != c0 || nr1 != r1 || nc1 != c1)
                { r0 = nr0; c0 = nc0; r1 = nr1; c1 = nc1; grew = true; }
            }
        }
        return new CellRange(r0, c0, r1, c1);
    }

    /// The cell containing a page point, via the same fitted frame the draw uses.
    public static (int Row, int Col)? CellAt(Markup m, Pt p)
    {
        var f = TableFrame(m);
        var (X, Y) = f.Back(p);
        // A point outside the fitted frame gives null; the frame's own edges count as inside.
        if (X < 0 || X > f.W || Y < 0 || Y > f.H) return null;
        int col = Math.Max(0, Math.Min(m.Table!.Cols - 1,
            Array.FindIndex(f.Xs, 1, x => X <= x) - 1));
        // Ys descend, so the row is found by the first edge at or below Y. Y = 45 on 90, 60, 30, 0
        // hits index 2, which gives row 1.
        int row = Math.Max(0, Math.Min(m.Table.Rows - 1,
            Array.FindIndex(f.Ys, 1, y => Y >= y) - 1));
        return (row, col);
    }

    /// A range's outline as a closed polyline on the page.
    public static List<Pt> RangeCorners(Markup m, CellRange range)
    {
        var f = TableFrame(m);
        double x0 = f.Xs[range.C0], x1 = f.Xs[range.C1 + 1];
        double y0 = f.Ys[range.R0], y1 = f.Ys[range.R1 + 1];
        return [f.P(x0, y0), f.P(x1, y0), f.P(x1, y1), f.P(x0, y1)];
    }

    /// Patch the format of every cell a range covers, through merge
    /// expansion, dropping a format once it's all defaults.
    public static TableData SetFormat(
        TableData t, CellRange range, Action<CellFormat> patch)
    {
        var n = t.Clone();
        var fmt = n.Fmt ?? new Dictionary<string, CellFormat>();
        var seen = new HashSet<string>();
        for (int r = range.R0; r <= range.R1; r++)
            for (int c = range.C0; c <= range.C1; c++)
            {
                var b = BlockAt(n, r, c);
                string key = FmtKey(b.R, b.C);
                // A merged block is patched once, under its anchor's key, however many of its
                // cells the range covers.
                if (!seen.Add(key)) continue;
                // Patching a deep copy leaves the stored format untouched until it is written
                // back.
                var f = fmt.TryGetValue(key, out var cur) ? Clone.Deep(cur) : new CellFormat();
                patch(f);
                // All fields null means all defaults, so the key is dropped rather than stored.
                if (f.B is not null || f.I is not null || f.H is not null || f.V is not null
                    || f.Color is not null || f.Size is not null || f.Fill is not null)
                    fmt[key] = f; else fmt.Remove(key);
            }
        n.Fmt = fmt.Count > 0 ? fmt : null;
        return n;
    }

    /// Empty every cell in a range — content, not structure.
    public static TableData ClearCells(TableData t, CellRange range)
    {
        var n = t.Clone();
        for (int r = range.R0; r <= range.R1; r++)
            for (int c = range.C0; c <= range.C1; c++) n.Cells[r][c] = "";
        return n;
    }

    /// Merge a range's blocks into one: text joined in reading order, interior
    /// cells emptied. A single-cell range comes back unchanged.
    public static TableData MergeRange(TableData t, CellRange range)
    {
        var rg = WholeRange(t, range);
        var n = t.Clone();
        if (rg.R0 == rg.R1 && rg.C0 == rg.C1)
            return n;
        var parts = new List<string>();
        for (int r = rg.R0; r <= rg.R1; r++)
            for (int c = rg.C0; c <= rg.C1; c++)
            {
                // Blank or whitespace-only cells are skipped and the rest are kept untrimmed, so
                // "A", " ", "B" join as "A\nB".
                if (n.Cells[r][c].Trim().Length > 0) parts.Add(n.Cells[r][c]);
                n.Cells[r][c] = "";
                // Formats of absorbed cells go; only the anchor's survives.
                if (r != rg.R0 || c != rg.C0) n.Fmt?.Remove(FmtKey(r, c));
            }
        n.Cells[rg.R0][rg.C0] = string.Join("\n", parts);
        var merges = new List<TableMerge>();
        // Any block touching the expanded range already lies inside it and is replaced by the new
        // one.
        merges.AddRange((n.Merges ?? new()).Where(m =>
            m.R > rg.R1 || m.R + m.Rs - 1 < rg.R0 || m.C > rg.C1 || m.C + m.Cs - 1 < rg.C0));
        merges.Add(new TableMerge(rg.R0, rg.C0, rg.R1 - rg.R0 + 1, rg.C1 - rg.C0 + 1));
        n.Merges = merges;
        if (n.Fmt is { Count: 0 }) n.Fmt = null;
        return n;
    }

    /// Split every block overlapping the range back into 1 x 1.
    public static TableData UnmergeRange(TableData t, CellRange range)
    {
        var n = t.Clone();
        // Any block touching the range is dropped whole, and the text stays on the anchor cell.
        n.Merges = (n.Merges ?? new()).Where(m =>
            m.R > range.R1 || m.R + m.Rs - 1 < range.R0 || m.C > range.C1 || m.C + m.Cs - 1 < range.C0).ToList();
        if (n.Merges.Count == 0) n.Merges = null;
        return n;
    }

    /// More than one cell, all-or-nothing through merge expansion.
    public static bool CanMerge(TableData t, CellRange range)
    {
        var rg = WholeRange(t, range);
        return rg.C0 != rg.C1 || rg.R0 != rg.R1;
    }

    /// Whether the range touches any existing merge block (unmerge target).
    public static bool HasMerge(TableData t, CellRange range)
        => t.Merges?.Any(m => m.R <= range.R1 && m.R + m.Rs - 1 >= range.R0
                              && m.C <= range.C1 && m.C + m.Cs - 1 >= range.C0) ?? false;

    /// Per-axis view: every resize / duplicate / delete is one set of operations
    /// over a line axis rather than two hand-maintained twins.
    static int Count(TableData t, Axis a) => a == Axis.Row ? t.Rows : t.Cols;
    static int PosOf(TableMerge m, Axis a) => a == Axis.Row ? m.R : m.C;
    static int SpanOf(TableMerge m, Axis a) => a == Axis.Row ? m.Rs : m.Cs;
    static TableMerge SetPos(TableMerge m, Axis a, int pos, int span)
        => a == Axis.Row ? m with { R = pos, Rs = span } : m with { C = pos, Cs = span };

    /// Carry per-cell formats through a line insert/delete, keys on this axis only.
    static void Rekey(TableData t, Axis a, Func<int, int> map)
    {
        if (t.Fmt is null) return;
        var fmt = new Dictionary<string, CellFormat>();
        foreach (var (key, f) in t.Fmt)
        {
            var rc = key.Split(',').Select(int.Parse).ToArray();
            var i = map(a == Axis.Row ? rc[0] : rc[1]);
            // A negative index from map drops that format.
            if (i >= 0) fmt[a == Axis.Row ? FmtKey(i, rc[1]) : FmtKey(rc[0], i)] = f;
        }
        t.Fmt = fmt.Count > 0 ? fmt : null;
    }

    static double[]? ShareInsert(double[]? s, int at, int n)
    {
        if (s is null) return null;
        var w = s.ToList();
        // The new line gets 1/n of the old n lines, their average share, and all shares are then
        // renormalized to sum to 1. Shares 0.5, 0.25, 0.25 with one inserted at 0 become 0.25,
        // 0.375, 0.1875, 0.1875.
        w.Insert(at, 1.0 / n);
        double sum = w.Sum();
        return w.Select(x => x / sum).ToArray();
    }

    static double[]? ShareDelete(double[]? s, int a0, int n)
    {
        if (s is null) return null;
        var w = s.Where((_, i) => i < a0 || i >= a0 + n).ToArray();
        double sum = w.Sum();
        return w.Select(x => x / sum).ToArray();
    }

    /// Insert a line at `at` with an average share, up to 100 rows or 30 columns.
    public static TableData InsertLine(TableData t, Axis a, int at)
    {
        var n = t.Clone();
        if (Count(n, a) >= (a == Axis.Row ? 100 : 30)) return n;
        if (a == Axis.Row)
        {
            n.Cells.Insert(at, Enumerable.Repeat("", n.Cols).ToList());
            // Rows is still the old count here; it is bumped afterwards.
            n.RowH = ShareInsert(n.RowH, at, n.Rows);
            n.Rows++;
        }
        else
        {
            foreach (var row in n.Cells) row.Insert(at, "");
            n.ColW = ShareInsert(n.ColW, at, n.Cols);
            n.Cols++;
        }
        if (n.Merges != null)
            n.Merges = n.Merges.Select(m =>
            {
                int pos = PosOf(m, a), span = SpanOf(m, a);
                // Blocks at or past the insert shift by one, and a block the insert falls strictly
                // inside grows by one. An insert at pos + span lands after the block and leaves it
                // alone.
                return pos >= at ? SetPos(m, a, pos + 1, span)
                    : at < pos + span ? SetPos(m, a, pos, span + 1) : m;
            }).ToList();
        Rekey(n, a, i => i >= at ? i + 1 : i);
        return n;
    }

    /// Delete a run of lines, always keeping at least one; a merge whose anchor
    /// line goes keeps its content on the first line after the run.
    public static TableData DeleteLines(TableData t, Axis a, int a0, int a1)
    {
        var n = t.Clone();
        int count = a1 - a0 + 1;
        // Deleting every line is refused, so ShareDelete always keeps at least one share to
        // renormalize.
        if (count >= Count(n, a)) return n;
        var merges = new List<TableMerge>();
        foreach (var m in n.Merges ?? new List<TableMerge>())
        {
            int p = PosOf(m, a), span = SpanOf(m, a), end = p + span - 1;
            int overlap = Math.Max(0, Math.Min(end, a1) - Math.Max(p, a0) + 1);
            // A block wholly inside the run disappears with its lines.
            if (overlap == span) continue;
            if (p >= a0 && p <= a1)
            {
                // Anchor's line deleted: move its contents to the first surviving line.
                int r0 = m.R, c0 = m.C, r1 = a == Axis.Row ? a1 + 1 : m.R, c1 = a == Axis.Row ? m.C : a1 + 1;
                // This is reached only when the block outlives the run, so the line after a1 still
                // lies inside it. It overwrites that cell's text and format, using pre-delete
                // indices; the removals and Rekey below then bring the copy to a0.
                n.Cells[r1][c1] = n.Cells[r0][c0];
                if (n.Fmt != null && n.Fmt.TryGetValue(FmtKey(r0, c0), out var f))
                    n.Fmt[FmtKey(r1, c1)] = f;
            }
            // Blocks after the run move back by count, and one anchored inside it restarts at a0.
            // Blocks left 1x1 are dropped.
            var nm = SetPos(m, a,
                p < a0 ? p : p > a1 ? p - count : a0,
                span - overlap);
            if (nm.Rs * nm.Cs > 1) merges.Add(nm);
        }
        n.Merges = merges.Count > 0 ? merges : null;
        if (a == Axis.Row)
        {
            n.Cells.RemoveRange(a0, count);
            n.RowH = ShareDelete(n.RowH, a0, count);
            n.Rows -= count;
        }
        else
        {
            foreach (var row in n.Cells) row.RemoveRange(a0, count);
            n.ColW = ShareDelete(n.ColW, a0, count);
            n.Cols -= count;
        }
        Rekey(n, a, i => i < a0 ? i : i > a1 ? i - count : -1);
        return n;
    }

    /// Move the divider between fitted lines i and i+1 to `share` of the pair's span, keeping
    /// both ≥ `min` share — the same clamp the drag settles to.
    public static TableData MoveEdge(TableData t, Axis a, int i, double share, double min = 0.02)
    {
        var n = t.Clone();
        int count = Count(n, a);
        // Null shares mean equal shares; they become explicit once a divider moves.
        var shares = ((a == Axis.Row ? n.RowH : n.ColW) ?? Enumerable.Repeat(1.0 / count, count).ToArray());
        double pair = shares[i] + shares[i + 1];
        // The floor never exceeds a quarter of the pair, so a narrow pair still has room. Shares
        // 0.5 and 0.5 dragged to 0.99 settle at 0.98 and 0.02.
        double bound = Math.Min(min, pair / 4);
        double target = Math.Max(bound, Math.Min(pair - bound, share * pair));
        var shares2 = shares.ToArray();
        shares2[i] = target;
        shares2[i + 1] = pair - target;
        if (a == Axis.Row) n.RowH = shares2; else n.ColW = shares2;
        return n;
    }

    /// Header band, merge fills, the lattice, and the cell texts through the
    /// shared shape descriptions — drawing and export both read these exact
    /// shapes, so the grid's geometry lives in one place.
    public static List<Shape> TableShapes(Markup m)
    {
        if (m.Table is null) return new();
        var f = TableFrame(m);
        var t = f.T;
        var sty = m.Style;
        var bands = new List<Shape>();
        var fills = new List<Shape>();
        var edges = new List<Shape>();
        var texts = new List<Shape>();
        if (t.Header && sty.Fill != null)
            bands.Add(Rect(0, f.Ys[1], f.W, f.Ys[0], null, sty.Fill, 0));
        foreach (var block in Blocks(t))
        {
            double x0 = f.Xs[block.C], x1 = f.Xs[block.C + block.Cs];
            double y0 = f.Ys[block.R], y1 = f.Ys[block.R + block.Rs];
            var fmt = FmtOf(t, block.R, block.C);
            if (fmt.Fill != null) fills.Add(Rect(x0, y1, x1, y0, null, fmt.Fill, 0));
            // Every block draws its own outline, so a border shared by two blocks is drawn by
            // each.
            edges.Add(Rect(x0, y1, x1, y0, sty.Stroke, null, Math.Max(0, sty.Width)));
            double size = Math.Max(1, fmt.Size ?? sty.FontSize);
            double pad = Math.Max(1.5, size * 0.3);
            double leading = size * 1.15;
            // A cell missing from Cells reads as empty text.
            var lines = (block.R < t.Cells.Count && block.C < t.Cells[block.R].Count
                ? t.Cells[block.R][block.C] : "").Split('\n');
            double avail = x1 - x0 - 2 * pad, spanH = y0 - y1;
            double blockHInner = lines.Length * leading;
            bool bold = fmt.B ?? (t.Header && block.R == 0), italic = fmt.I ?? false;
            // With no vertical alignment set, a single line that fits with padding is centered;
            // otherwise text is pinned to the top. For "b" and "m", the Min keeps overflowing text
            // from rising above the top padding.
            double topline = fmt.V switch
            {
                "t" => y0 - pad,
                "b" => Math.Min(y0 - pad, y1 + pad + blockHInner),
                "m" => Math.Min(y0 - pad, y0 - (spanH - blockHInner) / 2),
                _ when lines.Length == 1 && spanH > blockHInner + 2 * pad => Math.Min(y0 - pad, y0 - (spanH - blockHInner) / 2),
                _ => y0 - pad,
            };
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0) continue;
                double baseline = topline - i * leading - size * 0.85;
                // Lines whose descent would fall below the block are skipped. Empty lines are
                // skipped too, but they keep their slot.
                if (baseline - size * 0.25 < y1) continue;
                // Fit to the cell: shrink (never enlarge) just this line that's too wide.
                double lineWidth = Zalvidor.Markups.Draw.TextWidthEm(line, bold) * size;
                // The 0.01 floor keeps the scale positive when padding eats the whole cell.
                double sx = lineWidth > avail && lineWidth > 0 ? Math.Max(0.01, avail) / lineWidth : 1;
                double shownW = lineWidth * sx;
                // Centering uses the full block width, not the padded width.
                double xStart = fmt.H switch
                {
                    "c" => x0 + (x1 - x0 - shownW) / 2,
                    "r" => x1 - pad - shownW,
                    _ => x0 + pad,
                };
                texts.Add(new TextShape(f.P(xStart, baseline), size, bold, fmt.Color ?? sty.Stroke, line, sx, italic, f.Q));
            }
        }
        // The order sets stacking: bands, then fills, then the lattice, then text on top.
        var z = new List<Shape>(4 + fills.Count + edges.Count + texts.Count);
        z.AddRange(bands);
        z.AddRange(fills);
        z.AddRange(edges);
        z.AddRange(texts);
        return z;

        RectShape Rect(double X0, double Y0, double X1, double Y1,
                       string? stroke, string? fill, double width)
        {
            // Rotation can swap which mapped corner is lower, so the rectangle is rebuilt from min
            // and max.
            var p = f.P(X0, Y0);
            var q = f.P(X1, Y1);
            return new RectShape(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y),
                                 Math.Max(p.X, q.X), Math.Max(p.Y, q.Y), 0, stroke, fill, width);
        }
    }
}
