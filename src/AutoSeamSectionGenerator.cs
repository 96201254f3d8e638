/*
 * Checks that a mesh is a stack of matching sampled elliptical sections and picks, in each
 * section, the vertex nearest each of count evenly spaced angles, yielding count bottom-to-top
 * vertex paths. The paths are then cut through PatternTopology, and the cut must give count pieces
 * whose face counts sum to the mesh's face count.
 */
namespace CynoVel;

internal static class AutoSeamSectionGenerator
{
    internal static int[][] Generate(P3[] points, int[][] faces, int count, double offsetRadians)
    {
        if (points.Length > 1500 || count < 2 || !double.IsFinite(offsetRadians))
            throw new ArgumentException("Invalid prototype parameters");
        double height = points.Max(p => p.Y) - points.Min(p => p.Y);
        if (height <= 0) throw new ArgumentException("Undefined axial extent");
        var rows = new List<List<int>>();
        foreach (var i in Enumerable.Range(0, points.Length).OrderBy(i => points[i].Y).ThenBy(i => points[i].X).ThenBy(i => points[i].Z))
        {
            if (rows.Count == 0 || Math.Abs(points[rows[^1][0]].Y - points[i].Y) > height * 1e-9) rows.Add([]);
            rows[^1].Add(i);
        }
        // Needs at least 3 rows, all with the first row's vertex count, and at least two vertices
        // per seam in that row.
        if (rows.Count < 3 || rows[0].Count < count * 2 || rows.Any(r => r.Count != rows[0].Count))
            throw new ArgumentException("Prototype requires matching sampled sections without branches");

        var paths = Enumerable.Range(0, count).Select(_ => new List<int>()).ToArray();
        foreach (var row in rows)
        {
            double cx = row.Average(i => points[i].X), cz = row.Average(i => points[i].Z);
            double rx = row.Max(i => Math.Abs(points[i].X-cx)), rz = row.Max(i => Math.Abs(points[i].Z-cz));
            if (rx <= height*1e-9 || rz <= height*1e-9) throw new ArgumentException("Collapsed section");
            foreach (int i in row)
            {
                double dx = (points[i].X - cx) / rx, dz = (points[i].Z - cz) / rz;
                // Every vertex, after centring on the row mean and scaling by the half-extents,
                // must lie on the unit circle within 1e-6.
                if (Math.Abs(dx*dx+dz*dz-1) > 1e-6) throw new ArgumentException("Section is outside the supported elliptical class");
            }
            var used = new HashSet<int>();
            for (int k = 0; k < count; k++)
            {
                double target = offsetRadians + Math.Tau * k / count;
                // Wrapped angular distance via IEEERemainder, with ties broken by X then Z; e.g.
                // count 4 with offset 0 targets 0, π/2, π and 3π/2.
                int source = row.OrderBy(i => Math.Abs(Math.IEEERemainder(Math.Atan2((points[i].Z - cz) / rz, (points[i].X - cx) / rx) - target, Math.Tau)))
                    .ThenBy(i => points[i].X).ThenBy(i => points[i].Z).First();
                // Two targets picking one vertex would merge two seams in this row.
                if (!used.Add(source)) throw new ArgumentException("Seams collapse in a section");
                paths[k].Add(source);
            }
        }
        var result = paths.Select(p => p.ToArray()).ToArray();
        var pieces = PatternTopology.CutMany(points.Length, faces, result);
        if (pieces.Count != count || pieces.Sum(p => p.Faces.Length) != faces.Length)
            throw new ArgumentException("Paths do not form the requested independent pieces");
        return result;
    }
}
