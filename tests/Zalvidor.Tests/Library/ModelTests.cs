/*
 * Tests the model code directly on parsed JSON and plain markups. Each test builds its input
 * inline, calls one static entry point (Json, Measure, HeaderFooter, Snapping or a markup kind's
 * Draw) and checks the exact value it returns, so a change to rounding, clamping or formatting
 * shows here first.
 */
using System.Text.Json;
using Zalvidor.Model;

namespace Zalvidor.Tests.Library;

// Library jobs that need no native engine: the markup JSON boundary, measuring, header and footer.
public class ModelTests
{
    /// <summary>
    /// Turns a test's JSON literal into the root element that Json.Markup and HeaderFooter.Sanitize
    /// read.
    /// </summary>
    static JsonElement El(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void MarkupRoundTripsThroughJsonAndSanitize()
    {
        // The second argument is the page count: with 2, pages 0 and 1 are accepted. A width of
        // 250 is kept but brought down to 100 or less.
        var m = Json.Markup(El("""{"type":"rect","page":1,"points":[[10,20],[110,70]],"style":{"stroke":"#00ff00","width":250}}"""), 2);
        Assert.NotNull(m);
        Assert.Equal(MarkupType.Rect, m!.Type);
        Assert.Equal(1, m.Page);
        Assert.Equal([new Pt(10, 20), new Pt(110, 70)], m.Points);
        Assert.Equal("#00ff00", m.Style.Stroke);
        Assert.True(m.Style.Width <= 100);   // clamped

        // Writing and reading back must give the same points, so what is saved is what opens
        // again.
        string written = Json.Write(m);
        Assert.Contains("\"type\":\"rect\"", written);
        Assert.Contains("\"points\":[[10,20],[110,70]]", written);
        var back = Json.Markup(El(written), 2);
        Assert.Equal(m.Points, back!.Points);
        Assert.Equal("rect", Json.Name(MarkupType.Rect));
    }

    /// <summary>
    /// Each case yields null rather than an exception, against a two-page document.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"rect","page":2,"points":[[0,0],[1,1]]}""")]       // past the last page
    [InlineData("""{"type":"nosuch","page":0,"points":[[0,0],[1,1]]}""")]     // unknown type
    [InlineData("""{"type":"rect","page":0,"points":[[0,0],["a",1]]}""")]     // a bad point
    public void UnsalvageableMarkupsAreRefused(string json) => Assert.Null(Json.Markup(El(json), 2));

    [Fact]
    public void LengthIsMeasuredOnTheScale()
    {
        // The points 60 and 80 apart make a 3-4-5 triangle scaled by 20. On the 1:100 scale that
        // is 100 × 25.4 / 72 × 100 = 3527.8 mm, shown rounded to a whole millimetre.
        var line = new Markup { Type = MarkupType.Length, Points = [new Pt(0, 0), new Pt(60, 80)] };   // 100 pt
        // 1:100 in millimetres: one point of paper is 25.4 / 72 mm, times 100.
        Assert.Equal("3528 mm", Measure.MeasurementOf(line, Measure.RatioScale(100, LengthUnit.Mm)));

        // Calibrated: this 100 pt line is 5 m, so a 200 pt one is 10 m.
        var scale = Measure.ScaleFromValue(line, 5, LengthUnit.M)!;
        // This line runs 200 pt along x, twice the calibrated line, so it measures 10 m, written
        // with two decimals.
        var other = new Markup { Type = MarkupType.Length, Points = [new Pt(0, 0), new Pt(200, 0)] };
        Assert.Equal("10.00 m", Measure.MeasurementOf(other, scale));
    }

    [Fact]
    public void HeaderAndFooterTextIsFilledForAPage()
    {
        // Six text slots, of which only slots 1 and 4 hold text. {file} takes the file's name
        // without its extension, even when the extension is upper case.
        var hf = HeaderFooter.Sanitize(El("""{"text":["","Plan {file}","","","Page {page} of {pages}",""],"size":9,"color":"#112233","margin":20,"from":1,"to":0}"""))!;
        Assert.Equal("Plan site", HeaderFooter.Fill(hf.Text[1], 2, 5, "site.PDF"));
        Assert.Equal("Page 2 of 5", HeaderFooter.Fill(hf.Text[4], 2, 5, "site.pdf"));
        // Slot 4 maps to the centre of the group that is not the header.
        Assert.Equal((false, "centre"), HeaderFooter.Slot(4));
        // The header baseline is 26.48, which is the margin of 20 plus 6.48 (0.72 of the 9-point
        // size). The footer baseline is 800 − 20 = 780.
        Assert.Equal(26.48, hf.Baseline(true, 800), 6);
        Assert.Equal(780, hf.Baseline(false, 800));
        // Slots that are all empty or blank give no header and footer at all.
        Assert.Null(HeaderFooter.Sanitize(El("""{"text":["","  ","","","",""]}""")));
    }

    [Fact]
    public void TwoLinesSnapWhereTheyCross()
    {
        // (0,0)-(200,200) and (0,100)-(150,-50) cross at (50,50), far from their ends and middles.
        var snap = Zalvidor.Markups.Snapping.Find(new Pt(51, 52), 5, [0, 0, 200, 200, 7, 0, 100, 150, -50, 7]);
        // The point (51,52) is about 2.24 from the crossing, well within the radius of 5. The
        // array holds two segments of five numbers each.
        Assert.Equal((new Pt(50, 50), Zalvidor.Markups.SnapKind.Int), (snap!.P, snap.Kind));
    }

    [Fact]
    public void ATurnedEllipseIsDrawnAtTheZoom()
    {
        // The 40 × 20 box gives radii of 20 and 10, doubled by the 2× matrix to 40 and 20. Turning
        // it by 30° must leave them unchanged, and rounding to 9 places absorbs the floating-point
        // error.
        var m = new Markup { Type = MarkupType.Ellipse, Points = [new Pt(0, 0), new Pt(40, 20)], Angle = 30 };
        var body = new List<Zalvidor.Markups.Vis>();
        Zalvidor.Markups.Kinds.Of(MarkupType.Ellipse).Draw(m, new(new Mat(2, 0, 0, 2, 0, 0), 2, 4, null!), body, []);
        var geo = (Zalvidor.Markups.EllipseGeo)((Zalvidor.Markups.ShapeVis)body[0]).Geo;
        Assert.Equal((40, 20), (Math.Round(geo.Rx, 9), Math.Round(geo.Ry, 9)));
    }
}
