using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Zalvidor.Desktop.Viewer;

/// <summary>A layer that ignores hit testing and draws the content it is handed at the given zoom.</summary>
public sealed class ToolLayer : Control
{
	private System.Action<DrawingContext>? content;
	private readonly ScaleTransform scale = new(1, 1);

	public ToolLayer()
	{
		RenderTransform = scale;
		// Scaling from the top-left keeps unzoomed drawing aligned with the page origin.
		RenderTransformOrigin = RelativePoint.TopLeft;
		IsHitTestVisible = false;
	}

	/// <summary>
	/// Content draws in unzoomed units, and the transform applies the zoom.
	/// </summary>
	public void Draw(double zoom, System.Action<DrawingContext> content)
	{
		scale.ScaleX = scale.ScaleY = zoom;
		this.content = content;
		InvalidateVisual();
	}

	public override void Render(DrawingContext dc) => content?.Invoke(dc);
}
