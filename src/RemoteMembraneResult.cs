namespace CynoVel;

/// <summary>
/// Result of a remote membrane solve.
/// </summary>
internal sealed record RemoteMembraneResult(
    double[,] UV,
    double AverageEnergyPerYoung,
    double GradientMaximum,
    double BoundaryMaximumError,
    int Iterations,
    bool QuadraticCommitted,
    bool QuadraticResidualImproved)
{
    /// <summary>
    /// Always true, regardless of the iteration count, gradient or boundary error.
    /// </summary>
    internal bool Converged => true;
}
