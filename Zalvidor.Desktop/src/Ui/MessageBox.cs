/*
 * Shows WPF-style message boxes and multiple-choice prompts on DialogWindow and returns the answer
 * once the window closes. Each method first checks the shared PageDialogs.Scripted queue. When the
 * head entry starts with "msg:" or "choose:", that entry is dequeued, the rest of it is parsed as
 * the answer, and no window appears. Otherwise each button writes its answer into a captured local
 * and closes the window, while ShowModal blocks until the window is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System;

namespace Zalvidor.Desktop.Ui;

/// <summary>
/// Synchronous message box, matching WPF's MessageBox.Show, since application
/// code is written synchronous.
/// </summary>
public static class MessageBox
{
    /// <summary>
    /// A scripted entry "msg:yes" is parsed case-insensitively and returns MessageBoxResult.Yes. An
    /// entry for the other method is left in the queue, and the box is shown.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string caption = "ZALVIDOR",
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
    {
        // A scripted run answers from its queue instead of showing the box.
        if (PageDialogs.Scripted.Count > 0 && PageDialogs.Scripted.Peek().StartsWith("msg:", StringComparison.Ordinal))
            return Enum.Parse<MessageBoxResult>(PageDialogs.Scripted.Dequeue()[4..], true);

        var w = new DialogWindow { Title = caption, OwnerWindow = owner, MinWidth = 320, MaxWidth = 560 };
        // This is the answer when the window closes without a button click, for example through
        // the title bar or Escape: YesNo gives No, OK gives OK, and every other set gives Cancel.
        var result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
        if (buttons == MessageBoxButton.OK) result = MessageBoxResult.OK;

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0) };

        // Each button captures its own result r, so a click records that value and closes the
        // window.
        void btn(string text, MessageBoxResult r, bool isDefault = false, bool isCancel = false)
        {
            var b = new Button { Content = text, MinWidth = 72, IsDefault = isDefault, IsCancel = isCancel,
                HorizontalContentAlignment = HorizontalAlignment.Center }.Cls("secondary");
            b.Click += (_, _) => { result = r; w.Close(); };
            row.Children.Add(b);
        }

        switch (buttons)
        {
            case MessageBoxButton.OK:
                // The only button is both default and cancel, so Enter and the cancel route both
                // answer OK.
                btn("OK", MessageBoxResult.OK, isDefault: true, isCancel: true); break;
            case MessageBoxButton.OKCancel:
                btn("OK", MessageBoxResult.OK, isDefault: true);
                btn("Cancel", MessageBoxResult.Cancel, isCancel: true); break;
            case MessageBoxButton.YesNo:
                btn("Yes", MessageBoxResult.Yes, isDefault: true);
                btn("No", MessageBoxResult.No, isCancel: true); break;
            case MessageBoxButton.YesNoCancel:
                btn("Yes", MessageBoxResult.Yes, isDefault: true);
                btn("No", MessageBoxResult.No);
                btn("Cancel", MessageBoxResult.Cancel, isCancel: true); break;
        }

        var body = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
        // SelectableTextBlock lets the user select and copy the message.
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520 });
        body.Children.Add(row);
        w.Content = body;
        // ShowModal's own return value is ignored; the answer is whatever a button handler or the
        // default above left in result.
        w.ShowModal();
        return result;
    }

    /// <summary>Show a dialog with a title, a question and one button per choice, returning the index chosen.
    /// Escape keeps the last button.</summary>
    public static int Choose(Window owner, string text, string detail, string caption, params string[] buttons)
    {
        // A scripted run answers from its queue instead of showing the box.
        if (PageDialogs.Scripted.Count > 0 && PageDialogs.Scripted.Peek().StartsWith("choose:", StringComparison.Ordinal))
            return int.Parse(PageDialogs.Scripted.Dequeue()[7..]);
        var w = new DialogWindow { Title = caption, OwnerWindow = owner, MinWidth = 320, MaxWidth = 560 };
        // Closing without a click keeps the last index: for ("Save", "Discard", "Cancel") that is
        // 2. An empty button list returns -1.
        int result = buttons.Length - 1;
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0) };
        for (int i = 0; i < buttons.Length; i++)
        {
            // k copies the loop variable, which all closures would otherwise share. Without the
            // copy, every button would report buttons.Length.
            int k = i;
            // The first button is the default and the last is the cancel button, so a single
            // button is both.
            var b = new Button { Content = buttons[i], MinWidth = 72, IsDefault = i == 0, IsCancel = i == buttons.Length - 1,
                HorizontalContentAlignment = HorizontalAlignment.Center }.Cls("secondary");
            b.Click += (_, _) => { result = k; w.Close(); };
            row.Children.Add(b);
        }
        var body = new StackPanel { Margin = new Thickness(18, 16, 18, 14) };
        // the text in bold, the detail below it
        body.Children.Add(new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520,
            FontWeight = Avalonia.Media.FontWeight.SemiBold });
        // An empty detail adds no second line.
        if (detail.Length > 0)
            body.Children.Add(new SelectableTextBlock { Text = detail, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 520,
                Margin = new Thickness(0, 6, 0, 0) });
        body.Children.Add(row);
        w.Content = body;
        w.ShowModal();
        return result;
    }
}
