/*
 * Routes longitudinal seams on a mesh of stacked sections and checks a seam set against pinned and
 * forbidden rules. Generate groups vertices into rows by Y and gives each vertex a scaled angle
 * around its row's centre. It keeps the single mandatory path as the first seam and finds each
 * further seam by a shortest-path search confined to an angular sector an even fraction of a turn
 * away from it. Validate, on the shared rules record, then checks the finished set.
 */
namespace CynoVel;

internal sealed record AutoSeamRouteRules(int[][] MandatoryPaths, int[] ForbiddenFaces)
{
    /// <summary>
    /// Collects every vertex of each forbidden face; an out-of-range face index throws before any
    /// face is read.
    /// </summary>
    internal HashSet<int> Blocked(int[][] faces)
    {
        if (ForbiddenFaces.Any(i => i < 0 || i >= faces.Length))
            throw new ArgumentException("Forbidden face index out of range");
        return ForbiddenFaces.SelectMany(i => faces[i]).ToHashSet();
    }

    internal void Validate(P3[] points, int[][] faces, int[][] paths)
    {
        var blocked = Blocked(faces);
        foreach (var path in paths) foreach (int v in path)
            if (blocked.Contains(v)) throw new ArgumentException("A seam enters the closed forbidden zone");
        foreach (var mandatory in MandatoryPaths)
            if (!paths.Any(p => p.SequenceEqual(mandatory) || p.Reverse().SequenceEqual(mandatory)))
                throw new ArgumentException("A mandatory seam was removed or changed");
        var pieces = PatternTopology.CutMany(points.Length, faces, paths);
        // The cut must yield exactly one piece per path, and the pieces' face counts must add up
        // to the mesh's face count.
        if (pieces.Count != paths.Length || pieces.Sum(p => p.Faces.Length) != faces.Length)
            throw new ArgumentException("Paths do not form independent complete panels");
    }
}

internal static class AutoSeamRouteGenerator
{
    /// <summary>
    /// Packs a directed edge into one search key, so the turn cost can see the vertex the path came
    /// from: previous+1 goes in the high 32 bits and current in the low bits, e.g. Key(-1,5)=5 and
    /// Key(2,7)=(3&lt;&lt;32)|7.
    /// </summary>
    static long Key(int previous, int current) => ((long)(previous + 1) << 32) | (uint)current;

