using Zalvidor.Model;
using Felt = Zalvidor.Model.Markup;

namespace Zalvidor.Markups;

/// <summary>Reads a PDF <c>/FreeText</c> back to the model. A <c>FreeTextCallout</c>'s
/// <c>/CL</c> carries its leader; anything else becomes a plain text box.</summary>
public static class FreeText
{
    public static Felt Read(IAnnotReader r)
    {
        var style = r.Style.Clone();
        // The text colour becomes the stroke, falling back to black.
        style.Stroke = r.TextColor() ?? "#000000";
        style.Fill = r.Background();
        var text = r.StyleTextColor();
        // A separate text colour is kept only when it differs from the stroke.
        if (text != null && text != style.Stroke) style.TextColor = text;
        if (r.FontSize() is { } fs and > 0) style.FontSize = fs;
        var (bold, italic, align) = r.TextStyle();
        if (bold) style.Bold = true;
        if (italic) style.Italic = true;
        if (align != TextAlign.Left) style.Align = align;
        var (bw, dash) = r.BorderStyle();
        if (bw > 0) style.Width = bw;
        (style.Dash, style.DashArray) = Model.Markups.ImportedDash(dash, bw > 0 ? bw : style.Width);
        var leader = r.Intent == "FreeTextCallout" ? r.CalloutLine() : new List<Pt>();
        if (leader.Count == 0)
        {
            var cloudy = r.Cloudy();
            var lo = r.Box[0];
            var te = r.Box[1];
            // /RD is read as left, top, right, bottom insets. It applies only when the box left
            // over is more than 1 unit each way; otherwise the raw box is used. For example, a
            // width of 100 with insets of 10 and 10 gives 10 to 90.
            var rd = cloudy > 0 ? r.RectDifferences() : new double[4];
            var corners = te.X - lo.X > rd[0] + rd[2] + 1 && te.Y - lo.Y > rd[1] + rd[3] + 1
                ? new List<Pt> { new(lo.X + rd[0], lo.Y + rd[3]), new(te.X - rd[2], te.Y - rd[1]) }
                : r.Box.ToList();
            if (bw > 0) style.Border = true;
            // A borderless box is tight unless it is a typewriter note.
            if (bw == 0 && r.Intent != "FreeTextTypewriter") style.Tight = true;
            return r.Markup(MarkupType.Text, corners, m =>
            {
                m.Text = r.Contents;
                m.Comment = "";
                m.Style = style;
                if (cloudy > 0) m.Cloudy = cloudy;
            });
        }
        var b0 = r.Box[0];
        var b1 = r.Box[1];
        var rd2 = r.RectDifferences();
        var tip = leader[0];
        var end = leader[^1];
        // tb3 reads /RD with top and bottom swapped. It is chosen only when those insets differ
        // and it brings the box edge at least 0.5 closer to the leader's end.
        var tb2 = new Box(b0.X + rd2[0], b0.Y + rd2[3], b1.X - rd2[2], b1.Y - rd2[1]);
        var tb3 = new Box(b0.X + rd2[0], b0.Y + rd2[1], b1.X - rd2[2], b1.Y - rd2[3]);
        double T(Box q) => (Model.Markups.BoxEdgePoint(q, end) - end).Length;
        var tb = rd2[1] != rd2[3] && T(tb3) + 0.5 < T(tb2) ? tb3 : tb2;
        var knee = KeptKnee(tb, tip, end);
        var cs = style.Clone();
        // The callout keeps the reader's own width instead of the border width set above.
        cs.Width = r.Style.Width;
        // The points are the tip, then the box's low corner, then its high corner.
        return r.Markup(MarkupType.Callout, new List<Pt> { tip, new(tb.X0, tb.Y0), new(tb.X1, tb.Y1) }, m =>
        {
            m.Text = r.Contents;
            m.Comment = "";
            m.Style = cs;
            if (knee is { } k) m.Knees = new List<Pt?> { k };
        });
    }

    /// <summary>The knee a callout's leader has to keep, relative to its box, or
    /// null where the synthesized knee will do: the leader's end has to lie on
    /// the box's edge and away from the synthesized knee.</summary>
    private static Pt? KeptKnee(Box tb, Pt tip, Pt end)
    {
        var mid = Model.Markups.CalloutKnee(tip, tb);
        var edge = Model.Markups.BoxEdgePoint(tb, end);
        // The end must lie within 2 units of the box edge and more than 0.5 from the synthesized
        // knee. It is stored relative to the box so it moves with it.
        return (edge - end).Length < 2 && (edge - mid).Length > 0.5
            ? Model.Markups.ToBoxRelative(tb, end) : null;
    }

    /// <summary>Adds further leaders to a callout: the first point of each line
    /// becomes a tip, with the knee its end point asks for.</summary>
    public static void AddCalloutLines(Felt m, IEnumerable<List<Pt>> lines)
    {
        var tb = Model.Markups.Bbox(m.BoxCorners());
        // Existing knees are padded with nulls to one entry per tip, so a new knee lines up with
        // its tip.
        var knees = m.CalloutTips()
            .Select((_, i) => m.Knees == null || i >= m.Knees.Count ? null : m.Knees[i]).ToList();
        foreach (var line in lines)
        {
            // A line of fewer than two points has no end to give a knee, so it is skipped.
            if (line.Count < 2) continue;
            m.Points.Add(line[0]);
            knees.Add(KeptKnee(tb, line[0], line[^1]));
        }
        // When no knee is kept, Knees goes back to null.
        m.Knees = knees.Any(k => k != null) ? knees : null;
    }
}
