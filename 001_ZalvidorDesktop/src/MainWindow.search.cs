using Avalonia;
using Avalonia.Controls;
using Zalvidor.Core.Toolkits;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    private sealed class UniformGrid2 : Grid;

    /// Click-drag inside one text layer, converted to char offsets for copy (text precision).
    private sealed class TextSelection
    {
        /// <summary>
        /// A and B count characters within this page's text layer only.
        /// </summary>
        public int Page;
        public int A, B;                            // char offsets (may be B<A while dragging leftwards)
        public bool Dragging;
    }

    /// One result row.
    private sealed partial record SearchHit(int Page, int A, int B, string? Id = null, (int R, int C)? Cell = null);
}
