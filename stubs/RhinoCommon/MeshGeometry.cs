// Stand-in for Rhino (the host program, a CAD system, not rebuilt): mesh members that RhinoCommon
// has and Rhino3dm lacks, each doing its work in the simplest correct way on the mesh's vertex and
// face arrays. Closest points search a tree of triangle boxes; rays, sections and
// self-intersections test the triangles in turn; naked edges, hole fills, components and winding
// go through the topology vertices; Reduce collapses interior vertices into neighbours in order of
// quadric error; CreateFromBrep meshes each face as a grid over its domain (trims are not followed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Runtime.InteropWrappers;

public static class MeshGeometry
{
    [UnsafeAccessor(UnsafeAccessorKind.Constructor)]
    static extern MeshPoint NewMeshPoint(Mesh mesh, MeshPointDataStruct data);
    [UnsafeAccessor(UnsafeAccessorKind.Field, Name = "m_mesh")]
    static extern ref Mesh Owner(MeshVertexList vertices);
    [UnsafeAccessor(UnsafeAccessorKind.Method, Name = "set_Error")]
    static extern void SetError(ReduceMeshParameters parameters, string error);

    /// <summary>
    /// Vertex positions and the faces as triangles (quads split into ABC and ACD); Face holds each
    /// triangle's face index, complemented (~f) for the ACD half of a quad. Leaves of eight
    /// triangles in Morton order under a binary tree of bounding boxes speed up closest points.
    /// </summary>
    sealed class Triangulation
    {
        public readonly Point3d[] P;
        public readonly int[] Source, T, Face;
        readonly BoundingBox[] box;
        readonly int leaves;

        public Triangulation(Point3d[] p, int[] source)
        {
            P = p; Source = source;
            var t = new List<int>(source.Length);
            var face = new List<int>(source.Length / 2);
            for (int i = 0; i < source.Length / 4; i++)
            {
                t.AddRange([source[4 * i], source[4 * i + 1], source[4 * i + 2]]); face.Add(i);
                if (source[4 * i + 3] != source[4 * i + 2]) { t.AddRange([source[4 * i], source[4 * i + 2], source[4 * i + 3]]); face.Add(~i); }
            }
            var bounds = new BoundingBox(p);
            var size = bounds.Diagonal;
            long Morton(int i)
            {
                var c = (P[t[3 * i]] + P[t[3 * i + 1]] + P[t[3 * i + 2]]) / 3;
                long code = 0;
                double[] x = [(c.X - bounds.Min.X) / Math.Max(size.X, 1e-300), (c.Y - bounds.Min.Y) / Math.Max(size.Y, 1e-300), (c.Z - bounds.Min.Z) / Math.Max(size.Z, 1e-300)];
                for (int bit = 20; bit >= 0; bit--)
                    for (int k = 0; k < 3; k++) code = code << 1 | ((long)(Math.Clamp(x[k], 0, 1) * 2097151) >> bit & 1);
                return code;
            }
            var order = Enumerable.Range(0, face.Count).OrderBy(Morton).ToArray();
            T = order.SelectMany(i => new[] { t[3 * i], t[3 * i + 1], t[3 * i + 2] }).ToArray();
            Face = order.Select(i => face[i]).ToArray();
            for (leaves = 1; leaves * 8 < Face.Length;) leaves *= 2;
            box = new BoundingBox[2 * leaves];
            for (int i = 0; i < 2 * leaves; i++) box[i] = BoundingBox.Empty;
            for (int i = 0; i < Face.Length; i++)
                for (int k = 0; k < 3; k++) box[leaves + i / 8].Union(P[T[3 * i + k]]);
            for (int i = leaves - 1; i > 0; i--) box[i] = BoundingBox.Union(box[2 * i], box[2 * i + 1]);
        }

