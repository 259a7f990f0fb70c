/*
 * Helpers that act on an object and return it, so setup calls chain.
 */
using System;
using Avalonia.Controls;

namespace Zalvidor.Desktop.Ui;

static partial class UiExt
{
    /// <summary>
    /// Runs f on x, then returns that same x.
    /// </summary>
    public static T Do<T>(this T x, Action<T> f) { f(x); return x; }
    public static T Tip<T>(this T c, string t) where T : Control { ToolTip.SetTip(c, t); return c; }
}
