using System;
using Avalonia.Controls;

namespace Zalvidor.Desktop.Ui;

static class UiExt
{
    /// <summary>
    /// Runs f on x and returns x, so a setup step fits in a chain.
    /// </summary>
    public static T Do<T>(this T x, Action<T> f) { f(x); return x; }
    public static T Tip<T>(this T c, string t) where T : Control { ToolTip.SetTip(c, t); return c; }
    public static T Cls<T>(this T c, params string[] cls) where T : Control
    {
        foreach (var s in cls) c.Classes.Add(s);
        return c;
    }
}
