/*
 * Two positional records: one bundles a cloth mesh, fixed vertices, pressure and a calculation
 * snapshot, and the other holds mechanics results with timing and deviation figures.
 */
using System;
using Rhino.Geometry;

namespace CynoVel;

/// <summary>
/// StartingPointsMm is optional and is null when a caller leaves it out.
/// </summary>
sealed record InflationJob(
    Guid Source,
    string Group,
    Guid[]  Patterns,
    P3[]    PointsMm,
    int[][] ClothFaces,
    InflationFacet[] Facets,
    int[][] PressureFaces,
    bool[]  FixedVertices,
    int ClothVertexCount,
    int BoundaryLoops,
    double PressurePa,
    CalculationSnapshot Snapshot,
    Guid RequestId,
    P3[] StartingPointsMm = null);
sealed record InflationOutcome(
    Guid RequestId,
    InflationResult Mechanics,
    double ElapsedSeconds,
    double RmsDeviationMm,
    double MaximumDeviationMm);
