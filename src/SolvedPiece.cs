/*
 * Immutable record of one piece's outcome: coordinates, error figures, step counts and a skip
 * flag.
 */
namespace CynoVel;

internal sealed record SolvedPiece(Guid PatternId, double[,] Uv, double EnergyPerYoung, double BoundaryMaximumError, int QuadraticSteps, int QuadraticResidualImprovements, bool Skipped);
