/*
 * Describes one automatic seam piece: its topology, UV array, grain pair, size measures and
 * outline loops.
 */
namespace CynoVel;

sealed record AutoSeamPiece(PatternPiece Topology, double[,] Uv, int GrainA, int GrainB,
    double Width, double ProblemArea, double Area, double Peak) {
    internal OutlineLoop[] Outlines { get; init; } = [];
}
