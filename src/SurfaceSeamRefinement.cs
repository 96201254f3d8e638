/*
 * Refine moves seam and nearby vertices of a triangle mesh along its reference surface so that
 * seam paths bend less at their interior vertices. It first fixes in place the vertices of
 * mandatory paths, of forbidden faces, and of boundary, non-manifold or crease edges. Each sweep
 * pulls seam vertices with exactly two seam neighbours toward the midpoint of those neighbours,
 * then relaxes the surrounding non-seam vertices toward the centroid of their neighbours. Every
 * move is a shrinking line search that is projected back onto the reference. A move is kept only
 * if it lowers a local cost, stays inside a per-vertex shift limit, keeps the positions distinct,
 * does not fold its faces and stays within sampleLimit of the reference.
 */
namespace CynoVel;

/// <summary>Controlled vertex-only improvement of the graph-sharpest surface seam</summary>
internal sealed record SeamRefinement(P3[] Points, double TurnBefore, double TurnAfter, double MaximumShift)
{
    internal double SampledDeviation { get; init; }
}

/// <summary>Line-searched vertex relaxation that straightens seam corners and evens the neighbouring triangles,
/// with protected vertices fixed and the surface kept within a sampled tolerance of the reference</summary>
internal static class SurfaceSeamRefinement
{
    /// <summary>
    /// Cosine of 45 degrees: adjacent faces whose normals differ by more than this angle form a
    /// crease, and the vertices on that crease stay fixed.
    /// </summary>
    const double CreaseCos = 0.707106781186547524;

