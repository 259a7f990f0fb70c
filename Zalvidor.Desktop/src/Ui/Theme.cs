using Avalonia.Media;

namespace Zalvidor.Desktop.Ui;

/// <summary>The look's colours as plain colours, for code that mixes its own brushes.</summary>
public static class Theme
{
    /// <summary>The accent of the light or dark look now in use.</summary>
    public static Color Accent => Res.Accent.Color;
}
