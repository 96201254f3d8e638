/*
 * Splits a triangle mesh into seam-bounded pieces by greedy region merging. Generate first joins
 * faces across edges that touch forbidden-face vertices. It then builds regions that track area,
 * an area-weighted normal sum and a vertex set, and links each pair of neighbouring regions
 * through a shared edge list. A priority queue keeps merging the cheapest pair whose common
 * boundary is one open path. Whenever the region count reaches a target, the seams are traced and
 * the plan is kept only if every rebuilt piece is a disk.
 */
namespace CynoVel;

internal static class SurfaceSeamPartition
{
    internal static IReadOnlyList<SurfaceSeamPlan> Generate(P3[] points, int[][] faces,
        AutoSeamDefinition rules, int[] counts, CancellationToken cancellation)
    {
        if (faces.Length == 0) throw new ArgumentException("The source has no triangles.");
        // Maps each edge key to its one or two faces; an edge with one face is an open border and
        // never becomes a seam.
        Dictionary<long, List<int>> edges = BuildEdges(faces);
        // Every vertex of a forbidden face is blocked, so any edge touching one counts as inside
        // the zone, even on a neighbouring face.
        var blocked = rules.ForbiddenFaces.SelectMany(f => faces[f]).ToHashSet();
        // Pinned seams arrive as vertex paths, and each consecutive pair becomes an edge key.
        var fixedEdges = rules.MandatoryPaths
            .SelectMany(p => p.Zip(p.Skip(1), PatternCore.EdgeKey)).ToHashSet();
        if (fixedEdges.Any(e => !edges.TryGetValue(e, out List<int>? pair) || pair.Count != 2))
            throw new ArgumentException("A pinned seam must be on an internal source edge.");
        if (fixedEdges.Any(e => Blocked(e, blocked)))
            throw new ArgumentException("A pinned seam conflicts with the forbidden zone.");

        // Union-find over faces; Find halves the path as it climbs, so later lookups get shorter.
        var parent = Enumerable.Range(0, faces.Length).ToArray();
        int Find(int face)
        {
            while (parent[face] != face)
            {
                parent[face] = parent[parent[face]];
                face = parent[face];
            }
            return face;
        }
        // Faces across a blocked interior edge are joined first, so no seam can run through the
        // zone; the lower root becomes the parent, which keeps each root the smallest face id of
        // its set.
        foreach (var pair in edges)
            if (pair.Value.Count == 2 && Blocked(pair.Key, blocked))
            {
                int a = Find(pair.Value[0]), b = Find(pair.Value[1]);
                parent[Math.Max(a, b)] = Math.Min(a, b);
            }
        var regions = new Dictionary<int, Region>();
        for (int f = 0; f < faces.Length; ++f)
        {
            int root = Find(f);
            if (!regions.TryGetValue(root, out Region? region))
                regions.Add(root, region = new Region());
            int[] t = faces[f];
            // Half the cross product is the area vector: its length is the triangle area and the
            // sum is an area-weighted normal; legs (1,0,0) and (0,1,0) give (0,0,0.5), area 0.5.
            P3 normal = P3.Cross(points[t[1]] - points[t[0]], points[t[2]] - points[t[0]]) * 0.5;
            region.Area += normal.Length;
            region.NormalSum += normal;
            region.Vertices.UnionWith(t);
        }
        foreach (var pair in edges)
            if (pair.Value.Count != 2) continue;
            else
            {
                int a = Find(pair.Value[0]), b = Find(pair.Value[1]);
                // Both faces already in one region means the edge lies inside a joined zone, where
                // a pinned seam cannot stay a seam.
                if (a == b)
                {
                    if (fixedEdges.Contains(pair.Key))
                        throw new ArgumentException("The forbidden zone prevents the pinned seam.");
                    continue;
                }
                // One list object is stored under both directions, so an append by either region
                // is seen by the other.
                if (!regions[a].Adjacent.TryGetValue(b, out List<long>? shared))
                {
                    shared = [];
                    regions[a].Adjacent.Add(b, shared);
                    regions[b].Adjacent.Add(a, shared);
                }
                shared.Add(pair.Key);
            }
        // Without requested counts a fixed ladder of sizes is used; otherwise counts are
        // deduplicated, non-positive ones dropped and sorted ascending.
        bool adaptive = counts.Length == 0;
        int[] targets = adaptive ? [1, 2, 3, 4, 6, 8, 10, 12, 16, 24, 32]
            : [.. counts.Distinct().Where(n => n > 0).OrderBy(n => n)];
        var snapshots = targets.ToHashSet();
        var output = new List<SurfaceSeamPlan>();
        // The area term reaches 0.16 when a merged pair holds exactly total area over 8, or over
        // the largest target.
        double areaScale = regions.Values.Sum(r => r.Area)
            / (adaptive ? 8 : targets.DefaultIfEmpty(8).Max());
        // Curvature is 1 minus the summed area vector's length over total area: 0 for coplanar
        // faces facing one way, rising as normals diverge; two flat regions of area 1 with
        // areaScale 2 cost 0 + 0.16 * 2 / 2 = 0.16.
        double Cost((int, int) candidate)
        {
            Region a = regions[candidate.Item1], b = regions[candidate.Item2];
            double area = a.Area + b.Area;
            double curvature = 1 - (a.NormalSum + b.NormalSum).Length / area;
            return curvature + 0.16 * area / areaScale;
        }
        // Priority is the cost scaled to a long and then the two ids, so equal costs pop in a
        // fixed order.
        var queue = new PriorityQueue<(int, int, int), (long, int, int)>();
        int generation = 0;
        // versions holds the latest generation per pair; a dequeued entry with an older version is
        // stale and skipped instead of being removed from the queue.
        var versions = new Dictionary<(int, int), int>();
        void Queue((int, int) candidate)
        {
            // Pairs are keyed low id first, so the merge target is always the lower root and the
            // parent order set above for blocked edges holds.
            if (candidate.Item2 < candidate.Item1) (candidate.Item1, candidate.Item2) = (candidate.Item2, candidate.Item1);
            // A pair whose shared boundary holds a pinned edge is never queued, and any older entry
            // for it goes stale, so pinned seams survive every merge.
            if (regions[candidate.Item1].Adjacent[candidate.Item2].Any(fixedEdges.Contains)) { versions[candidate] = ++generation; return; }
            int version = ++generation;
            versions[candidate] = version;
            queue.Enqueue((candidate.Item1, candidate.Item2, version),
                ((long)Math.Round(Cost(candidate) * 100000000), candidate.Item1, candidate.Item2));
        }
        void Validate()
        {
            // Every interior edge whose faces have different roots is a seam of the current
            // partition.
            var all = edges.Where(pair => pair.Value.Count == 2 && Find(pair.Value[0]) != Find(pair.Value[1])).ToArray();
            // A seam touching the zone, or a pinned edge that is not a seam, silently drops this
            // snapshot.
            if (all.Any(pair => Blocked(pair.Key, blocked))) return;
            if (!fixedEdges.IsSubsetOf(all.Select(pair => pair.Key))) return;
            // Seams are grouped by region pair in id order and each group traced into polylines,
            // so the output order is fixed.
            int[][] result = all.GroupBy(pair =>
                {
                    int a = Find(pair.Value[0]), b = Find(pair.Value[1]);
                    return (Math.Min(a, b), Math.Max(a, b));
                })
                .OrderBy(group => group.Key)
                .SelectMany(group => Trace(group.Select(pair => pair.Key), fixedEdges))
                .ToArray();
            PatternPiece[] pieces = PatternTopology.Rebuild(points.Length, faces, result).ToArray();
            // Rebuilding must give one piece per region, each a disk, or no plan is recorded.
            if (pieces.Length != regions.Count || !pieces.All(IsDisk)) return;
            output.Add(new SurfaceSeamPlan(result, pieces));
        }
        // Each adjacent pair is queued once, from its lower id.
        foreach (var region in regions)
            foreach (int other in region.Value.Adjacent.Keys)
                if (region.Key < other)
                    Queue((region.Key, other));
        if (snapshots.Contains(regions.Count)) Validate();
        // Merging stops at the smallest target or when the queue empties; a pair refused by
        // CanMerge is only requeued when one of its regions survives a later merge.
        while (regions.Count > targets.DefaultIfEmpty(1).Min()
            && queue.TryDequeue(out var candidate, out _))
        {
            cancellation.ThrowIfCancellationRequested();
            (int left, int right, int version) = candidate;
            // Skips entries whose region is gone, whose version is stale, or whose regions no
            // longer touch.
            if (!regions.TryGetValue(left, out Region? a)
                || !regions.TryGetValue(right, out Region? b)
                || versions[(left, right)] != version
                || !a.Adjacent.TryGetValue(right, out List<long>? common))
                continue;
            if (!CanMerge(a, b, common)) continue;
            a.Vertices.UnionWith(b.Vertices);
            a.Area += b.Area;
            a.NormalSum += b.NormalSum;
            a.Adjacent.Remove(right);
            // right is always the higher id, so pointing it at left keeps roots minimal and sends
            // its faces to the survivor.
            parent[right] = left;
            regions.Remove(right);
            // Each other neighbour of b is rewired to a: if a already bordered it, b's edges are
            // appended to the list both already share, otherwise b's list is reused under both new
            // keys.
            foreach (var neighbour in b.Adjacent)
            {
                if (neighbour.Key == left) continue;
                Region other = regions[neighbour.Key];
                other.Adjacent.Remove(right);
                if (a.Adjacent.TryGetValue(neighbour.Key, out List<long>? existing))
                    existing.AddRange(neighbour.Value);
                else
                {
                    a.Adjacent.Add(neighbour.Key, neighbour.Value);
                    other.Adjacent.Add(left, neighbour.Value);
                }
            }
            // Requeuing every pair of the grown region gives them fresh versions, making older
            // entries stale.
            foreach (int other in a.Adjacent.Keys)
                Queue((left, other));
            if (snapshots.Contains(regions.Count)) Validate();
        }
        // In adaptive mode the final partition is also tried when no plan has its size yet.
        if (adaptive && output.All(p => p.Pieces.Length != regions.Count)) Validate();
        return output.OrderBy(p => p.Pieces.Length).ToArray();
    }