    internal static SeamRefinement? Refine(P3[] reference, int[][] faces, int[][] paths, AutoSeamDefinition rules,
        double movement, double sampleLimit, CancellationToken cancellation)
    {
        if (paths.Length == 0) return null;

        // links holds each vertex's one-ring neighbours, corners holds its incident faces, and
        // seam holds its neighbours along the given paths.
        var links = Enumerable.Range(0, reference.Length).Select(_ => new SortedSet<int>()).ToArray();
        var corners = Enumerable.Range(0, reference.Length).Select(_ => new List<int>()).ToArray();
        var seam = Enumerable.Range(0, reference.Length).Select(_ => new SortedSet<int>()).ToArray();
        var protectedVertices = new HashSet<int>(rules.MandatoryPaths.SelectMany(p => p));
        protectedVertices.UnionWith(rules.ForbiddenFaces.SelectMany(f => faces[f]));

        var edgeFaces = new Dictionary<long, List<int>>();
        var normals = new P3[faces.Length];
        for (var fi = 0; fi < faces.Length; fi++)
        {
            var f = faces[fi];
            normals[fi] = FaceNormal(reference, f);
            for (var k = 0; k < 3; k++)
            {
                var a = f[k]; var b = f[(k + 1) % 3];
                corners[a].Add(fi);
                links[a].Add(b); links[b].Add(a);
                var key = PatternCore.EdgeKey(a, b);
                if (!edgeFaces.TryGetValue(key, out var owners)) edgeFaces.Add(key, owners = new(2));
                owners.Add(fi);
            }
        }
        foreach (var edge in edgeFaces)
        {
            var owners = edge.Value;
            // An edge protects both of its endpoints unless it has exactly two faces that meet
            // within the crease angle. Because the test is written as a negated comparison, NaN
            // normals also count as a crease.
            if (owners.Count != 2 || !(P3.Dot(normals[owners[0]], normals[owners[1]]) >=
                CreaseCos * normals[owners[0]].Length * normals[owners[1]].Length))
            {
                // The endpoints are read back from the high and low 32 bits of the edge key.
                protectedVertices.Add((int)(edge.Key >> 32)); protectedVertices.Add((int)edge.Key);
            }
        }

        foreach (var path in paths)
            for (var i = 1; i < path.Length; i++)
            {
                seam[path[i - 1]].Add(path[i]);
                seam[path[i]].Add(path[i - 1]);
            }
        // Path endpoints and junctions have a seam count other than two, so they never move.
        // Protected degree-two vertices still count in Cost.
        var degreeTwo = Enumerable.Range(0, seam.Length).Where(i => seam[i].Count == 2).ToArray();
        var smooth = degreeTwo.Where(i => !protectedVertices.Contains(i)).ToArray();
        if (smooth.Length == 0) return null;
        // Only unprotected one-ring neighbours that are off the seam are relaxed.
        var movable = smooth.SelectMany(v => links[v]).Where(v =>
            seam[v].Count == 0 && !protectedVertices.Contains(v)).Distinct().Order().ToArray();

        var points = (P3[])reference.Clone();
        var occupied = new HashSet<(float, float, float)>(points.Select(Hash));
        // Positions are tracked by their float-rounded value. If two reference points already
        // round to the same value, the duplicate test in Descend could not be kept consistent, so
        // the refinement gives up.
        if (occupied.Count != points.Length) return null;
        var starFaces = new int[reference.Length][];
        var shiftLimits = new double[reference.Length];
        foreach (var vertex in smooth.Concat(movable))
        {
            var local = links[vertex].SelectMany(n => links[n]).Append(vertex).Distinct();
            // Candidates are projected onto the faces of the two-ring around the vertex, and the
            // tolerance checks also use these faces.
            starFaces[vertex] = local.SelectMany(n => corners[n]).Distinct().Order().ToArray();
            // Example: a mean incident edge length of 2 with movement 0.5 gives a shift limit of
            // 0.85.
            shiftLimits[vertex] = links[vertex].Average(n => (reference[n] - reference[vertex]).Length)
                * 0.85 * movement;
        }
        var turnBefore = Cost();
        for (var sweep = 0; sweep < 16; sweep++)
        {
            cancellation.ThrowIfCancellationRequested();
            var improved = 0;
            // Seam vertices are visited sharpest first, with ties broken by index so the order is
            // deterministic. If no seam vertex improves, the sweep ends before relaxing.
            foreach (var v in smooth.OrderByDescending(Sharpness).ThenBy(i => i))
            {
                var a = seam[v].Min; var b = seam[v].Max;
                var midpoint = (points[a] + points[b]) * 0.5;
                // The cost counts the vertex and both seam neighbours, because moving v changes
                // their angles too. Drift is measured relative to the shift limit, so a vertex
                // sitting at its limit pays 0.015.
                double Blend() { var d = LengthSquared(points[v] - reference[v]) /
                    (shiftLimits[v] * shiftLimits[v]); return Sharpness(v) + Sharpness(a)
                    + Sharpness(b) + 0.015 * d; }
                if (Descend(v, midpoint, Blend)) improved++;
            }
            if (improved == 0) break;
            foreach (var v in movable)
            {
                // The cost rewards raising the worst incident triangle's quality and charges 0.025
                // at the shift limit.
                double Corners() { var d = LengthSquared(points[v] - reference[v]) /
                    (shiftLimits[v] * shiftLimits[v]); return -corners[v].Min(TriangleQuality)
                    + 0.025 * d; }
                var target = links[v].Aggregate(default(P3), (sum, n) => sum + points[n]) * (1d / links[v].Count);
                Descend(v, target, Corners);
            }
        }
        var turnAfter = Cost();
        // The result must cut the total turn by at least 2%. For example, 1.0 falling to 0.985
        // returns null.
        if (turnBefore < 1e-8 || turnAfter > 0.98 * turnBefore) return null;
        // The reported shift covers only the seam vertices, not the relaxed neighbours.
        return new SeamRefinement(points, turnBefore, turnAfter,
            smooth.Max(v => (points[v] - reference[v]).Length));

        double Sharpness(int vertex)
        {
            if (seam[vertex].Count != 2) return 0;
            var toMin = points[seam[vertex].Min] - points[vertex];
            var toMax = points[seam[vertex].Max] - points[vertex];
            // Sharpness is 1 plus the cosine of the angle at the vertex: a straight seam scores 0,
            // a right angle scores 1 and a full fold-back scores 2. The clamp absorbs rounding.
            return 1 + Math.Clamp(P3.Dot(toMin, toMax) / (toMin.Length * toMax.Length), -1, 1);
        }

        double TriangleQuality(int face)
        {
            var corner = faces[face];
            var first = LengthSquared(points[corner[1]] - points[corner[0]]);
            var second = LengthSquared(points[corner[2]] - points[corner[1]]);
            var third = LengthSquared(points[corner[0]] - points[corner[2]]);
            // The cross product length is twice the triangle's area, which makes the measure
            // independent of scale. An equilateral triangle with side s gives (√3/2)s² / 3s²,
            // about 0.289, the highest possible value.
            return FaceNormal(points, corner).Length / (first + second + third);
        }

        bool Intact(int vertex)
        {
            foreach (var face in corners[vertex])
            {
                var current = FaceNormal(points, faces[face]);
                var original = normals[face];
                // A face fails if its normal has turned until its projection onto the original
                // falls below 20% of the original's squared length, or if its area has more than
                // tripled.
                if (P3.Dot(current, original) < 0.2 * P3.Dot(original, original)) return false;
                if (current.Length > original.Length * 3) return false;
            }
            return true;
        }

        bool Descend(int vertex, P3 target, Func<double> cost)
        {
            var start = points[vertex];
            var step = target - start;
            if (LengthSquared(step) < 1e-14) return false;
            var before = cost();
            // The trial scales are 0.6, 0.3, 0.15, 0.075 and 0.0375, and the largest acceptable
            // step wins.
            for (var scale = 0.6; scale >= 0.019; scale *= 0.5)
            {
                var candidate = Project(start + step * scale, reference, faces, starFaces[vertex]);
                if ((candidate - reference[vertex]).Length > shiftLimits[vertex]) continue;
                var hash = Hash(candidate);
                // A candidate is rejected if it rounds onto another vertex's position; keeping the
                // vertex's own position is allowed.
                if (hash != Hash(start) && occupied.Contains(hash)) continue;
                // The candidate is written before testing because Intact, the cost and
                // WithinTolerance all read from points.
                points[vertex] = candidate;
                if (Intact(vertex) && cost() < before - 1e-9 && WithinTolerance(vertex))
                {
                    occupied.Remove(Hash(start));
                    occupied.Add(hash);
                    return true;
                }
            }
            points[vertex] = start;
            return false;
        }

        bool WithinTolerance(int vertex)
        {
            var localFaces = starFaces[vertex];
            var toleranceSquared = sampleLimit * sampleLimit;
            foreach (var face in corners[vertex])
            {
                var corner = faces[face];
                // Deviation is checked both ways: the moved faces must lie near the reference, and
                // the reference faces must lie near the moved surface.
                if (!Covers(points, reference, corner) || !Covers(reference, points, corner)) return false;
            }
            return true;

            bool Covers(P3[] from, P3[] to, int[] corner)
            {
                var p0 = from[corner[0]]; var p1 = from[corner[1]]; var p2 = from[corner[2]];
                // Each face is sampled at its three corners, its three edge midpoints and its
                // centroid.
                return Near(p0) && Near(p1) && Near(p2) && Near((p0 + p1) * 0.5) && Near((p1 + p2) * 0.5)
                    && Near((p0 + p2) * 0.5) && Near((p0 + p1 + p2) * (1d / 3));

                bool Near(P3 sample) =>
                    LengthSquared(sample - Project(sample, to, faces, localFaces)) <= toleranceSquared;
            }
        }

        double Cost() => degreeTwo.Sum(Sharpness);
    }

