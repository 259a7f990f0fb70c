/*
 * Immutable records: word text with its box, and an optional sheet number and label.
 */
using Zalvidor.Model;

namespace Zalvidor.Compare;

public sealed record Word(string Text, Box Box);

public sealed record SheetKey(string? Number, string? Label);
