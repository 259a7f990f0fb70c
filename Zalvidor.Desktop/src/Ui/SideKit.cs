namespace Zalvidor.Desktop.Ui;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>Small templating helpers shared by the side panel.</summary>
internal static class SideKit
{
    /// <summary>
    /// A content-only button template with a fixed corner radius. The face
    /// fades while the button is disabled.
    /// </summary>
    internal static FuncControlTemplate<Button> FlatButton() =>
        new((parent, scope) =>
        {
            var border = new Border
            {
                Name = "b",
                CornerRadius = new CornerRadius(7),
                Child = new ContentPresenter
                {
                    Name = "cp",
                    [!ContentPresenter.ContentProperty] =
                        parent[!Button.ContentProperty],
                    [!ContentPresenter.ContentTemplateProperty] =
                        parent[!Button.ContentTemplateProperty],
                    [!Layoutable.HorizontalAlignmentProperty] =
                        parent[!Button.HorizontalContentAlignmentProperty],
                    [!Layoutable.VerticalAlignmentProperty] =
                        parent[!Button.VerticalContentAlignmentProperty]
                }
            };
            // These bindings carry the button's own background, border brush, thickness and
            // padding onto the face, so setting them on a button that uses this template still
            // shows.
            border[!Border.BackgroundProperty] = parent[!Button.BackgroundProperty];
            border[!Border.BorderBrushProperty] = parent[!Button.BorderBrushProperty];
            border[!Border.BorderThicknessProperty] =
                parent[!Button.BorderThicknessProperty];
            border[!Decorator.PaddingProperty] = parent[!Button.PaddingProperty];
            // IsEffectivelyEnabled also turns false when an ancestor is disabled, so the face
            // fades inside a disabled container too.
            void Opacity() =>
                border.Opacity = parent.IsEffectivelyEnabled ? 1 : 0.4;
            parent.PropertyChanged += (_, e) =>
            {
                if (e.Property == InputElement.IsEffectivelyEnabledProperty) Opacity();
            };
            // PropertyChanged fires only on a change, so the starting state is applied here.
            Opacity();
            return border;
        });

    /// <summary>
    /// Whether a control is showing on screen: effectively visible and
    /// attached to a window.
    /// </summary>
    internal static bool Shown(Control c) =>
        c.IsEffectivelyVisible && TopLevel.GetTopLevel(c) != null;
}
