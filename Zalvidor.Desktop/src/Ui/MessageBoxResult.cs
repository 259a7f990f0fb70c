/*
 * Answers from a message box; None is the default (zero) value.
 */
namespace Zalvidor.Desktop.Ui;

public enum MessageBoxResult { None, OK, Cancel, Yes, No }