    /// <summary>
    /// A key seen on a third face throws, so every list holds one face for a border or two for an
    /// interior edge.
    /// </summary>
    internal static Dictionary<long, List<int>> BuildEdges(int[][] faces)
    {
        var result = new Dictionary<long, List<int>>();
        for (int f = 0; f < faces.Length; ++f)
        {
            int[] t = faces[f];
            for (int i = 0; i < 3; ++i)
            {
                long key = PatternCore.EdgeKey(t[i], t[(i + 1) % 3]);
                if (!result.TryGetValue(key, out List<int>? pair))
                    result.Add(key, pair = new List<int>(2));
                if (pair.Count == 2) throw new ArgumentException("Nonmanifold source edge.");
                pair.Add(f);
            }
        }
        return result;
    }

    /// <summary>
    /// An edge key holds one vertex in the high 32 bits and the other in the low 32 bits.
    /// </summary>
    private static (int A, int B) Ends(long edge) => ((int)(edge >> 32), (int)edge);
    private static bool Blocked(long edge, HashSet<int> vertices)
        => vertices.Contains(Ends(edge).A) || vertices.Contains(Ends(edge).B);

    /// <summary>
    /// Adjacent maps a neighbouring root to the edge keys along their shared boundary.
    /// </summary>
    private sealed class Region
    {
        internal P3 NormalSum;
        internal double Area;
        internal readonly HashSet<int> Vertices = [];
        internal readonly Dictionary<int, List<long>> Adjacent = [];
    }
    /// <summary>
    /// Allows a merge only when the shared boundary is one open path: two ends of degree 1, no
    /// vertex above degree 2, all reachable from one end, so a closed loop is refused; the regions
    /// may also share no vertex off that path, which stops them touching at a separate corner.
    /// </summary>
    private static bool CanMerge(Region left, Region right, List<long> common)
    {
        SortedDictionary<int, List<int>> graph = Graph(common);
        if (graph.Values.Count(n => n.Count == 1) != 2 || graph.Values.Any(n => n.Count > 2)) return false;
        if (Walk(graph, graph.First(n => n.Value.Count == 1).Key).Count != graph.Count) return false;
        HashSet<int> small = left.Vertices.Count <= right.Vertices.Count ? left.Vertices : right.Vertices;
        HashSet<int> large = ReferenceEquals(small, left.Vertices) ? right.Vertices : left.Vertices;
        return !small.Any(v => large.Contains(v) && !graph.ContainsKey(v));
    }

