using Avalonia;
using Avalonia.Controls;
using Zalvidor.Desktop.Ui;
using Zalvidor.Model;

namespace Zalvidor.Desktop;

public partial class MainWindow
{
    /// One result row.
    private sealed partial record SearchHit(int Page, int A, int B, string? Id = null, (int R, int C)? Cell = null);
}
