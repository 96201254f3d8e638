/*
 * Splits a triangle mesh into pattern pieces along cut paths, and provides a Rhino command that
 * cuts a linked pattern with a plane the user picks. ShortestPath runs Dijkstra over the mesh
 * edges to turn two picked vertices into a vertex path. CutMany and Rebuild index how faces use
 * each edge, then SplitFaces uses union-find to merge faces and face corners across every uncut
 * interior edge. The plane command labels each pattern vertex by its side of the plane, then
 * passes the result to RefinedPlaneCut.Apply or CutCommand.ApplyMany.
 */
namespace CynoVel;

using Rhino.DocObjects;
using Rhino.Commands;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using System.Runtime.InteropServices;

public static class PatternTopology {
    /// <summary>
    /// Dijkstra with a linear scan for the next vertex, using Euclidean edge length as the weight.
    /// Returns the vertex indices from start to end, both included.
    /// </summary>
    public static int[] ShortestPath(P3[] points, int[][] faces, int start, int end) {
        if (start < 0 || end < 0 || start >= points.Length || end >= points.Length || start == end)
            throw new ArgumentException("Select two different mesh vertices");
        // A SortedSet stores each edge once even though two faces share it, and it keeps the
        // neighbor order fixed.
        var neighbors = new SortedSet<int>[points.Length];
        for (var index = 0; index < neighbors.Length; index++) neighbors[index] = [];
        foreach (var f in faces) for (var i = 0; i < 3; i++) {
            var a = f[i]; var b = f[(i + 1) % 3];
            neighbors[a].Add(b); neighbors[b].Add(a);
        }
        var distance = new double[points.Length];
        var previous = new int[points.Length];
        var done = new bool[points.Length];
        for (var i = 0; i < distance.Length; i++) { distance[i] = double.PositiveInfinity; previous[i] = -1; }
        distance[start] = 0;

        for (var step = 0; step < points.Length; step++) {
            var current = -1;
            // Takes the unfinished vertex with the smallest distance. Because the test is strictly
            // less-than, ties go to the lowest index.
            for (var i = 0; i < points.Length; i++) if (!done[i] && (current < 0 || distance[i] < distance[current])) current = i;
            // Stopping once end is selected is correct because its distance is final at that
            // point. An infinite minimum means every remaining vertex is unreachable.
            if (current < 0 || double.IsInfinity(distance[current]) || current == end) break;
            done[current] = true;
            foreach (var next in neighbors[current]) {
                var candidate = distance[current] + (points[current] - points[next]).Length;
                if (candidate < distance[next]) { distance[next] = candidate; previous[next] = current; }
            }
        }
        // start != end is checked on entry, so a missing predecessor for end can only mean it was
        // never reached.
        if (previous[end] < 0) throw new ArgumentException("Cut endpoints are in different components");

        var path = new List<int>();
        // Follows predecessors until the -1 at start. For example, previous[end]=4 and
        // previous[4]=start give [end,4,start], which reverses to [start,4,end].
        for (var current = end; current >= 0; current = previous[current]) path.Add(current);
        path.Reverse();
        return [.. path];
    }

    public static List<PatternPiece> Cut(int vertexCount, int[][] faces, int[] path) {
        return CutMany(vertexCount, faces, [path]);
    }

    public static List<PatternPiece> CutMany(int vertexCount, int[][] faces, int[][] paths) {
        if (paths == null || paths.Length == 0) throw new ArgumentException("No cut paths");
        var uses = EdgeUses(vertexCount, faces);
        var cuts = new HashSet<long>();
        var pathVertices = new HashSet<int>();
        foreach (var path in paths) {
            if (path == null || path.Length < 2) throw new ArgumentException("A cut needs at least two vertices");
            var hasInteriorEdge = false;
            // pathVertices is shared by all paths, so any vertex that appears twice, within one
            // path or across two, is rejected. This also rules out closed loops.
            foreach (var vertex in path) if (!pathVertices.Add(vertex)) throw new ArgumentException("Cut paths repeat or share a vertex");
            for (var i = 1; i < path.Length; i++) {
                var key = PatternCore.EdgeKey(path[i - 1], path[i]);
                if (!uses.TryGetValue(key, out var edge)) throw new ArgumentException("Cut must follow mesh edges");
                cuts.Add(key);
                // An edge used by two faces is interior. A path made only of single-use edges lies
                // on the boundary and could not separate anything.
                hasInteriorEdge |= edge.Count == 2;
            }
            if (!hasInteriorEdge) throw new ArgumentException("The selected path follows an existing boundary");
        }
        var pieces = SplitFaces(faces, uses, cuts);
        // With several paths, a cut edge can still end up as one shared edge inside a piece. That
        // happens when the corners at both of its endpoints were joined through other uncut edges,
        // so the piece is rejected.
        if (paths.Length > 1) foreach (var piece in pieces) {
            foreach (var edge in EdgeUses(piece.Vertices.Length, piece.Triangles)) {
                if (edge.Value.Count == 2) {
                    // Splits the packed key into its high and low 32 bits to recover the two local
                    // vertex ids of the piece.
                    var a = (int)(edge.Key >> 32);
                    var b = (int)(edge.Key & uint.MaxValue);
                    if (cuts.Contains(PatternCore.EdgeKey(piece.Vertices[a], piece.Vertices[b])))
                        throw new ArgumentException("A section cannot be represented as separate edges.");
                }
            }
        }
        var representedVertices = 0;
        var sourceVertices = new HashSet<int>();
        foreach (var face in faces) foreach (var vertex in face) sourceVertices.Add(vertex);
        foreach (var piece in pieces) representedVertices += piece.Vertices.Length;
        // A single piece in which every source vertex appears once means no vertex was duplicated,
        // so the cut opened no seam.
        if (pieces.Count == 1 && representedVertices == sourceVertices.Count)
            throw new ArgumentException("This cut needs an intermediate mesh vertex to represent both sides");
        return pieces;
    }

