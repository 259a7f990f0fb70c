/*
 * Icon kinds for a message box; None is the default (zero) value.
 */
namespace Zalvidor.Desktop.Ui;

public enum MessageBoxImage { None, Question, Warning, Information, Error }
