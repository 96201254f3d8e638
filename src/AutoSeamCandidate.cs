namespace CynoVel;

/// <summary>A candidate seam layout: its seam paths, the pieces they cut, and the measures
/// it is scored by — seam count, length, problem fraction, maximum width and peak, plus the
/// width percentiles.</summary>
internal sealed record AutoSeamCandidate(int Count, int[][] Paths, AutoSeamPiece[] Pieces, double SeamLength,
    double ProblemFraction, double MaximumWidth, double Peak)
{
    /// <summary>
    /// Percentiles sit outside the constructor, so a candidate built without setting them reports
    /// zero, not a missing value.
    /// </summary>
    public double P50 { get; init; }
    public double P95 { get; init; }
    public double P99 { get; init; }
    /// <summary>
    /// Likewise zero when unset; this Maximum is a separate property from the constructor's
    /// MaximumWidth.
    /// </summary>
    public double Minimum { get; init; }
    public double Maximum { get; init; }

    /// <summary>The generative shape family this came from, and its soft penalty.</summary>
    internal SeamLayoutQuality? Shape { get; init; }

    /// <summary>The local repair that converged it, when one ran — null when the core settled it unaided.</summary>
    internal SeamRefinement? Refinement { get; init; }

    /// <summary>The geometric seam mesh, when this candidate was built.</summary>
    internal GeometricSeamMesh? Geometry { get; init; }
}