    internal static bool IsDisk(PatternPiece piece)
        => HasPanelTopology(piece, false);

    /// <summary>
    /// Border edges must form simple loops with each border vertex of degree 2; each loop is a
    /// component, and a genus-zero surface with k loops has V - E + F = 2 - k, so a disk gives 1
    /// with one loop and an annulus 0 with two; repeated vertex ids count as slits.
    /// </summary>
    internal static bool HasPanelTopology(PatternPiece piece, bool allowHoles, bool allowSlits = false)
    {
        Dictionary<long, List<int>> edges = BuildEdges(piece.Triangles);
        if (!allowSlits && piece.Vertices.Length != piece.Vertices.Distinct().Count())
            return false;
        int euler = piece.Vertices.Length - edges.Count + piece.Triangles.Length;
        if (!allowHoles && euler != 1) return false;
        SortedDictionary<int, List<int>> graph = Graph(edges
            .Where(e => e.Value.Count == 1).Select(e => e.Key));
        if (graph.Count < 3 || graph.Values.Any(n => n.Count != 2)) return false;
        var unseen = graph.Keys.ToHashSet();
        int components = 0;
        while (unseen.Count != 0)
        {
            unseen.ExceptWith(Walk(graph, unseen.First()));
            ++components;
        }
        return euler == 2 - components && (allowHoles || components == 1);
    }

