/*
 * Holds seam paths as integer arrays together with their pattern pieces.
 */
using Rhino;

namespace CynoVel;

internal sealed record SurfaceSeamPlan(int[][] Paths, PatternPiece[] Pieces);
