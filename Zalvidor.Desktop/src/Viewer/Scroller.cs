/*
 * Scroll requests clamp negative targets to zero on the axes they set, keep the other axis
 * unchanged, and write the result straight to Offset.
 */
using System;
using Avalonia;
using Avalonia.Controls;

// A ScrollViewer with its offsets and sizes exposed per axis.

namespace Zalvidor.Desktop.Viewer;

public sealed class Scroller : ScrollViewer
{
    /// <summary>
    /// Makes the control use ScrollViewer's theme and template, since no style is keyed to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);

    public double HorizontalOffset => Offset.X;
    public double VerticalOffset => Offset.Y;
    public double ViewportWidth => Viewport.Width;
    public double ViewportHeight => Viewport.Height;
    public double ExtentWidth => Extent.Width;
    public double ExtentHeight => Extent.Height;

    /// <summary>
    /// For example, -15 scrolls to 0.
    /// </summary>
    public void ScrollToHorizontalOffset(double x) => Offset = new(Math.Max(0, x), Offset.Y);

    public void ScrollToVerticalOffset(double y) => Offset = new(Offset.X, Math.Max(0, y));

    public void ScrollTo(double x, double y) => Offset = new(Math.Max(0, x), Math.Max(0, y));
}
