/*
 * Immutable value pairing a label with a point-and-flag callback and an optional markup id.
 */
using System;
using Avalonia;

namespace Zalvidor.Desktop.Ui;

public sealed record LinkInfo(string Label, Action<Point, bool> Follow,string? MarkupId=null);