    internal static int[][] Generate(P3[] points, int[][] faces, AutoSeamRouteRules rules, int count)
    {
        // Called for its checks: it throws on meshes whose sections fail its shape and cut tests.
        AutoSeamSectionGenerator.Generate(points, faces, count, offsetRadians: 0);
        if (rules.MandatoryPaths.Length != 1)
            throw new ArgumentException("M2 prototype requires exactly one complete pinned longitudinal seam");
        double height = points.Max(p => p.Y) - points.Min(p => p.Y);
        var rows = new List<List<int>>();
        foreach (var i in Enumerable.Range(0, points.Length).OrderBy(i => points[i].Y).ThenBy(i => points[i].X).ThenBy(i => points[i].Z))
        {
            if (rows.Count == 0 || Math.Abs(points[rows[^1][0]].Y - points[i].Y) > height * 1e-9) rows.Add([]);
            rows[^1].Add(i);
        }
        var rowOf = new int[points.Length]; var angle = new double[points.Length];
        for (int j=0;j<rows.Count;j++)
        {
            var row = rows[j]; double cx=row.Average(i=>points[i].X), cz=row.Average(i=>points[i].Z);
            double rx=row.Max(i=>Math.Abs(points[i].X-cx)), ry=row.Max(i=>Math.Abs(points[i].Z-cz));
            // Coordinates are scaled by each row's half-extents before Atan2, so angles lie in
            // (-π, π] around the row's centre.
            foreach (int i in row) { rowOf[i]=j; angle[i]=Math.Atan2((points[i].Z-cz)/ry,(points[i].X-cx)/rx); }
        }
        var pinned = (int[])rules.MandatoryPaths[0].Clone();
        if (pinned.Length!=rows.Count || pinned.Any(v=>v<0||v>=points.Length)) throw new ArgumentException("Pinned seam must contain one source vertex per section");
        if (rowOf[pinned[0]] > rowOf[pinned[^1]]) Array.Reverse(pinned);
        if (pinned.Where((v,j)=>rowOf[v]!=j).Any()) throw new ArgumentException("Pinned seam must traverse all sections in order");
        var adjacency=Enumerable.Range(0,points.Length).Select(_=>new HashSet<int>()).ToArray();
        foreach (var face in faces) for (int e=0;e<3;e++) { int a=face[e],b=face[(e+1)%3]; adjacency[a].Add(b); adjacency[b].Add(a); }
        for (int k=1;k<pinned.Length;k++) if (!adjacency[pinned[k-1]].Contains(pinned[k])) throw new ArgumentException("Pinned seam does not follow source edges");
        var blocked=rules.Blocked(faces);
        if (pinned.Any(blocked.Contains)) throw new ArgumentException("Pinned seam conflicts with the forbidden zone");
        var rank=new int[points.Length]; int n=0;
        // Ranks order vertices by row, then angle, and break ties deterministically in endpoint
        // choice and search order.
        foreach (int i in Enumerable.Range(0,points.Length).OrderBy(i=>rowOf[i]).ThenBy(i=>angle[i])) rank[i]=n++;
        var paths=new List<int[]>{ pinned };
        // Each sector spans 90% of the seam spacing, so neighbouring sectors never overlap. For
        // count 4, half is about 0.707 rad. turnWeight is a fifth of the mean row spacing.
        double half=Math.Tau/count*.45,turnWeight=height/(rows.Count-1)*.2;
        for (int s=1;s<count;s++)
        {
            double target=Math.Tau/count*s;
            // Angle past the pinned seam's vertex in the same row, wrapped to [0, τ), minus the
            // target; e.g. count 4, s=1: a vertex 1.70 rad past gives 1.70-1.571≈0.13.
            double Delta(int v)=>((angle[v]-angle[pinned[rowOf[v]]]) % Math.Tau + Math.Tau) % Math.Tau-target;
            bool Candidate(int v)=>!blocked.Contains(v)&&Math.Abs(Delta(v))<=half+1e-12;   // closed zone is a hard blocker
            // Nearest admissible vertex to the target line in a row, or -1 if none lies in the
            // sector.
            int First(int row)=>rows[row].Where(Candidate).OrderBy(v=>Math.Abs(Delta(v))).ThenBy(v=>rank[v]).DefaultIfEmpty(-1).First();
            int start=First(0), end=First(rows.Count-1);
            if (start<0 || end<0) throw new ArgumentException($"No admissible boundary endpoint for seam {s+1}/{count}");
            var dist=new Dictionary<long,double>(); var previous=new Dictionary<long,long>();
            var queue=new PriorityQueue<long,(double Cost,int Tie,int RankPrevious)>();
            long startKey=Key(-1,start); dist[startKey]=0; queue.Enqueue(startKey,(0,-1,rank[start]));
            long goalKey=-1;
            while (queue.TryDequeue(out long currentKey,out var pop))
            {
                // Skips stale entries left when a cheaper cost was later recorded for the same
                // state.
                if (pop.Cost>dist[currentKey]+height*1e-13) continue;
                int current=(int)(uint)currentKey, prev=(int)(currentKey>>32)-1;
                if (current==end) { goalKey=currentKey; break; }
                foreach (int next in adjacency[current].OrderBy(v=>rank[v]))
                {
                    // Moves may stay in a row or go up, never back to the previous vertex or down
                    // a row, and never out of the sector.
                    if (next==prev||rowOf[next]<rowOf[current]||!Candidate(next)) continue;
                    double metric=(points[next]-points[current]).Length;
                    // Mean squared offset from the target line over the half-width: 0 on the line,
                    // 1 when both ends sit at the sector edge, so an edge costs at most 1.8 times
                    // its length.
                    double deviation=(Math.Pow(Delta(current)/half,2)+Math.Pow(Delta(next)/half,2))*.5;
                    // The clamp keeps rounding from pushing the dot product outside acos's domain.
                    double turn=prev<0?0:Math.Acos(Math.Clamp(P3.Dot((points[current]-points[prev]).Unit(),(points[next]-points[current]).Unit()),-1,1));
                    // E.g. an edge of length 2 with deviation 0.5 costs 2×1.4=2.8, plus turnWeight
                    // times the squared turn.
                    double cost=pop.Cost+metric*(1+.8*deviation)+turnWeight*turn*turn;
                    long nextKey=Key(current,next);
                    // Only a cost lower by more than a height-scaled tolerance replaces a recorded
                    // one, so near-ties keep the first found.
                    if (!dist.TryGetValue(nextKey,out double old)||cost<old-height*1e-13)
                    { dist[nextKey]=cost; previous[nextKey]=currentKey; queue.Enqueue(nextKey,(cost,rank[current],rank[next])); }
                }
            }
            if (goalKey<0) throw new ArgumentException($"Forbidden zone blocks seam {s+1}/{count} within its supported angular sector");
            var path=new List<int>(); long cursor=goalKey;
            while (true) { path.Add((int)(uint)cursor); if (cursor==startKey) break; cursor=previous[cursor]; }
            path.Reverse(); paths.Add(path.ToArray());
        }
        var result=paths.ToArray(); rules.Validate(points,faces,result); return result;
    }
}