    /// <summary>
    /// Reapplies known cut paths without CutMany's validation of the paths or the resulting pieces.
    /// </summary>
    public static List<PatternPiece> Rebuild(int vertexCount, int[][] faces, int[][] paths) {
        var cuts = new HashSet<long>();
        foreach (var path in paths)
            for (var i = 1; i < path.Length; i++) cuts.Add(PatternCore.EdgeKey(path[i - 1], path[i]));
        return SplitFaces(faces, EdgeUses(vertexCount, faces), cuts);
    }

    /// <summary>
    /// One face's use of an edge. Corner is the position of the edge's first vertex in that face,
    /// and the edge runs to position (Corner+1)%3.
    /// </summary>
    private sealed class EdgeUse {
        public int Face, Corner;
    }

    /// <summary>
    /// Maps each edge key to the faces that use it. Throws on a non-triangle face, an out-of-range
    /// or repeated vertex, or an edge used by more than two faces.
    /// </summary>
    private static Dictionary<long, List<EdgeUse>> EdgeUses(int vertexCount, int[][] faces) {
        var uses = new Dictionary<long, List<EdgeUse>>();
        for (var face = 0; face < faces.Length; face++) {
            if (faces[face].Length != 3) throw new ArgumentException("Triangle faces required");
            for (var corner = 0; corner < 3; corner++) {
                var a = faces[face][corner]; var b = faces[face][(corner + 1) % 3];
                if (a < 0 || b < 0 || a >= vertexCount || b >= vertexCount || a == b)
                    throw new ArgumentException("Invalid triangle vertex");
                var key = PatternCore.EdgeKey(a, b);
                if (!uses.TryGetValue(key, out var list)) uses[key] = list = [];
                list.Add(new() { Face = face, Corner = corner });
                if (list.Count > 2) throw new ArgumentException("Nonmanifold edge");
            }
        }
        return uses;
    }

    private static List<PatternPiece> SplitFaces(int[][] faces, Dictionary<long, List<EdgeUse>> uses, HashSet<long> cuts) {
        // Union-find over face corners, where corner id is 3*face+corner, and over faces. Corners
        // that end up in one set become a single vertex of the piece.
        var vertexParent = new int[3 * faces.Length];
        var faceParent = new int[faces.Length];
        for (var i = 0; i < vertexParent.Length; i++) vertexParent[i] = i;
        for (var i = 0; i < faceParent.Length; i++) faceParent[i] = i;

        foreach (var edge in uses) {
            // Boundary edges and cut edges join nothing. Faces on either side of a cut therefore
            // stay apart unless another path connects them.
            if (edge.Value.Count != 2 || cuts.Contains(edge.Key)) continue;
            var a = edge.Value[0];
            var b = edge.Value[1];
            Join(faceParent, a.Face, b.Face);
            // Offset 0 is the edge's first vertex and offset 1 its second. The matching corner in
            // the other face is found by vertex value, since the two faces traverse the edge in
            // opposite or arbitrary order.
            for (var offset = 0; offset < 2; offset++) {
                var aa = (a.Corner + offset) % 3;
                var vertex = faces[a.Face][aa];
                var bb = Array.IndexOf(faces[b.Face], vertex);
                Join(vertexParent, 3 * a.Face + aa, 3 * b.Face + bb);
            }
        }

        // Join always makes the smaller index the root, so each root is the lowest face index in
        // its set. Sorting by root orders pieces by their first face.
        var componentFaces = new SortedDictionary<int, List<int>>();
        for (var face = 0; face < faces.Length; face++) {
            var component = Find(faceParent, face);
            if (!componentFaces.TryGetValue(component, out var list)) componentFaces[component] = list = [];
            list.Add(face);
        }
        var pieces = new List<PatternPiece>();
        foreach (var piece in componentFaces.Values) {
            var map = new Dictionary<int, int>();
            var vertices = new List<int>();
            var triangles = new List<int[]>();
            foreach (var face in piece) {
                var ids = new int[3];
                for (var corner = 0; corner < 3; corner++) {
                    // Corners of one source vertex that were not joined, such as corners on
                    // opposite sides of a cut, get separate ids. This duplicates that source
                    // vertex in the piece.
                    var key = Find(vertexParent, 3 * face + corner);
                    if (!map.TryGetValue(key, out var id)) {
                        id = map.Count;
                        map[key] = id;
                        vertices.Add(faces[face][corner]);
                    }
                    ids[corner] = id;
                }
                triangles.Add(ids);
            }
            // Vertices maps each local id to its source vertex. Faces lists the source face
            // indices. Triangles uses local ids.
            pieces.Add(new() { Vertices = vertices.ToArray(), Faces = piece.ToArray(), Triangles = triangles.ToArray() });
        }
        return pieces;
    }