    static double LengthSquared(P3 v) => P3.Dot(v, v);
    static P3 FaceNormal(P3[] points, int[] f) =>
        P3.Cross(points[f[1]] - points[f[0]], points[f[2]] - points[f[0]]);
    /// <summary>
    /// The search covers only the listed faces. With an empty list, the query point comes back
    /// unchanged.
    /// </summary>
    static P3 Project(P3 query, P3[] reference, int[][] faces, int[] localFaces)
    {
        var bestDistance = double.PositiveInfinity; P3 bestPoint = query;
        foreach (var fi in localFaces)
        {
            var f = faces[fi];
            var point = ClosestTrianglePoint(query, reference[f[0]], reference[f[1]], reference[f[2]]);
            var distance = LengthSquared(query - point);
            if (distance >= bestDistance) continue;
            bestDistance = distance; bestPoint = point;
        }
        return bestPoint;
    }
    /// <summary>
    /// The function tests which region of the triangle the point's projection falls in: a corner
    /// region returns that corner, an edge region returns the foot on that edge, and otherwise the
    /// barycentric interior point is returned.
    /// </summary>
    static P3 ClosestTrianglePoint(P3 p, P3 a, P3 b, P3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        var d1 = P3.Dot(ab, ap); var d2 = P3.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b; var d3 = P3.Dot(ab, bp); var d4 = P3.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b;
        var vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p - c; var d5 = P3.Dot(ab, cp); var d6 = P3.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c;
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        var va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
        var denominator = va + vb + vc;
        return a + ab * (vb / denominator) + ac * (vc / denominator);
    }
    /// <summary>
    /// Rounding to float makes near-coincident double positions collide, so the occupancy test
    /// catches them.
    /// </summary>
    internal static (float, float, float) Hash(P3 p) => ((float)p.X, (float)p.Y, (float)p.Z);
}
