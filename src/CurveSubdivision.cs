/*
 * Splits a triangle mesh along an open guide polyline. Each guide point is matched to an existing
 * vertex or to a new vertex on exactly one mesh edge. Each guide segment is then checked to lie in
 * a face, and any segment that crosses a face's interior is recorded. Every face is rebuilt as a
 * boundary polygon that includes the inserted edge points, cut along its interior segment if it
 * has one, and ear-clipped into triangles tagged with the parent face. Any unsupported
 * configuration throws ArgumentException.
 */
namespace CynoVel;

using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;

// Open guide polylines that cross a triangle at unique edge points.
internal static class CurveSubdivision
{
    /// <summary>
    /// Result indices below vertices.Length are original vertices. Inserted vertices follow on,
    /// numbered in the order the guide first reaches them.
    /// </summary>
    internal static PlaneSubdivision Split(Point3d[] vertices, int[][] faces, Polyline guide, double tolerance)
    {
        if (guide.Count < 2) throw new ArgumentException("Use an open polyline.");
        var result = new PlaneSubdivision();
        // Only the keys are read. Each key packs a vertex pair: high 32 bits, then low 32 bits.
        var edges = LinkedCuts.Counts(faces);
        var inserted = new Dictionary<long, PlaneSubdivision.Intersection>();
        var xyz = vertices.ToList();

        // Snapping to a vertex takes precedence over landing on an edge. Each call can append to
        // xyz and result.Intersections.
        int index(Point3d point)
        {
            var matches = Enumerable.Range(0, vertices.Length).Where(i => vertices[i].DistanceTo(point) <= tolerance).ToArray();
            if (matches.Length > 1) throw new ArgumentException("Ambiguous guide vertex.");
            if (matches.Length == 1) return matches[0];
            var crossings = new List<(int A, int B, double T)>();
            foreach (var key in edges.Keys)
            {
                var a = (int)(key >> 32);
                var b = (int)(key & uint.MaxValue);
                var line = new Line(vertices[a], vertices[b]);
                var t = line.ClosestParameter(point);
                // The open interval excludes edge endpoints, so a point near a vertex but outside
                // tolerance cannot match that edge at its end.
                if (t > 0 && t < 1 && point.DistanceTo(line.PointAt(t)) <= tolerance) crossings.Add((a, b, t));
            }
            if (crossings.Count != 1) throw new ArgumentException("Guide points must lie on unique mesh edges. Add a point at each edge crossing.");
            var crossing = crossings[0];
            var edge = PatternMarks.Key(crossing.A, crossing.B);
            if (inserted.ContainsKey(edge)) throw new ArgumentException("Only one guide point per mesh edge is supported.");
            // The new index equals xyz.Count before the append, which keeps inserted indices
            // contiguous. contains() relies on this via vertex - vertices.Length.
            var vertex = new PlaneSubdivision.Intersection(crossing.A, crossing.B, crossing.T, xyz.Count);
            result.Intersections.Add(vertex);
            inserted.Add(edge, vertex);
            xyz.Add(vertices[crossing.A] + (vertices[crossing.B] - vertices[crossing.A]) * crossing.T);
            return vertex.Vertex;
        }

        // ToArray runs index once per guide point in guide order, so the side effects of inserting
        // vertices happen exactly once.
        var guideVertices = guide.Select(index).ToArray();
        if (guideVertices.Distinct().Count() != guideVertices.Length) throw new ArgumentException("Guide repeats a vertex.");
        var interior = new Dictionary<int, (int A, int B)>();
        for (var guideIndex = 1; guideIndex < guideVertices.Length; guideIndex++)
        {
            var a = guideVertices[guideIndex - 1];
            var b = guideVertices[guideIndex];
            if (xyz[a].DistanceTo(xyz[b]) <= tolerance) throw new ArgumentException("Guide contains a collapsed segment.");
            var members = Enumerable.Range(0, faces.Length).Where(f => contains(faces[f], a) && contains(faces[f], b)).ToArray();
            if (members.Length == 0) throw new ArgumentException("Each guide segment must lie in one triangle. Add edge crossing points.");
            // A segment in two faces runs along their shared edge and needs no cut. In one face,
            // it either lies on that face's edge or cuts through its interior.
            if (members.Length == 1)
            {
                var face = members[0];
                var boundary = false;
                for (var i = 0; i < 3; i++)
                {
                    var line = new Line(vertices[faces[face][i]], vertices[faces[face][(i + 1) % 3]]);
                    // The segment lies on the boundary when both of its endpoints are within
                    // tolerance of the same edge of the face.
                    boundary |= xyz[a].DistanceTo(line.ClosestPoint(xyz[a], true)) <= tolerance && xyz[b].DistanceTo(line.ClosestPoint(xyz[b], true)) <= tolerance;
                }
                if (!boundary && !interior.TryAdd(face, (a, b))) throw new ArgumentException("Only one interior segment per triangle is supported.");
            }
            else if (members.Length > 2) throw new ArgumentException("Guide lies on a nonmanifold edge.");
        }

        for (var f = 0; f < faces.Length; f++)
        {
            var boundary = new List<int>();
            for (var i = 0; i < 3; i++)
            {
                var a = faces[f][i];
                var b = faces[f][(i + 1) % 3];
                boundary.Add(a);
                // Walking each edge as its start vertex followed by any inserted point keeps the
                // polygon in the face's own winding order.
                if (inserted.TryGetValue(PatternMarks.Key(a, b), out var split)) boundary.Add(split.Vertex);
            }
            if (interior.TryGetValue(f, out var guideSegment))
            {
                var start = boundary.IndexOf(guideSegment.A);
                var end = boundary.IndexOf(guideSegment.B);
                // Example: boundary [v0,s01,v1,v2,s20] with the segment from s01 to s20 gives
                // start=1 and end=4. The pieces are [s01,v1,v2,s20] and [s20,v0,s01], sharing the
                // cut.
                if (start > end) (end, start) = (start, end);
                triangle([.. boundary.Skip(start).Take(end - start + 1)], f);
                triangle([.. boundary.Skip(end).Concat(boundary.Take(start + 1))], f);
            }
            else triangle(boundary, f);
        }
        result.Paths = [guideVertices];
        return result;

        bool contains(int[] face, int vertex) => vertex < vertices.Length
            ? face.Contains(vertex)
            : face.Contains(result.Intersections[vertex - vertices.Length].A) && face.Contains(result.Intersections[vertex - vertices.Length].B);

        // Ear clipping. Corners are measured against the parent face normal, so each output
        // triangle keeps the parent's orientation.
        void triangle(List<int> polygon, int parent)
        {
            var normal = Vector3d.CrossProduct(vertices[faces[parent][1]] - vertices[faces[parent][0]], vertices[faces[parent][2]] - vertices[faces[parent][0]]);
            normal.Unitize();
            double cross(int a, int b, int c) => Vector3d.CrossProduct(xyz[b] - xyz[a], xyz[c] - xyz[a]) * normal;
            while (polygon.Count > 3)
            {
                var changed = false;
                for (var i = 0; i < polygon.Count; i++)
                {
                    var a = polygon[(i + polygon.Count - 1) % polygon.Count];
                    var b = polygon[i];
                    var c = polygon[(i + 1) % polygon.Count];
                    // Skip corners that are reflex or collinear, and corners whose triangle
                    // contains another polygon vertex, including vertices on its edges.
                    if (cross(a, b, c) <= 1e-14 || polygon.Any(v => v != a && v != b && v != c && cross(a, b, v) >= -1e-14 && cross(b, c, v) >= -1e-14 && cross(c, a, v) >= -1e-14)) continue;
                    result.Faces.Add([a, b, c]);
                    result.FaceParents.Add(parent);
                    polygon.RemoveAt(i);
                    changed = true;
                    break;
                }
                // A full pass that finds no ear means the polygon cannot be clipped, so the method
                // stops rather than loop forever.
                if (!changed) throw new ArgumentException("Cannot triangulate the guide subdivision.");
            }
            if (polygon.Count != 3 || cross(polygon[0], polygon[1], polygon[2]) <= 1e-14) throw new ArgumentException("Guide subdivision creates a degenerate triangle.");
            result.Faces.Add(polygon.ToArray());
            result.FaceParents.Add(parent);
        }
    }
}