    /// <summary>
    /// Keys are sorted and edges are added in key order, so neighbour lists and walks come out the
    /// same each run.
    /// </summary>
    private static SortedDictionary<int, List<int>> Graph(IEnumerable<long> edges)
    {
        var result = new SortedDictionary<int, List<int>>();
        foreach (long key in edges.Order())
        {
            (int a, int b) = Ends(key);
            if (!result.TryGetValue(a, out List<int>? left))
                result.Add(a, left = []);
            if (!result.TryGetValue(b, out List<int>? right))
                result.Add(b, right = []);
            left.Add(b);
            right.Add(a);
        }
        return result;
    }

    /// <summary>
    /// Iterative depth-first search that returns every vertex reachable from start.
    /// </summary>
    private static HashSet<int> Walk(SortedDictionary<int, List<int>> graph, int start)
    {
        var result = new HashSet<int> { start };
        var stack = new Stack<int>();
        stack.Push(start);
        while (stack.TryPop(out int value))
            foreach (int next in graph[value])
                if (result.Add(next))
                    stack.Push(next);
        return result;
    }
    /// <summary>
    /// Splits an edge set into polylines; a vertex is terminal when its degree is not 2 or a pinned
    /// edge meets an unpinned one, so pinned seams come out as their own runs; open runs start at
    /// terminals in vertex order, and what is left are closed loops started from their smallest
    /// edge key.
    /// </summary>
    internal static IEnumerable<int[]> Trace(IEnumerable<long> edges,
        HashSet<long> pinned)
    {
        var remaining = edges.ToHashSet();
        SortedDictionary<int, List<int>> graph = Graph(remaining);

        bool Terminal(int vertex)
        {
            var next = graph[vertex];
            return next.Count != 2
                || pinned.Contains(PatternCore.EdgeKey(vertex, next[0]))
                    != pinned.Contains(PatternCore.EdgeKey(vertex, next[1]));
        }

        int[] Follow(int start, int next)
        {
            var result = new List<int> { start };
            int previous = start;
            // Remove fails on an edge already used, which ends the run.
            while (remaining.Remove(PatternCore.EdgeKey(previous, next)))
            {
                result.Add(next);
                // A run stops when it closes back on its start or reaches a terminal.
                if (next == start || Terminal(next)) break;
                int continuation = graph[next].First(v => v != previous);
                previous = next;
                next = continuation;
            }
            return [.. result];
        }

        foreach (int start in graph.Keys.Where(Terminal))
            foreach (int next in graph[start])
            {
                if (!remaining.Contains(PatternCore.EdgeKey(start, next))) continue;
                yield return Follow(start, next);
            }
        while (remaining.Count != 0)
        {
            (int start, int next) = Ends(remaining.Min());
            yield return Follow(start, next);
        }
    }
}
