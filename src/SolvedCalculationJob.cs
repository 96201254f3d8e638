using CynoVel;

namespace CynoVel;

/// <summary>
/// Immutable result of a solved job: the job, its solved pieces and the elapsed time.
/// </summary>
internal sealed record SolvedCalculationJob(CalculationJob Job, SolvedPiece[] Pieces, double ElapsedSeconds) { }
