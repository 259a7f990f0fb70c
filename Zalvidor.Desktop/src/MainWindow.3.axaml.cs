/*
 * Declares private state types nested in the main window for text search, PDF text runs and text
 * moves, plus a disposable that ends a modal hold by re-enabling the held windows and restoring
 * the shared modal front.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zalvidor.Desktop.Ui;
using Zalvidor.Engine;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow : Window, IInteractionHost
{
    private sealed partial record SearchHit;

    private sealed class SearchState
    {
        public int Seq;
        public string Q = "";
        public List<SearchHit> Hits = [];
        /// <summary>
        /// -1 means no hit is selected yet, which matches the empty Hits list.
        /// </summary>
        public int Cur = -1;
    }

    private sealed record PdfTextRun(TextObjectInfo Info, (string, byte[])? Instead, TextLineInfo Line);

    private sealed class TextMoving
    {
        public int Page;
        public Pt D;
        /// <summary>
        /// Because this is required, every TextMoving must be created with its task set.
        /// </summary>
        public required Task<object> Run;
        public TextObjectInfo Info;
    }

    /// <summary>Re-enables the windows that were disabled while a modal was shown, and puts the
    /// previous modal front back.</summary>
    private sealed class Held : IDisposable
    {
        readonly List<MainWindow> held;
        readonly Window before;

        public Held(List<MainWindow> held, Window before)
        {
            this.held = held;
            this.before = before;
        }

        public void Dispose()
        {
            foreach (var w in held)
                w.IsEnabled = true;
            // The list is the caller's own object held by reference, so clearing it empties the
            // caller's list too, and a repeated Dispose re-enables nothing.
            held.Clear();
            modalFront = before;
        }
    }
}
