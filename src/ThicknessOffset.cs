namespace CynoVel;

/// <summary>
/// Offset of the target surface by half the thickness. Every vertex moves by the least-squares
/// solution d of n_f·d = 1 over its incident unit normals, i.e. the d minimising Σ_f (1 - n_f·d)²,
/// scaled by thickness / 2.
/// </summary>
internal static class ThicknessOffset
{
    /// <summary>Squared residual below which the solve counts as converged</summary>
    const double ResidualLimit = 1e-6f;

    internal static P3[] Apply(P3[] points, List<int[]> faces, double thickness)
    {
        // Zero thickness returns the input array itself, not a copy.
        if (thickness == 0) return points;
        var incident = new List<P3>[points.Length];
        for (var i = 0; i < incident.Length; i++) incident[i] = [];
        foreach (var f in faces)
        {
            var cross = P3.Cross(points[f[1]] - points[f[0]], points[f[2]] - points[f[0]]);
            var normal = cross * (1 / cross.Length);
            foreach (var i in f) incident[i].Add(normal);
        }
        var shifted = new P3[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            // At a flat vertex d = n, a shift of thickness/2. At a 90° edge d = n1 + n2, of length
            // √2, so each face plane still moves thickness/2. A vertex with no faces stays put.
            shifted[i] = points[i] + Solve(incident[i]) * (thickness / 2);
        }
        // meeting every incident distance does not keep a triangle from folding or collapsing:
        // its orientation against the original triangle is the exact test
        foreach (var f in faces)
        {
            var before = P3.Cross(points[f[1]] - points[f[0]], points[f[2]] - points[f[0]]);
            var da = shifted[f[1]] - shifted[f[0]]; var db = shifted[f[2]] - shifted[f[0]];
            var cross = P3.Cross(da, db);
            var longest = Math.Max(da.Length, db.Length);
            // Scaled by the longer edge squared, so the test ignores model size. The negated form
            // also rejects NaN.
            if (!(cross.Length > 1e-12 * longest * longest) || !(P3.Dot(before, cross) > 0))
                throw new ArgumentException("Thickness offset degenerates or reverses a target triangle");
        }
        return shifted;
    }

    /// <summary>Minimises F(d) = Σ_f (1 - n_f·d)² by conjugate gradients on its normal equations,
    /// returning where they leave off once the residual converges, stops decreasing or the
    /// iteration bound runs out</summary>
    static P3 Solve(List<P3> normals)
    {
        var displacement = new P3(0, 0, 0);
        var direction = new P3(0, 0, 0);
        foreach (var n in normals) direction += n;
        var gradientSquared = P3.Dot(direction, direction);
        // At d = 0 every term is 1, so F starts at the face count.
        double lastResidual = normals.Count;
        for (var it = 0; it < 10000; it++)
        {
            var normalPart = 0d; foreach (var n in normals) { var w = P3.Dot(n, direction); normalPart += w * w; }
            // Stops when the gradient vanishes or the search direction has no curvature.
            if (normalPart < 1e-30 || gradientSquared < 1e-30) break;
            displacement += direction * (gradientSquared / normalPart);
            var newResidual = new P3(0, 0, 0); var residual = 0d;
            foreach (var n in normals)
            {
                var e = 1 - P3.Dot(n, displacement);
                residual += e * e;
                newResidual += n * e;
            }
            // Tests F itself, which stays above zero when the normals admit no exact solution, so
            // a stall also ends the loop.
            if (residual < ResidualLimit || residual >= lastResidual) break; // converged or diverging
            var nextSquared = P3.Dot(newResidual, newResidual);
            direction = newResidual + direction * (nextSquared / gradientSquared);
            gradientSquared = nextSquared; lastResidual = residual;
        }
        return displacement;
    }
}
