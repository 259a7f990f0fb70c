/*
 * Shared Avalonia cursor instances, each created once as a static field for reuse wherever a
 * cursor is set.
 */
using Avalonia.Input;
namespace Zalvidor.Desktop.Ui;
internal static class Curs { public static readonly Cursor Hand = new(StandardCursorType.Hand), IBeam = new(StandardCursorType.Ibeam), Cross = new(StandardCursorType.Cross), SizeAll = new(StandardCursorType.SizeAll), Arrow = new(StandardCursorType.Arrow); }