    /// <summary>
    /// Uses path halving: each step on the way to the root points a node at its grandparent.
    /// </summary>
    private static int Find(int[] parents, int index) {
        while (parents[index] != index) {
            parents[index] = parents[parents[index]];
            index = parents[index];
        }
        return index;
    }

    private static void Join(int[] parents, int first, int second) {
        var a = Find(parents, first);
        var b = Find(parents, second);
        // Attaching the larger root under the smaller one keeps the lowest index as the root.
        if (a != b) parents[Math.Max(a, b)] = Math.Min(a, b);
    }
}

[System.Runtime.InteropServices.Guid("3fe96aca-8828-4c32-b399-61c08a15a68c")]
public sealed class PlaneCutCommand : Command {
    public override string EnglishName => "OPLPlaneCut";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        var text = PanelText.ForPlugin();
        using var go = new GetObject();
        go.SetCommandPrompt(text.Get("cut.pickPlanePattern"));
        go.GeometryFilter = ObjectType.Mesh;
        go.SubObjectSelect = false;
        var option = new OptionToggle(false, "No", "Yes");
        go.AddOptionToggle("Subdivide", ref option);
        GetResult rc;
        // Choosing the Subdivide toggle returns GetResult.Option, so the prompt repeats until an
        // object is picked or the user cancels.
        do {
            rc = go.Get();
        } while (rc == GetResult.Option);
        if (rc != GetResult.Object) return go.CommandResult();
        var obj = go.Object(0).Object();
        try {
            var data = LinkedPattern.Read(doc, obj);
            using var source = CutCommand.ReadSource(doc, data, LinkedPattern.ParentPoints(data, doc));
            // Asks for three points in order. Cancelling any of them ends the command with that
            // prompt's result.
            var points = new Point3d[3];
            for (var i = 0; i < 3; i++) {
                using var gp = new GetPoint();
                gp.SetCommandPrompt(text.Get("cut.planePoint", i + 1));
                if (gp.Get() != GetResult.Point) return gp.CommandResult();
                points[i] = gp.Point();
            }
            var plane = new Plane(points[0], points[1], points[2]);
            // Collinear or coincident points produce an invalid plane.
            if (!plane.IsValid) throw new ArgumentException(text.Get("cut.invalidPlane"));
            // Each pattern vertex is measured at the source point that VertexSources gives for it.
            var distance = data.VertexSources.Select(v => plane.DistanceTo(source.Vertices.Point3dAt(v))).ToArray();
            // Distances within tolerance count as on the plane. For example, with a tolerance of
            // 0.01, d=0.005 gives 0 and d=-2 gives -1.
            var side = distance.Select(d => Math.Abs(d) <= doc.ModelAbsoluteTolerance ? 0 : Math.Sign(d)).ToArray();
            // At least one vertex must lie strictly on each side of the plane.
            if (!side.Contains(1) || !side.Contains(-1))
                throw new ArgumentException(text.Get("cut.planeMiss"));
            // A triangle crosses only if it has corners strictly on both sides; corners on the
            // plane do not count.
            var crossing = data.Triangles.Any(f =>
                f.Any(i => side[i] < 0) && f.Any(i => side[i] > 0));
            // Refinement is used only when Subdivide is on and some triangle crosses. Otherwise
            // the vertex sides are grouped into sections for ApplyMany.
            if (option.CurrentValue && crossing) return RefinedPlaneCut.Apply(doc, obj, source, data, distance);
            return CutCommand.ApplyMany(doc, obj, data, PlaneSubdivision.Sections(data.Triangles, side), null, null);
        } catch (Exception ex) {
            RhinoApp.WriteLine("CynoVel: " + ex.Message);
            return Result.Failure;
        }
    }
}
