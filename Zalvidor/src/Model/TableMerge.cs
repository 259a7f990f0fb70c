/*
 * Positional record of four integers R, C, Rs and Cs.
 */
namespace Zalvidor.Model;

public sealed record TableMerge(int R, int C, int Rs, int Cs);