        static double Distance(BoundingBox b, Point3d p) => !b.IsValid ? double.PositiveInfinity :
            Math.Pow(Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X)), 2) + Math.Pow(Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y)), 2) +
            Math.Pow(Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z)), 2);

        /// <summary>The triangle closest to p within squared distance best (-1 if none) and the weights of its corners.</summary>
        public (int Hit, (double A, double B, double C) Weights) Closest(Point3d p, double best)
        {
            int hit = -1;
            (double, double, double) weights = default;
            var stack = new Stack<int>([1]);
            while (stack.TryPop(out int node))
            {
                if (Distance(box[node], p) > best) continue;
                if (node < leaves)
                {
                    bool left = Distance(box[2 * node], p) <= Distance(box[2 * node + 1], p);
                    stack.Push(left ? 2 * node + 1 : 2 * node); stack.Push(left ? 2 * node : 2 * node + 1);
                    continue;
                }
                for (int i = (node - leaves) * 8; i < Math.Min(Face.Length, (node - leaves + 1) * 8); i++)
                {
                    var w = MeshGeometry.Closest(p, P[T[3 * i]], P[T[3 * i + 1]], P[T[3 * i + 2]]);
                    double d = p.DistanceToSquared(At(P[T[3 * i]], P[T[3 * i + 1]], P[T[3 * i + 2]], w));
                    if (d < best || hit < 0 && d <= best) { best = d; hit = i; weights = w; }
                }
            }
            return (hit, weights);
        }

        public void Deconstruct(out Point3d[] p, out int[] t, out int[] face) { p = P; t = T; face = Face; }
    }

    static readonly ConditionalWeakTable<Mesh, Triangulation> triangulations = new();

    /// <summary>The mesh's triangulation, reused while its vertices and faces are unchanged.</summary>
    static Triangulation Triangles(Mesh mesh)
    {
        var p = mesh.Vertices.ToPoint3dArray();
        var f = mesh.Faces.ToIntArray(false);
        if (triangulations.TryGetValue(mesh, out var cached) && cached.Source.AsSpan().SequenceEqual(f) &&
            MemoryMarshal.AsBytes(cached.P.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(p.AsSpan())))
            return cached;
        cached = new Triangulation(p, f);
        triangulations.AddOrUpdate(mesh, cached);
        return cached;
    }

    /// <summary>Each face's corners (three or four mesh vertex indices).</summary>
    static int[][] Polygons(Mesh mesh)
    {
        var f = mesh.Faces.ToIntArray(false);
        return Enumerable.Range(0, f.Length / 4).Select(i => f[4 * i + 3] == f[4 * i + 2] ? f[(4 * i)..(4 * i + 3)] : f[(4 * i)..(4 * i + 4)]).ToArray();
    }

    static int[] TopologyOf(Mesh mesh)
    {
        var topology = mesh.TopologyVertices;
        return Enumerable.Range(0, mesh.Vertices.Count).Select(topology.TopologyVertexIndex).ToArray();
    }

    /// <summary>Uses of each undirected topology edge: (face, corner, whether it runs from the lower topology vertex).</summary>
    static Dictionary<(int, int), List<(int Face, int Corner, bool Up)>> EdgeUses(int[][] polygons, int[] tv)
    {
        var uses = new Dictionary<(int, int), List<(int, int, bool)>>();
        for (int f = 0; f < polygons.Length; f++)
            for (int k = 0; k < polygons[f].Length; k++)
            {
                int a = tv[polygons[f][k]], b = tv[polygons[f][(k + 1) % polygons[f].Length]];
                var key = (Math.Min(a, b), Math.Max(a, b));
                if (!uses.TryGetValue(key, out var list)) uses[key] = list = [];
                list.Add((f, k, a < b));
            }
        return uses;
    }

    /// <summary>Barycentric weights of the point of triangle abc closest to p.</summary>
    static (double A, double B, double C) Closest(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
        double d1 = ab * ap, d2 = ac * ap, d3 = ab * bp, d4 = ac * bp, d5 = ab * cp, d6 = ac * cp;
        if (d1 <= 0 && d2 <= 0) return (1, 0, 0);
        if (d3 >= 0 && d4 <= d3) return (0, 1, 0);
        if (d6 >= 0 && d5 <= d6) return (0, 0, 1);
        double vc = d1 * d4 - d3 * d2, vb = d5 * d2 - d1 * d6, va = d3 * d6 - d5 * d4;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); return (1 - v, v, 0); }
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); return (1 - w, 0, w); }
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { double w = (d4 - d3) / (d4 - d3 + (d5 - d6)); return (0, 1 - w, w); }
        double sum = va + vb + vc;
        return sum > 0 ? (va / sum, vb / sum, vc / sum) : (1, 0, 0);
    }

    static Point3d At(Point3d a, Point3d b, Point3d c, (double A, double B, double C) w) =>
        new(a.X * w.A + b.X * w.B + c.X * w.C, a.Y * w.A + b.Y * w.B + c.Y * w.C, a.Z * w.A + b.Z * w.B + c.Z * w.C);

    /// <summary>Chains segments that share end points exactly into polylines; a loop repeats its first point.</summary>
    static List<Polyline> Join(List<Line> segments)
    {
        segments = segments.Where(s => s.From != s.To).ToList();
        var at = new Dictionary<Point3d, List<int>>();
        for (int i = 0; i < segments.Count; i++)
            foreach (var end in new[] { segments[i].From, segments[i].To })
            {
                if (!at.TryGetValue(end, out var list)) at[end] = list = [];
                list.Add(i);
            }
        var used = new bool[segments.Count];
        var result = new List<Polyline>();
        void Walk(Point3d start)
        {
            var polyline = new Polyline { start };
            while (at[polyline[polyline.Count - 1]].FirstOrDefault(s => !used[s], -1) is var next and >= 0)
            {
                used[next] = true;
                polyline.Add(segments[next].From == polyline[polyline.Count - 1] ? segments[next].To : segments[next].From);
            }
            result.Add(polyline);
        }
        // Open chains start at their ends (points used an odd number of times); what is left are loops.
        foreach (var end in at.Where(e => e.Value.Count % 2 == 1).Select(e => e.Key))
            while (at[end].Any(s => !used[s])) Walk(end);
        for (int i = 0; i < segments.Count; i++)
            if (!used[i]) Walk(segments[i].From);
        return result;
    }

    /// <summary>The part of triangle a lying inside triangle b, both in one plane with normal n.</summary>
    static List<Point3d> Clip(Point3d[] a, Point3d[] b, Vector3d n)
    {
        var polygon = a.ToList();
        double side = Vector3d.CrossProduct(b[1] - b[0], b[2] - b[0]) * n > 0 ? 1 : -1;
        for (int k = 0; k < 3 && polygon.Count > 0; k++)
        {
            Point3d p = b[k], q = b[(k + 1) % 3];
            double Inside(Point3d x) => side * (Vector3d.CrossProduct(q - p, x - p) * n);
            var clipped = new List<Point3d>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Point3d s = polygon[i], e = polygon[(i + 1) % polygon.Count];
                double ds = Inside(s), de = Inside(e);
                if (ds >= 0) clipped.Add(s);
                if (ds >= 0 != de >= 0) clipped.Add(s + (e - s) * (ds / (ds - de)));
            }
            polygon = clipped;
        }
        return polygon;
    }

    /// <summary>Where the plane with signed distances d cuts triangle t, as the extreme points along direction.</summary>
    static (double Min, double Max, Point3d From, Point3d To)? Section(Point3d[] t, double[] d, Vector3d direction)
    {
        var points = new List<Point3d>();
        for (int k = 0; k < 3; k++)
        {
            int j = (k + 1) % 3;
            if (d[k] == 0) points.Add(t[k]);
            else if (d[k] * d[j] < 0) points.Add(t[k] + (t[j] - t[k]) * (d[k] / (d[k] - d[j])));
        }
        if (points.Count < 2) return null;
        var sorted = points.OrderBy(p => (Vector3d)p * direction).ToArray();
        return ((Vector3d)sorted[0] * direction, (Vector3d)sorted[^1] * direction, sorted[0], sorted[^1]);
    }

    extension(Mesh mesh)
    {
        /// <summary>The closest point on the mesh, or null when none lies within maximumDistance (0 means any distance).</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            var triangles = Triangles(mesh);
            var (p, t, face) = triangles;
            var (hit, weights) = triangles.Closest(testPoint, maximumDistance > 0 ? maximumDistance * maximumDistance : double.PositiveInfinity);
            if (hit < 0) return null;
            int f = face[hit] < 0 ? ~face[hit] : face[hit];
            var point = At(p[t[3 * hit]], p[t[3 * hit + 1]], p[t[3 * hit + 2]], weights);
            // T weighs the face corners A, B, C, D; the ACD half of a quad puts its weights on A, C and D.
            var data = new MeshPointDataStruct
            {
                m_et = 0, m_ci_type = (uint)ComponentIndexType.MeshFace, m_ci_index = f, m_edge_index = -1, m_face_index = f,
                m_t0 = weights.A, m_t1 = face[hit] < 0 ? 0 : weights.B, m_t2 = face[hit] < 0 ? weights.B : weights.C,
                m_t3 = face[hit] < 0 ? weights.C : 0, m_Px = point.X, m_Py = point.Y, m_Pz = point.Z
            };
            return NewMeshPoint(mesh, data);
        }

        public Point3d ClosestPoint(Point3d testPoint) => mesh.ClosestMeshPoint(testPoint, 0)?.Point ?? Point3d.Unset;

        /// <summary>The number of pieces whose faces are connected through shared topology vertices.</summary>
        public int DisjointMeshCount
        {
            get
            {
                var tv = TopologyOf(mesh);
                var root = Enumerable.Range(0, mesh.TopologyVertices.Count).ToArray();
                int Find(int x) { while (root[x] != x) x = root[x] = root[root[x]]; return x; }
                var polygons = Polygons(mesh);
                foreach (var polygon in polygons)
                    foreach (var v in polygon) root[Find(tv[v])] = Find(tv[polygon[0]]);
                return polygons.SelectMany(v => v).Select(v => Find(tv[v])).Distinct().Count();
            }
        }

        /// <summary>The edges used by one face, joined into polylines; null when there are none.</summary>
        public Polyline[] GetNakedEdges()
        {
            var tv = TopologyOf(mesh);
            var position = new Dictionary<int, Point3d>();
            Point3d Position(int t) => position.TryGetValue(t, out var p) ? p : position[t] = mesh.Vertices.Point3dAt(mesh.TopologyVertices.MeshVertexIndices(t)[0]);
            var naked = EdgeUses(Polygons(mesh), tv).Where(e => e.Value.Count == 1).Select(e => new Line(Position(e.Key.Item1), Position(e.Key.Item2))).ToList();
            return naked.Count == 0 ? null : Join(naked).ToArray();
        }

        /// <summary>
        /// Fills the naked loop through the topology edge with triangles between its own vertices,
        /// wound like the faces along it (ear clipping in the loop's plane).
        /// </summary>
        public bool FillHole(int topologyEdgeIndex)
        {
            if (topologyEdgeIndex < 0 || topologyEdgeIndex >= mesh.TopologyEdges.Count) return false;
            var tv = TopologyOf(mesh);
            var polygons = Polygons(mesh);
            // A face edge a->b on the loop is filled as b->a, so the new faces wind like the old ones.
            var next = new Dictionary<int, int>();
            var vertexOf = new Dictionary<int, int>();
            foreach (var use in EdgeUses(polygons, tv).Values.Where(u => u.Count == 1).Select(u => u[0]))
            {
                var polygon = polygons[use.Face];
                int a = polygon[use.Corner], b = polygon[(use.Corner + 1) % polygon.Length];
                next[tv[b]] = next.ContainsKey(tv[b]) ? -1 : tv[a];
                vertexOf[tv[a]] = a;
            }
            var ends = mesh.TopologyEdges.GetTopologyVertices(topologyEdgeIndex);
            int start = next.GetValueOrDefault(ends.I, -1) == ends.J ? ends.I : next.GetValueOrDefault(ends.J, -1) == ends.I ? ends.J : -1;
            if (start < 0) return false;
            var loop = new List<int> { vertexOf[start] };
            for (int t = next[start]; t != start; t = next.GetValueOrDefault(t, -1))
            {
                if (t < 0 || loop.Count > next.Count) return false;
                loop.Add(vertexOf[t]);
            }
            if (loop.Count < 3) return false;
            var p = mesh.Vertices.ToPoint3dArray();
            var normal = Vector3d.Zero;
            for (int i = 0; i < loop.Count; i++)
                normal += Vector3d.CrossProduct((Vector3d)p[loop[i]], (Vector3d)p[loop[(i + 1) % loop.Count]]);
            double Turn(int a, int b, int c) => Vector3d.CrossProduct(p[b] - p[a], p[c] - p[b]) * normal;
            var faces = new List<(int, int, int)>();
            while (loop.Count > 3)
            {
                int ear = -1;
                double quality = -1;
                for (int i = 0; i < loop.Count; i++)
                {
                    int a = loop[(i + loop.Count - 1) % loop.Count], b = loop[i], c = loop[(i + 1) % loop.Count];
                    if (Turn(a, b, c) <= 0 || loop.Any(q => q != a && q != b && q != c && Turn(a, b, q) >= 0 && Turn(b, c, q) >= 0 && Turn(c, a, q) >= 0))
                        continue;
                    // Of the valid ears, the best shaped one (area against squared edges) is cut first.
                    double shape = Vector3d.CrossProduct(p[b] - p[a], p[c] - p[a]).Length / (p[a].DistanceToSquared(p[b]) + p[b].DistanceToSquared(p[c]) + p[c].DistanceToSquared(p[a]));
                    if (shape > quality) { quality = shape; ear = i; }
                }
                if (ear < 0) return false;
                faces.Add((loop[(ear + loop.Count - 1) % loop.Count], loop[ear], loop[(ear + 1) % loop.Count]));
                loop.RemoveAt(ear);
            }
            faces.Add((loop[0], loop[1], loop[2]));
            foreach (var (a, b, c) in faces) mesh.Faces.AddFace(a, b, c);
            if (mesh.FaceNormals.Count > 0) mesh.FaceNormals.ComputeFaceNormals();
            return true;
        }

        /// <summary>Flips faces so that neighbours across every two-face edge wind alike; returns how many were flipped.</summary>
        public int UnifyNormals()
        {
            var polygons = Polygons(mesh);
            var uses = EdgeUses(polygons, TopologyOf(mesh));
            var byFace = new List<(int Face, int Corner, bool Up)[]>[polygons.Length];
            for (int f = 0; f < polygons.Length; f++) byFace[f] = [];
            foreach (var use in uses.Values.Where(u => u.Count == 2))
            {
                byFace[use[0].Face].Add([use[0], use[1]]);
                byFace[use[1].Face].Add([use[1], use[0]]);
            }
            var flip = new bool?[polygons.Length];
            int flipped = 0;
            for (int seed = 0; seed < polygons.Length; seed++)
            {
                if (flip[seed] is not null) continue;
                flip[seed] = false;
                var component = new List<int> { seed };
                var queue = new Queue<int>(component);
                while (queue.TryDequeue(out int f))
                    foreach (var pair in byFace[f])
                    {
                        if (flip[pair[1].Face] is not null) continue;
                        // Consistent neighbours run their shared edge in opposite directions.
                        flip[pair[1].Face] = pair[1].Up == (pair[0].Up ^ flip[f].Value);
                        component.Add(pair[1].Face);
                        queue.Enqueue(pair[1].Face);
                    }
                // Each piece keeps the winding most of its faces already have.
                bool invert = component.Count(f => flip[f].Value) * 2 > component.Count;
                foreach (int f in component)
                {
                    if (flip[f].Value == invert) continue;
                    mesh.Faces.SetFace(f, mesh.Faces[f].Flip());
                    flipped++;
                }
            }
            if (flipped > 0 && mesh.FaceNormals.Count > 0) mesh.FaceNormals.ComputeFaceNormals();
            return flipped;
        }

        /// <summary>
        /// Finds where the mesh crosses itself: perforations where triangles not sharing a vertex cut
        /// through each other, and overlaps where they lie in one plane over each other.
        /// </summary>
        public bool GetSelfIntersections(double tolerance, out Polyline[] perforations, bool overlapsPolylines,
            out Polyline[] overlapsPolylinesResult, bool overlapsMesh, out Mesh overlapsMeshResult, TextLog textLog,
            CancellationToken cancel, IProgress<double> progress)
        {
            perforations = null; overlapsPolylinesResult = null; overlapsMeshResult = null;
            var (p, t, _) = Triangles(mesh);
            var tv = TopologyOf(mesh);
            int count = t.Length / 3;
            var triangles = Enumerable.Range(0, count).Select(i => new[] { p[t[3 * i]], p[t[3 * i + 1]], p[t[3 * i + 2]] }).ToArray();
            var boxes = triangles.Select(x => new BoundingBox(x)).ToArray();
            var order = Enumerable.Range(0, count).OrderBy(i => boxes[i].Min.X).ToArray();
            var cuts = new List<Line>();
            var overlaps = new List<Polyline>();
            for (int oi = 0; oi < count; oi++)
            {
                if (cancel.IsCancellationRequested) { textLog?.Print("Cancelled."); return false; }
                progress?.Report((double)oi / count);
                int i = order[oi];
                Point3d[] a = triangles[i];
                Vector3d na = Vector3d.CrossProduct(a[1] - a[0], a[2] - a[0]);
                if (!na.Unitize()) continue;
                for (int oj = oi + 1; oj < count && boxes[order[oj]].Min.X <= boxes[i].Max.X + tolerance; oj++)
                {
                    int j = order[oj];
                    Point3d[] b = triangles[j];
                    if (boxes[j].Min.Y > boxes[i].Max.Y + tolerance || boxes[i].Min.Y > boxes[j].Max.Y + tolerance ||
                        boxes[j].Min.Z > boxes[i].Max.Z + tolerance || boxes[i].Min.Z > boxes[j].Max.Z + tolerance ||
                        Enumerable.Range(0, 3).Any(x => Enumerable.Range(0, 3).Any(y => tv[t[3 * i + x]] == tv[t[3 * j + y]])))
                        continue;
                    Vector3d nb = Vector3d.CrossProduct(b[1] - b[0], b[2] - b[0]);
                    if (!nb.Unitize()) continue;
                    var db = b.Select(x => (x - a[0]) * na).ToArray();
                    var da = a.Select(x => (x - b[0]) * nb).ToArray();
                    if (db.All(d => d > tolerance) || db.All(d => d < -tolerance) || da.All(d => d > tolerance) || da.All(d => d < -tolerance))
                        continue;
                    if (db.All(d => Math.Abs(d) <= tolerance) && da.All(d => Math.Abs(d) <= tolerance))
                    {
                        var common = Clip(a, b, na);
                        double area = 0;
                        for (int k = 1; k + 1 < common.Count; k++) area += Vector3d.CrossProduct(common[k] - common[0], common[k + 1] - common[0]).Length / 2;
                        if (area > tolerance * tolerance) overlaps.Add(new Polyline(common.Append(common[0])));
                        continue;
                    }
                    var direction = Vector3d.CrossProduct(na, nb);
                    if (Section(a, da, direction) is not { } sa || Section(b, db, direction) is not { } sb) continue;
                    var from = sa.Min >= sb.Min ? sa.From : sb.From;
                    var to = sa.Max <= sb.Max ? sa.To : sb.To;
                    if (Math.Min(sa.Max, sb.Max) - Math.Max(sa.Min, sb.Min) > tolerance * direction.Length) cuts.Add(new Line(from, to));
                }
            }
            perforations = Join(cuts).ToArray();
            if (overlapsPolylines) overlapsPolylinesResult = overlaps.ToArray();
            if (overlapsMesh)
            {
                overlapsMeshResult = new Mesh();
                foreach (var outline in overlaps)
                {
                    int first = overlapsMeshResult.Vertices.Count;
                    for (int k = 0; k + 1 < outline.Count; k++) overlapsMeshResult.Vertices.Add(outline[k]);
                    for (int k = 1; k + 2 < outline.Count; k++) overlapsMeshResult.Faces.AddFace(first, first + k, first + k + 1);
                }
            }
            return true;
        }

        /// <summary>
        /// Greedy half-edge collapse: an unlocked interior vertex merges into a neighbour (whose
        /// position is kept) in order of the summed quadric error of their faces' planes, as long as
        /// the surface stays a manifold and no face folds or turns more than Accuracy allows. Stops
        /// at DesiredPolygonCount triangles or when no collapse is left.
        /// </summary>
        public bool Reduce(ReduceMeshParameters parameters, bool threaded)
        {
            SetError(parameters, null);
            if (parameters.DesiredPolygonCount < 1 || parameters.Accuracy < 1 || parameters.Accuracy > 10)
            {
                SetError(parameters, "DesiredPolygonCount must be positive and Accuracy 1 to 10.");
                return false;
            }
            var p = mesh.Vertices.ToPoint3dArray();
            var t = Triangles(mesh).T.ToArray();
            int alive = t.Length / 3;
            if (alive <= parameters.DesiredPolygonCount) return true;
            var live = Enumerable.Repeat(true, alive).ToArray();
            var around = Enumerable.Range(0, p.Length).Select(_ => new List<int>()).ToArray();
            for (int i = 0; i < t.Length; i++) around[t[i]].Add(i / 3);
            // Vertices on an edge without exactly two triangles (boundary, seams, nonmanifold) stay.
            var fixedVertex = new bool[p.Length];
            var edgeUse = new Dictionary<(int, int), int>();
            for (int i = 0; i < t.Length; i++)
            {
                int a = t[i], b = t[i - i % 3 + (i + 1) % 3];
                edgeUse[(Math.Min(a, b), Math.Max(a, b))] = edgeUse.GetValueOrDefault((Math.Min(a, b), Math.Max(a, b))) + 1;
            }
            foreach (var e in edgeUse.Where(e => e.Value != 2)) fixedVertex[e.Key.Item1] = fixedVertex[e.Key.Item2] = true;
            foreach (var c in parameters.LockedComponents ?? [])
                if (c.ComponentIndexType == ComponentIndexType.MeshVertex && c.Index >= 0 && c.Index < p.Length) fixedVertex[c.Index] = true;
            // Quadric of each vertex: the area weighted squared distance to the planes of its triangles.
            var q = new double[p.Length, 10];
            for (int f = 0; f < t.Length / 3; f++)
            {
                var n = Vector3d.CrossProduct(p[t[3 * f + 1]] - p[t[3 * f]], p[t[3 * f + 2]] - p[t[3 * f]]);
                double area = n.Length / 2;
                if (!n.Unitize()) continue;
                double[] plane = [n.X, n.Y, n.Z, -((Vector3d)p[t[3 * f]] * n)];
                for (int k = 0, m = 0; k < 4; k++)
                    for (int l = k; l < 4; l++, m++)
                        for (int c = 0; c < 3; c++) q[t[3 * f + c], m] += area * plane[k] * plane[l];
            }
            double Error(int a, int b)
            {
                double[] x = [p[b].X, p[b].Y, p[b].Z, 1];
                double sum = 0;
                for (int k = 0, m = 0; k < 4; k++)
                    for (int l = k; l < 4; l++, m++) sum += (q[a, m] + q[b, m]) * x[k] * x[l] * (k == l ? 1 : 2);
                return sum + 1e-3 * Math.Pow(p[a].DistanceToSquared(p[b]), 2);
            }
            int[] Corners(int f) => t[(3 * f)..(3 * f + 3)];
            IEnumerable<int> Neighbours(int v) => around[v].Where(f => live[f]).SelectMany(Corners).Where(x => x != v).Distinct();
            double limit = Math.Cos(RhinoMath.ToRadians(parameters.AllowDistortion ? (11 - parameters.Accuracy) * 9 : 1));
            double Shape(Point3d a, Point3d b, Point3d c) =>
                Vector3d.CrossProduct(b - a, c - a).Length / Math.Max(a.DistanceToSquared(b) + b.DistanceToSquared(c) + c.DistanceToSquared(a), 1e-300);
            bool Valid(int a, int b)
            {
                var faces = around[a].Where(f => live[f]).ToArray();
                var shared = faces.Where(f => t[3 * f] == b || t[3 * f + 1] == b || t[3 * f + 2] == b).ToArray();
                if (shared.Length != 2) return false;
                // Link condition: a and b may only have the two vertices opposite their edge in common.
                var opposite = shared.SelectMany(Corners).Where(x => x != a && x != b).ToHashSet();
                if (opposite.Count != 2 || !Neighbours(a).Intersect(Neighbours(b)).ToHashSet().SetEquals(opposite)) return false;
                foreach (int f in faces.Except(shared))
                {
                    var corners = Corners(f).Select(x => p[x]).ToArray();
                    var moved = Corners(f).Select(x => p[x == a ? b : x]).ToArray();
                    var before = Vector3d.CrossProduct(corners[1] - corners[0], corners[2] - corners[0]);
                    var after = Vector3d.CrossProduct(moved[1] - moved[0], moved[2] - moved[0]);
                    if (!before.Unitize() || !after.Unitize() || before * after < limit ||
                        Shape(moved[0], moved[1], moved[2]) < Math.Min(0.02, Shape(corners[0], corners[1], corners[2])))
                        return false;
                }
                return true;
            }
            var version = new int[p.Length];
            var queue = new PriorityQueue<(int A, int B, int VA, int VB), double>();
            void Push(int v)
            {
                foreach (int w in Neighbours(v))
                {
                    if (!fixedVertex[v]) queue.Enqueue((v, w, version[v], version[w]), Error(v, w));
                    if (!fixedVertex[w]) queue.Enqueue((w, v, version[w], version[v]), Error(w, v));
                }
            }
            for (int v = 0; v < p.Length; v++)
                if (!fixedVertex[v])
                    foreach (int w in Neighbours(v)) queue.Enqueue((v, w, 0, 0), Error(v, w));
            var removed = new bool[p.Length];
            while (alive > parameters.DesiredPolygonCount && queue.TryDequeue(out var c, out _))
            {
                if (parameters.CancelToken.IsCancellationRequested) { SetError(parameters, "Reduction was cancelled."); return false; }
                if (removed[c.A] || removed[c.B] || version[c.A] != c.VA || version[c.B] != c.VB || !Valid(c.A, c.B)) continue;
                foreach (int f in around[c.A].Where(f => live[f]))
                {
                    if (t[3 * f] == c.B || t[3 * f + 1] == c.B || t[3 * f + 2] == c.B) { live[f] = false; alive--; continue; }
                    for (int k = 0; k < 3; k++) if (t[3 * f + k] == c.A) t[3 * f + k] = c.B;
                    around[c.B].Add(f);
                }
                removed[c.A] = true;
                for (int m = 0; m < 10; m++) q[c.B, m] += q[c.A, m];
                // The error at b changed and its neighbours' links changed: their collapses are queued afresh.
                var ring = Neighbours(c.B).Append(c.B).ToArray();
                foreach (int v in ring) version[v]++;
                foreach (int v in ring) Push(v);
            }
            if (alive == t.Length / 3)
            {
                SetError(parameters, "No vertex could be removed without moving a locked or boundary vertex or folding a face.");
                return false;
            }
            bool normals = mesh.Normals.Count > 0;
            mesh.Faces.Clear();
            for (int f = 0; f < live.Length; f++)
                if (live[f]) mesh.Faces.AddFace(t[3 * f], t[3 * f + 1], t[3 * f + 2]);
            mesh.Vertices.CullUnused();
            if (normals) mesh.Normals.ComputeNormals();
            if (mesh.FaceNormals.Count > 0) mesh.FaceNormals.ComputeFaceNormals();
            mesh.Compact();
            return true;
        }
    }

    extension(Mesh)
    {
        /// <summary>
        /// One mesh per Brep face, in face order: a grid of quads over the face's domain, dense enough
        /// that the chord height stays within Tolerance, edges within MaximumEdgeLength and the normal
        /// turns at most GridAngle per cell, without cells shorter than MinimumEdgeLength or longer than
        /// GridAspectRatio times their width (SimplePlanes meshes a plane with the fewest cells).
        /// Triangles close singular sides.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            var meshes = new List<Mesh>();
            foreach (BrepFace face in brep.Faces)
            {
                Interval[] domain = [face.Domain(0), face.Domain(1)];
                var samples = new int[2];
                for (int d = 0; d < 2; d++) samples[d] = Math.Min(64, 8 * Math.Max(1, face.SpanCount(d)));
                var points = new Point3d[samples[0] + 1, samples[1] + 1];
                double[] length = new double[2], speed = new double[2], turn = new double[2];
                double[] second = new double[3];
                for (int i = 0; i <= samples[0]; i++)
                    for (int j = 0; j <= samples[1]; j++)
                    {
                        face.Evaluate(domain[0].ParameterAt((double)i / samples[0]), domain[1].ParameterAt((double)j / samples[1]), 2, out points[i, j], out var derivatives);
                        for (int k = 0; k < 3; k++) second[k] = Math.Max(second[k], derivatives[2 + k].Length);
                        for (int d = 0; d < 2; d++)
                            if (derivatives[d].Length > 0) turn[d] = Math.Max(turn[d], derivatives[2 + 2 * d].Length / derivatives[d].Length);
                    }
                for (int j = 0; j <= samples[1]; j++)
                {
                    double sum = 0;
                    for (int i = 1; i <= samples[0]; i++) sum += points[i - 1, j].DistanceTo(points[i, j]);
                    length[0] = Math.Max(length[0], sum);
                }
                for (int i = 0; i <= samples[0]; i++)
                {
                    double sum = 0;
                    for (int j = 1; j <= samples[1]; j++) sum += points[i, j - 1].DistanceTo(points[i, j]);
                    length[1] = Math.Max(length[1], sum);
                }
                bool simple = meshingParameters.SimplePlanes && face.IsPlanar(Math.Max(meshingParameters.Tolerance, 1e-9));
                double tolerance = meshingParameters.Tolerance, angle = meshingParameters.GridAngle;
                var n = new int[2];
                for (int d = 0; d < 2; d++)
                {
                    double span = domain[d].Length, curvature = second[2 * d];
                    double count = 1;
                    if (!simple && tolerance > 0) count = Math.Max(count, span * Math.Sqrt(curvature / (8 * tolerance)));
                    if (!simple && angle > 0) count = Math.Max(count, span * turn[d] / angle);
                    if (meshingParameters.MinimumEdgeLength > 0) count = Math.Min(count, Math.Max(1, length[d] / meshingParameters.MinimumEdgeLength));
                    if (meshingParameters.MaximumEdgeLength > 0) count = Math.Max(count, length[d] / meshingParameters.MaximumEdgeLength);
                    n[d] = (int)Math.Min(1000, Math.Ceiling(count - 1e-9));
                    if (face.IsClosed(d)) n[d] = Math.Max(n[d], 3);
                }
                // The twist of a cell adds to its chord height: both directions are refined until the
                // whole second order term fits the tolerance.
                while (!simple && tolerance > 0 && n[0] * n[1] < 1000000)
                {
                    double du = domain[0].Length / n[0], dv = domain[1].Length / n[1];
                    double height = (second[0] * du * du + 2 * second[1] * du * dv + second[2] * dv * dv) / 8;
                    if (height <= tolerance) break;
                    double grow = Math.Sqrt(height / tolerance);
                    n[0] = (int)Math.Ceiling(n[0] * grow); n[1] = (int)Math.Ceiling(n[1] * grow);
                }
                // Cells no longer than GridAspectRatio times their width (SimplePlanes keeps its few cells).
                for (double ratio = meshingParameters.GridAspectRatio; !simple && ratio > 0 && n[0] * n[1] < 1000000;)
                {
                    if (length[0] / n[0] > ratio * length[1] / n[1]) n[0]++;
                    else if (length[1] / n[1] > ratio * length[0] / n[0]) n[1]++;
                    else break;
                }
                while (n[0] * n[1] < meshingParameters.GridMinCount)
                {
                    if (length[0] / n[0] >= length[1] / n[1]) n[0]++; else n[1]++;
                }
                var mesh = new Mesh();
                mesh.Vertices.UseDoublePrecisionVertices = true;
                // Side 0 is v = min, 1 u = max, 2 v = max, 3 u = min; a singular side is one vertex.
                var singular = Enumerable.Range(0, 4).Select(face.IsSingular).ToArray();
                var index = new Dictionary<(int, int), int>();
                int Vertex(int i, int j)
                {
                    var key = singular[0] && j == 0 ? (0, 0) : singular[2] && j == n[1] ? (0, n[1]) :
                        singular[3] && i == 0 ? (0, 0) : singular[1] && i == n[0] ? (n[0], 0) : (i, j);
                    if (!index.TryGetValue(key, out int v))
                        index[key] = v = mesh.Vertices.Add(face.PointAt(domain[0].ParameterAt((double)key.Item1 / n[0]), domain[1].ParameterAt((double)key.Item2 / n[1])));
                    return v;
                }
                for (int j = 0; j < n[1]; j++)
                    for (int i = 0; i < n[0]; i++)
                    {
                        var corners = new[] { Vertex(i, j), Vertex(i + 1, j), Vertex(i + 1, j + 1), Vertex(i, j + 1) }.Distinct().ToArray();
                        if (corners.Length == 4) mesh.Faces.AddFace(corners[0], corners[1], corners[2], corners[3]);
                        else if (corners.Length == 3) mesh.Faces.AddFace(corners[0], corners[1], corners[2]);
                    }
                if (face.OrientationIsReversed) mesh.Flip(true, true, true);
                mesh.Normals.ComputeNormals();
                meshes.Add(mesh);
            }
            return meshes.ToArray();
        }
    }

    extension(MeshVertexList vertices)
    {
        /// <summary>
        /// Brings vertices lying within distance of each other (chained) to one location: their
        /// average, or else the lowest indexed of them. nakedOnly limits this to vertices on naked
        /// edges. Returns the number of vertices moved.
        /// </summary>
        public int Align(double distance, bool nakedOnly, bool average)
        {
            var p = vertices.ToPoint3dArray();
            var naked = nakedOnly ? Owner(vertices).GetNakedEdgePointStatus() : null;
            var order = Enumerable.Range(0, p.Length).Where(i => naked is null || naked[i]).OrderBy(i => p[i].X).ToArray();
            var root = Enumerable.Range(0, p.Length).ToArray();
            int Find(int x) { while (root[x] != x) x = root[x] = root[root[x]]; return x; }
            for (int i = 0; i < order.Length; i++)
                for (int j = i + 1; j < order.Length && p[order[j]].X - p[order[i]].X <= distance; j++)
                    if (p[order[i]].DistanceTo(p[order[j]]) <= distance) root[Find(order[j])] = Find(order[i]);
            int moved = 0;
            foreach (var group in order.GroupBy(Find).Where(g => g.Count() > 1))
            {
                var target = average ? new Point3d(group.Average(i => p[i].X), group.Average(i => p[i].Y), group.Average(i => p[i].Z)) : p[group.Min()];
                foreach (int i in group.Where(i => p[i] != target)) { vertices.SetVertex(i, target); moved++; }
            }
            return moved;
        }
    }

    extension(Intersection)
    {
        /// <summary>The ray parameter of the first triangle the ray hits, or -1 when it hits none.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            var (p, t, _) = Triangles(mesh);
            double best = -1;
            for (int i = 0; i < t.Length; i += 3)
            {
                Vector3d e1 = p[t[i + 1]] - p[t[i]], e2 = p[t[i + 2]] - p[t[i]], h = Vector3d.CrossProduct(ray.Direction, e2);
                double det = e1 * h;
                if (det == 0) continue;
                Vector3d s = ray.Position - p[t[i]], r = Vector3d.CrossProduct(s, e1);
                double u = s * h / det, v = ray.Direction * r / det, d = e2 * r / det;
                if (u >= 0 && v >= 0 && u + v <= 1 && d >= 0 && (best < 0 || d < best)) best = d;
            }
            return best;
        }

        /// <summary>The sections of the mesh by each plane in turn, as polylines; null when there are none.</summary>
        public static Polyline[] MeshPlane(Mesh mesh, IEnumerable<Plane> planes)
        {
            var (p, t, _) = Triangles(mesh);
            var result = new List<Polyline>();
            foreach (var plane in planes)
            {
                var d = p.Select(x => plane.DistanceTo(x)).ToArray();
                // Each crossing is computed from the lower index, so triangles sharing an edge get the same point.
                Point3d Cut(int a, int b) => a < b ? p[a] + (p[b] - p[a]) * (d[a] / (d[a] - d[b])) : Cut(b, a);
                var segments = new List<Line>();
                for (int i = 0; i < t.Length; i += 3)
                {
                    var points = new List<Point3d>();
                    for (int k = 0; k < 3; k++)
                    {
                        int a = t[i + k], b = t[i + (k + 1) % 3];
                        if (d[a] >= 0 != d[b] >= 0) points.Add(Cut(a, b));
                    }
                    if (points.Count == 2) segments.Add(new Line(points[0], points[1]));
                }
                result.AddRange(Join(segments));
            }
            return result.Count == 0 ? null : result.ToArray();
        }
    }
}
