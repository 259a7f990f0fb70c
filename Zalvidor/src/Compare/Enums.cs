/*
 * Declares two plain enumerations for comparison code: page alignment methods and change kinds.
 */
namespace Zalvidor.Compare;

public enum AlignMethod { Placed, Lines, Image, Given, None }
public enum ChangeKind { Added, Removed, Changed, Text, Moved }
