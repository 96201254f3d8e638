/*
 * Cuts a triangle mesh, given as vertex-index triples and a signed distance per vertex, along the
 * plane where the distance is zero, and returns the open chains of edges lying in that plane.
 * Split sorts each vertex as on, above or below the plane, keeps triangles that do not straddle
 * it, and cuts straddling ones into pieces on each side. Each crossed edge gets one new vertex,
 * numbered after the input vertices and appended to the side list as on-plane. Sections then links
 * the in-plane edges and walks them from end to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CynoVel
{
    /// <summary>Splits triangles along a plane and extracts the open edge chains that lie in it.</summary>
    internal sealed class PlaneSubdivision
    {
        /// <summary>
        /// T is the fraction of the way from A toward B where the plane crosses; A is the smaller
        /// index, and Vertex is the id given to the crossing point.
        /// </summary>
        internal record Intersection(int A, int B, double T, int Vertex);
        internal record InteriorPoint(int A, int B, int C, double U, double V, int Vertex);
        internal readonly List<Intersection> Intersections = new();
        internal readonly List<InteriorPoint> InteriorPoints = new();
        internal readonly List<int[]> Faces = new();
        /// <summary>
        /// Holds, for each entry of Faces, the index of the input triangle it came from.
        /// </summary>
        internal readonly List<int> FaceParents = new();
        internal int[][] Paths = Array.Empty<int[]>();
        internal static PlaneSubdivision Split(int[][] faces, double[] distance, double tolerance)
        {
            var r = new PlaneSubdivision();
            // A vertex at distance 1e-9 with tolerance 1e-6 counts as on the plane, so its edges
            // are never cut.
            var side = distance.Select(d => Math.Abs(d) <= tolerance ? 0 : Math.Sign(d)).ToList();
            var cuts = new Dictionary<(int, int), int>();
            for (int f = 0; f < faces.Length; f++)
            {
                var face = faces[f];
                if (face.All(v => side[v] == 0)) throw new ArgumentException("The plane contains a triangle; the section is ambiguous.");
                // A triangle that touches the plane only at a vertex or along an edge is kept
                // whole.
                if (!face.Any(v => side[v] > 0) || !face.Any(v => side[v] < 0)) { r.Faces.Add(face); r.FaceParents.Add(f); continue; }
                // For sides (+,+,-), the positive half collects v0, v1, X12, X20 and the negative
                // half collects X12, v2, X20.
                foreach (int half in new[] { 1, -1 })
                {
                    var poly = new List<int>();
                    for (int i = 0; i < 3; i++)
                    {
                        int a = face[i], b = face[(i + 1) % 3];
                        if (side[a] * half >= 0) poly.Add(a);
                        if (side[a] * side[b] < 0) poly.Add(Vertex(a, b));
                    }
                    // Fans from poly[0], so the quad above gives two triangles and the straddling
                    // triangle becomes three.
                    for (int i = 1; i + 1 < poly.Count; i++)
                    {
                        r.Faces.Add(new[] { poly[0], poly[i], poly[i + 1] });
                        r.FaceParents.Add(f);
                    }
                }
            }
            r.Paths = Sections(r.Faces, side);
            return r;
            int Vertex(int a, int b)
            {
                // Ordering the pair lets both triangles that share an edge reuse one cut vertex.
                if (a > b) (a, b) = (b, a);
                if (cuts.TryGetValue((a, b), out int id)) return id;
                // Distances 2 and -1 give t = 2/(2+1) = 2/3 of the way from a to b.
                double t = distance[a] / (distance[a] - distance[b]);
                id = side.Count;
                side.Add(0);
                cuts.Add((a, b), id);
                r.Intersections.Add(new Intersection(a, b, t, id));
                return id;
            }
        }
        internal static int[][] Sections(IEnumerable<int[]> faces, IReadOnlyList<int> side)
        {
            var graph = new Dictionary<int, HashSet<int>>();
            foreach (var face in faces)
            {
                if (face.All(v => side[v] == 0)) throw new ArgumentException("The plane contains a triangle; the section is ambiguous.");
                for (int i = 0; i < 3; i++)
                {
                    int a = face[i], b = face[(i + 1) % 3];
                    if (side[a] * side[b] < 0) throw new ArgumentException("The plane crosses a triangle interior; use Subdivide=Yes.");
                    // Edges shared by two triangles are added twice, and the sets absorb the
                    // repeat.
                    if (side[a] != 0 || side[b] != 0) continue;
                    if (!graph.TryGetValue(a, out var left)) graph[a] = left = new HashSet<int>();
                    if (!graph.TryGetValue(b, out var right)) graph[b] = right = new HashSet<int>();
                    left.Add(b);
                    right.Add(a);
                }
            }
            int[] ends = graph.Where(e => e.Value.Count == 1).Select(e => e.Key).OrderBy(i => i).ToArray();
            // A plane that touches no edge leaves the graph empty and also throws here.
            if (ends.Length == 0 || graph.Any(e => e.Value.Count > 2)) throw new ArgumentException("The plane must form open, unbranched chains of edges.");
            var visited = new HashSet<int>();
            var paths = new List<int[]>();
            foreach (int start in ends)
            {
                if (!visited.Add(start)) continue;
                var path = new List<int> { start };
                int previous = start;
                // The walk stops at the far end, whose degree is 1, and marks it visited, so the
                // outer loop skips it.
                for (int current = graph[start].Single(); visited.Add(current); )
                {
                    path.Add(current);
                    if (graph[current].Count == 1) break;
                    int next = graph[current].Single(v => v != previous);
                    previous = current;
                    current = next;
                }
                paths.Add(path.ToArray());
            }
            // Vertices no walk reached lie in components where every vertex has degree 2, which
            // are loops.
            if (visited.Count != graph.Count) throw new ArgumentException("The plane also contains a closed section.");
            return paths.ToArray();
        }
    }
}
