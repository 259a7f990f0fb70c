using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Zalvidor.Model;

// One page as the viewer shows it.

namespace Zalvidor.Desktop.Viewer;

public sealed record ViewPage(PageInfo Info, int Src, int SrcIndex, int Rotate);

public sealed class PageView : Canvas
{
    public ViewPage Data { get; }

    public PageInfo Info => Data.Info;

    // The inverse, for pointer events coming back off this surface.
    public Mat Inv { get; }

    public readonly Image Base;

    public readonly TileLayer Detail;

    public readonly Canvas Overlay;

    public readonly MarkupLayer Markups;

    public readonly ToolLayer Tools;

    public double BaseScale;         // the zoom the base picture was rendered at
    public double BaseAt, BaseDue;
    public (int Page, int Tile, double Zoom)? DetailAt;
    public bool DetailOk;
    public int Spread;
    public Rect Place;

    // White page, the base picture, the device-pixel detail layer, then an overlay holding the markups and
    // the tool feedback.
    public PageView(ViewPage vp)
    {
        Data = vp;
        // Computed once, so this view relies on the page matrix staying as it was at construction.
        Inv = vp.Info.Matrix.Invert();

        Background = Brushes.White;
        // Keeps tiles and markups from spilling past the page edge.
        ClipToBounds = true;

        Base = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        RenderOptions.SetBitmapInterpolationMode(Base, BitmapInterpolationMode.LowQuality);

        Detail = new() { IsHitTestVisible = false };

        // A transparent background so empty areas still answer pointer input.
        Overlay = new() { IsHitTestVisible = true, Background = Brushes.Transparent };

        Markups = new();
        Overlay.Children.Add(this.Markups);
        Tools = new();
        Overlay.Children.Add(Tools);

        // Child order is paint order: the base picture, then the detail tiles over it, then
        // markups and tool feedback on top.
        Children.Add(Base);

        Children.Add(Detail);
        Children.Add(Overlay);
    }
}
