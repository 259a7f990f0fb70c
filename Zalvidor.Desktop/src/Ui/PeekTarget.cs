/*
 * Describes a location as a page number plus optional coordinates.
 */
namespace Zalvidor.Desktop.Ui;

/// <summary>
/// Both coordinates default to null when only a page is given.
/// </summary>
public sealed record PeekTarget(int Page, double? AtX = null, double? AtY = null);
