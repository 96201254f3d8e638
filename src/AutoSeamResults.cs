namespace CynoVel;

/// <summary>The optimizer's answer: the candidates, plus what was rejected and why.</summary>
internal sealed record AutoSeamResults(AutoSeamJob Job, AutoSeamCandidate[] Candidates, string[] Rejected,
    double ElapsedSeconds)
{
    /// <summary>The geometric seam previews; empty unless populated for the job.</summary>
    internal GeometricSeamPreview[] CadPreviews { get; init; } = System.Array.Empty<GeometricSeamPreview>();

    /// <summary>True when the remote solver had no valid result, so these candidates were
    /// built locally. The view must not present them as the batch's result.</summary>
    internal bool RemoteUnavailable { get; init; }

    /// <summary>True when at least one candidate was scored by the shape screen; false when
    /// every score is an unrefined fallback. The view must say which.</summary>
    internal bool ShapeScreened { get; init; }
}
