/*
 * Page layouts for the viewer; Continuous is the default (zero) value.
 */
namespace Zalvidor.Desktop.Viewer;

public enum ViewMode { Continuous, Single, Facing, FacingContinuous }
