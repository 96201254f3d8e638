/*
 * Holds settable Guid references to surfaces, meshes and pattern pieces, plus the latest metrics
 * and elapsed seconds.
 */
using CynoVel;

namespace CynoVel;

// 当前文档里的解算和衣片引用。
internal sealed class WorkSession
{
    internal Guid LockedSurfaceId { get; set; }
    internal Guid PreparedMeshId { get; set; }
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    internal Guid[] PatternIds { get; set; } = Array.Empty<Guid>();
    internal Guid PreferredMeshId { get; set; }
    internal CalculationMetrics? Metrics { get; set; }
    internal double LastElapsedSeconds { get; set; }
}
