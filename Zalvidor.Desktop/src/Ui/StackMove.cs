/*
 * Four stacking-order moves; Front is the default (zero) value.
 */
namespace Zalvidor.Desktop.Ui;

public enum StackMove { Front, Forward, Backward, Back }
