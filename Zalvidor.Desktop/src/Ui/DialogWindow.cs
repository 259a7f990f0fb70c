using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Zalvidor.Desktop.Ui;

/// <summary>
/// A modal window returning a nullable bool when closed, with OK and Cancel buttons bottom right.
/// </summary>
public class DialogWindow : Window
{
    private bool? result;
    private bool closed;

    /// <summary>
    /// Assigning always closes the window, so this is how content ends the dialog with a value.
    /// </summary>
    public bool? DialogResult
    {
        get => result;
        set { result = value; Close(); }
    }

    /// <summary>The window that opened this one; the dialog is shown over it.</summary>
    public Window OwnerWindow { get; set; }

    public DialogWindow()
    {
        FontFamily = Res.UiFont;
        FontSize = 13;
        Icon = App.Icon;
        CanResize = false;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Res.Panel;
        // Escape ends the dialog with false.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; DialogResult = false; } };
        Closed += (_, _) => closed = true;
        // Cancel buttons anywhere close the dialog, even if the caller forgot to wire them.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Ignores Cancel clicks that arrive after the window has closed, so Close is not
            // driven again.
            if (!closed && e.Source is Button { IsCancel: true })
                DialogResult = false;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Show modally, pumping the UI thread until the window closes, so the caller blocks
    /// while the rest of the app keeps running.
    /// </summary>
    public bool? ShowModal()
    {
        var owner = OwnerWindow ?? UiExt.Main;
        // Disposed only when ShowModal returns, after the pumped frame ends.
        using var holdOthers = MainWindow.HoldOthers(owner, this);
        // Pump the dispatcher until the window closes.
        var frame = new DispatcherFrame();
        // Subscribed before showing, so a close at any point ends the frame below.
        Closed += (_, _) => frame.Continue = false;
        if (owner != null && owner != this && owner.IsVisible)
            ShowDialog(owner);
        else
        {
            // An owner that is not shown cannot host a modal; show on its own, centred on the screen.
            if (owner != null && !owner.IsVisible)
            {
                ShowInTaskbar = true;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            Show();
        }
        // Blocks here, still dispatching UI work, until Closed clears frame.Continue.
        Dispatcher.UIThread.PushFrame(frame);
        return result;
    }

    public bool? ShowDialog() => ShowModal();

    /// <summary>Build the standard OK/Cancel row. OK is default, Cancel is cancel.</summary>
    public static (StackPanel row, Button ok, Button cancel) Buttons(string ok = "OK", string cancel = "Cancel")
    {
        // Only OK needs wiring by the caller; Cancel is handled by the constructor's click handler
        // once the row sits inside a DialogWindow.
        var o = new Button { Content = ok, IsDefault = true, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center }.Cls("secondary");
        var c = new Button { Content = cancel, IsCancel = true, MinWidth = 72,
            HorizontalContentAlignment = HorizontalAlignment.Center }.Cls("secondary");
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(o);
        row.Children.Add(c);
        return (row, o, c);
    }
}
