/*
 * Asks for one line of text in a modal dialog, or returns the next queued scripted answer without
 * showing a window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Zalvidor.Desktop.Ui;

public static class Ask
{
    public static string? Text(Window owner, string title, string initial = "", string placeholder = "", int maxLength = 60)
    {
        if (PageDialogs.Scripted.Count > 0)
        {
            // Queued answers are consumed in order, and the literal "<cancel>" stands for a
            // dismissed dialog.
            var next = PageDialogs.Scripted.Dequeue();
            return next == "<cancel>" ? null : next;
        }
        var box = new TextBox { Text = initial, MaxLength = maxLength, MinWidth = 280, Padding = new(4, 3, 4, 3), Watermark = placeholder };
        var (row, ok, _) = DialogWindow.Buttons("OK", "Cancel");
        row.Margin = new(0, 14, 0, 0);
        var dialog = new DialogWindow
        {
            Title = title,
            OwnerWindow = owner,
            Content = new StackPanel { Margin = new(16), Children = { box, row } },
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        // Only the OK handler sets the result to true, so any other close gives null; otherwise
        // the text is trimmed, turning "  abc " into "abc".
        return dialog.ShowModal() != true ? null : (box.Text ?? "").Trim();
    }
}
