/*
 * Bundles the inputs of one calculation run into a single immutable value: ids, flags, scale,
 * point and triangle arrays, per-piece inputs and a snapshot.
 */
using Rhino.Geometry;

namespace CynoVel;

/// <summary>
/// Record equality compares the array members by reference, not by content.
/// </summary>
internal sealed record CalculationJob(
    BuildRecipe Recipe,
    Guid PrepObjId,
    Guid Anchor3dId,
    Guid[] InitialPatternIds,
    int VisibleLayerIndex,
    BoundingBox SourceBox,
    double MmScale,
    bool NeedRebuildFrom3D,
    bool HadStrainMap,
    bool HadPatternsInitially,
    string FallbackTitle,
    int VertexCount,
    int FaceCount,
    P3[] FlattenPoints,
    int[][] FlattenTriangles,
    CalculationPieceInput[] Pieces,
    CalculationSnapshot Snapshot,
    bool CreatePrepared);
