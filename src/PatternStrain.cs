namespace CynoVel;
using System.Numerics;

/// <summary>
/// Strain of a triangle between its reference shape and its flattened shape:
/// the smallest and largest principal stretch, the area change, and whether
/// the flattened triangle is flipped.
/// </summary>
internal readonly record struct FaceStrain(
    double Minimum, double Maximum, double AreaChange, bool Reversed) {
    /// <summary>The single largest axial stretch or compression present.</summary>
    internal double Peak =>
        Math.Abs(Minimum) > Math.Abs(Maximum) ? Minimum : Maximum;
}

internal static class PatternStrain {
    internal static FaceStrain Measure(
            P3 a, P3 b, P3 c, P3 u, P3 v, P3 w) {
        // The reference triangle in a frame where its first edge lies along x;
        // p and q are the images of that frame's axes in the flattened triangle.
        P3 b0 = b - a, c0 = c - a;
        double baseLength = b0.Length;
        double height = P3.Cross(b0, c0).Length;
        double scale = Math.Max(baseLength, c0.Length);
        // The negated comparisons also reject NaN. Height is measured against the squared size, so
        // the test does not depend on units.
        if (!(baseLength > 0) || !(height > 1e-12 * scale * scale) ||
                !double.IsFinite(height))
            throw new ArgumentException("Degenerate reference triangle.");

        double along = P3.Dot(b0, c0) / baseLength;
        // The cross length is the parallelogram area, so dividing by baseLength gives c's distance from
        // the first edge.
        double across = height / baseLength;
        // p and q are the columns of the 2x2 deformation. Only their X and Y are used below, so
        // flattened Z is ignored.
        P3 p = (v - u) * (1 / baseLength);
        P3 q = (w - u - p * along) * (1 / across);
        double det = p.X * q.Y - p.Y * q.X;
        // major and minor are the singular values: (r + s) / 2 and |det| / major. Example: p =
        // (2,0), q = (0,1) gives r = 3, s = 1, major = 2, minor = 1.
        double r = Hypot(p.X + q.Y, p.Y - q.X);
        double s = Hypot(p.X - q.Y, p.Y + q.X);
        double major = (r + s) * 0.5, minor = major > 0 ? Math.Abs(det) / major : 0;
        if (!double.IsFinite(major) || !double.IsFinite(minor) ||
                !double.IsFinite(det))
            throw new ArgumentException("Invalid pattern deformation.");
        // Stretches are stored minus one, so 0 means unchanged. A det of 0 or less marks a flipped
        // or collapsed triangle.
        return new FaceStrain(minor - 1, major - 1,
            Math.Abs(det) - 1, det <= 0);
    }

    /// <summary>
    /// Dividing by the larger magnitude keeps the squares from overflowing or underflowing.
    /// </summary>
    static double Hypot(double x, double y) {
        double m = Math.Max(Math.Abs(x), Math.Abs(y));
        return m == 0 ? 0 : m * Math.Sqrt(
            Math.Pow(x / m, 2) + Math.Pow(y / m, 2));
    }
}

public sealed class PatternPiece {
    public int[] Vertices;
    public int[] Faces;
    public int[][] Triangles;
}
