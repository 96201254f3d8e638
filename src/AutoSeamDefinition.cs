/*
 * Holds seam settings: pinned vertex paths, forbidden face indices, a material width and two
 * generated strings.
 */
namespace CynoVel;

public sealed class AutoSeamDefinition
{
    public int Schema = 1;
    public int[][] MandatoryPaths = Array.Empty<int[]>();
    public int[] ForbiddenFaces = Array.Empty<int>();
    public double MaterialWidthMm;
    public string? GeneratedMarks, GeneratedPaths;
}
