/*
 * Provides fluent helpers that set a tooltip, style classes or a dock side and return the same
 * control, so calls chain onto object initialisers, for example new Button { ...
 * }.Cls("secondary"). Main chooses the window that dialogs and pickers are parented under. It
 * prefers MainWindow.LastActive and falls back to the desktop lifetime's main window, and it is
 * null when neither exists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections.Concurrent;
using System.IO.Pipes;

namespace Zalvidor.Desktop.Ui;

/// <summary>Small fluent helpers for building controls in code.</summary>
public static partial class UiExt
{
    public static T Tip<T>(this T c, object tip) where T : Control { ToolTip.SetTip(c, tip); return c; }
    public static T Cls<T>(this T c, params string[] classes) where T : StyledElement { foreach (var cls in classes) c.Classes.Add(cls); return c; }
    public static T Dock<T>(this T c, Dock d) where T : Control { DockPanel.SetDock(c, d); return c; }

    /// <summary>The window to parent file pickers and dialogs under.</summary>
    public static Window Main => MainWindow.LastActive
        ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
