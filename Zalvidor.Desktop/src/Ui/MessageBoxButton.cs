/*
 * Button sets a message box can offer, from OK alone to Yes/No/Cancel.
 */
namespace Zalvidor.Desktop.Ui;

public enum MessageBoxButton { OK, OKCancel, YesNo, YesNoCancel }
