namespace Zalvidor.Desktop.Ui;

using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

/// <summary>A chosen earlier sheet: where it lives and its real name.</summary>
public sealed record EarlierPage(int Src, int Index, string Name);

/// <summary>A sheet's plan: its page, its name, and the earlier page
/// chosen for it, if any.</summary>
public sealed record SheetPlan(int Page, string Name, EarlierPage? Earlier);
