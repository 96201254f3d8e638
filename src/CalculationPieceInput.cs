/*
 * Immutable record carrying one piece's inputs, including a two-dimensional starting coordinate
 * array.
 */
namespace CynoVel;

internal sealed record CalculationPieceInput(Guid PatternId, LinkedPatternData Data, P3[] ParentPoints, double[,] InitialUv, bool PreserveOrtho, bool AlreadyMatchesMaterial, MaterialSettings SavedMaterial);
