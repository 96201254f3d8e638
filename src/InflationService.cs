/*
 * Builds, solves and publishes a pressure-inflation simulation for one linked pattern family.
 * Capture checks the document and panels, rebuilds a rest-shape facet for each source face from
 * the flat pattern triangles, and requires the source to be a connected, consistently wound
 * membrane with planar convex openings. It then seals each opening with a fan cap and returns
 * everything as an InflationJob. Solve runs InflationCore on that job and measures how far each
 * cloth vertex moved. Publish takes the job and the outcome Solve returned for it, checks that
 * they match, and adds a colour-graded mesh beside the source.
 */
namespace CynoVel;

using System.Globalization;
using System.Text.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using Eto.Drawing;
using Eto.Forms;

internal static class InflationService
{
    /// <summary>
    /// Publish stores the JSON report from Report under this user-string key on the added mesh.
    /// </summary>
    internal const string ResultKey="CynoVel.Inflation.Result";
    /// <summary>
    /// Every failed check throws ArgumentException, so a returned job has passed all of them.
    /// </summary>
    internal static InflationJob Capture(RhinoDoc doc,Guid seed,double pressurePa)
    {
        if(doc.ModelUnitSystem!=UnitSystem.Millimeters)
            throw new ArgumentException("Inflation currently requires a millimetre document");
        var seedObj=doc.Objects.FindId(seed)??throw new ArgumentException("Select a linked pattern");
        var first=LinkedPattern.Read(doc,seedObj);
        var points=LinkedPattern.ParentPoints(first,doc);
        using var sourceScope=CutCommand.ReadSource(doc,first,points);
        if(points.Length>1500)
            throw new ArgumentException("Inflation currently supports up to 1500 source vertices");
        // Keeps pattern objects whose SourceId user string matches, then keeps only those whose
        // parsed data also has the seed's group and source.
        var all=CalculationSnapshot.Objects(doc).Where(PanelContext.IsPattern)
            .Where(o=>o.Attributes.GetUserString("CynoVel.SourceId")==first.SourceId)
            .Select(o=>(o,data:LinkedPattern.Read(doc,o))).Where(p=>p.data.GroupId==first.GroupId&&p.data.SourceId==first.SourceId).ToArray();
        // Both arrays are indexed by source face, so facets follow SourceFaces order no matter
        // which panel supplies each triangle.
        var filled=new bool[first.SourceFaces.Length];
        var facets=new InflationFacet[first.SourceFaces.Length];
        foreach(var item in all){
            var d=item.data;
            LinkedCuts.RequireSameSource(first,d);
            var mat=MaterialSettings.Read(item.o.Attributes)??throw new ArgumentException("Assign an isotropic material to every panel");
            if(mat.IsOrthotropic||mat.ThicknessMm!=0)
                throw new ArgumentException("First inflation model requires isotropic membrane material and zero thickness offset");
            var mesh=(Mesh)item.o.Geometry;
            for(var t=0;t<d.Triangles.Length;t++)
            {
                var s=d.FaceSources[t];
                // A source face covered twice across the family is rejected here, and faces left
                // uncovered are rejected after the loop.
                if(filled[s])throw new ArgumentException("Duplicate panels: source faces occur more than once");
                filled[s]=true;
                var tri=d.Triangles[t];
                var ids=tri.Select(i=>d.VertexSources[i]).ToArray();
                var expected=first.SourceFaces[s];
                // Accepts only a cyclic rotation of the expected face: for expected (4,7,9), both
                // (7,9,4) and (9,4,7) pass, but the reversed (4,9,7) throws.
                if(!Enumerable.Range(0,3).Any(k=>ids[0]==expected[k]&&ids[1]==expected[(k+1)%3]&&ids[2]==expected[(k+2)%3]))
                    throw new ArgumentException("Pattern face correspondence or orientation changed");
                var p0=mesh.Vertices.Point3dAt(tri[0]);
                var p1=mesh.Vertices.Point3dAt(tri[1]);
                var p2=mesh.Vertices.Point3dAt(tri[2]);
                // Edge vectors come from the flat pattern mesh, so the facet records rest lengths
                // and angles, not the source shape.
                var gx=p1-p0;
                var gy=p2-p0;
                if(gx.Length<1e-9||Vector3d.CrossProduct(gx,gy).Length<1e-12)
                    throw new ArgumentException("Degenerate rest pattern triangle");
                // Stores the rest triangle in a local frame with p0 at the origin, p1 at (|gx|,0)
                // and p2 at (gx·gy/|gx|, |gx×gy|/|gx|). For example, gx=(3,0,0) and gy=(1,2,0)
                // give 3, 1 and 2.
                facets[s]=new(ids[0],ids[1],ids[2],gx.Length,gx*gy/gx.Length,Vector3d.CrossProduct(gx,gy).Length/gx.Length,mat.YoungNPerM,mat.Poisson);
            }
        }
        if(filled.Any(v=>!v))throw new ArgumentException("A complete linked family is required; some source faces have no pattern");
        // Breadth-first search from vertex 0 over edge adjacency; a vertex used by no face is
        // never reached, so it also fails the count check.
        var adj=Enumerable.Range(0,points.Length).Select(_=>new HashSet<int>()).ToArray();
        foreach(var tri in first.SourceFaces)for(var e=0;e<3;e++)
        {
            adj[tri[e]].Add(tri[(e+1)%3]);
            adj[tri[(e+1)%3]].Add(tri[e]);
        }
        var seen=new HashSet<int>{0};
        var queue=new Queue<int>();
        queue.Enqueue(0);
        while(queue.Count>0)foreach(var n in adj[queue.Dequeue()])if(seen.Add(n))queue.Enqueue(n);
        if(seen.Count!=points.Length)throw new ArgumentException("First inflation model requires one connected source membrane");
        // Each edge key collects the directed uses of that edge. Two uses with the same start
        // vertex mean neighbouring faces wind inconsistently, and more than two uses means a
        // non-manifold edge.
        var edges=new Dictionary<long,List<(int a,int b)>>();
        foreach(var tri in first.SourceFaces)for(var e=0;e<3;e++)
        {
            var a=tri[e];
            var b=tri[(e+1)%3];
            var key=PatternCore.EdgeKey(a,b);
            if(!edges.ContainsKey(key))edges[key]=new();
            edges[key].Add((a,b));
        }
        if(edges.Values.Any(u=>u.Count>2||(u.Count==2&&u[0].a==u[1].a)))
            throw new ArgumentException("Source must be an oriented manifold membrane");
        // Edges used once form the boundary. Because each vertex starts and ends at most one
        // boundary edge, next maps each vertex to its successor around a loop.
        var boundaryEdges=edges.Values.Where(u=>u.Count==1).Select(u=>u[0]).ToArray();
        if(boundaryEdges.Length==0)throw new ArgumentException("First inflation model needs open boundaries to anchor and virtually seal");
        if(boundaryEdges.GroupBy(e=>e.a).Any(g=>g.Count()!=1)||boundaryEdges.GroupBy(e=>e.b).Any(g=>g.Count()!=1))
            throw new ArgumentException("Boundary loops must not branch or touch");
        var next=boundaryEdges.ToDictionary(e=>e.a,e=>e.b);
        var allPoints=points.ToList();
        var closedFaces=first.SourceFaces.Select(f=>(int[])f.Clone()).ToList();
        var capVertices=new HashSet<int>();
        var boundaryLoops=0;
        // Traces one loop per pass from the smallest remaining vertex and removes each step, so a
        // vertex with no successor means the loop does not close.
        while(next.Count>0)
        {
            var start=next.Keys.Min();
            var loop=new List<int>();
            var current=start;
            do{
                if(!next.Remove(current,out var after))throw new ArgumentException("Boundary is not a closed loop");
                loop.Add(current);
                capVertices.Add(current);
                current=after;
            }while(current!=start);
            if(loop.Count<3)throw new ArgumentException("Boundary has fewer than three vertices");
            // The centroid and the normal built from the first edge define the loop plane;
            // vertices may lie at most 0.01 mm from it.
            var center=loop.Select(i=>points[i]).Aggregate(default(P3),(a,b)=>a+b)*(1.0/loop.Count);
            var normal=P3.Cross(points[loop[1]]-points[loop[0]],center-points[loop[0]]).Unit();
            if(loop.Any(i=>Math.Abs(P3.Dot(points[i]-center,normal))>1e-2))
                throw new ArgumentException("First inflation model requires planar boundary loops");
            // Each boundary edge must turn toward the centroid the same way as the normal, which
            // makes the centroid fan valid.
            for(var i=0;i<loop.Count;i++)
                if(P3.Dot(P3.Cross(points[loop[(i+1)%loop.Count]]-points[loop[i]],center-points[loop[i]]),normal)<-1e-8)
                    throw new ArgumentException("Virtual cap requires a convex boundary loop");
            // Appends the centroid and fans triangles whose winding is reversed from the boundary
            // edge direction. For example, loop 0,1,2 with centroid index 10 gives (1,0,10),
            // (2,1,10) and (0,2,10).
            var c=allPoints.Count;
            allPoints.Add(center);
            capVertices.Add(c);
            for(var i=0;i<loop.Count;i++)closedFaces.Add(new[]{loop[(i+1)%loop.Count],loop[i],c});
            boundaryLoops++;
        }
        var clothFaces=facets.Select(f=>new[]{f.A,f.B,f.C}).ToArray();
        // Signed volume is the sum of tetrahedra against allPoints[0], divided by 6. A negative
        // result flips every closed face so the surface bounds positive volume, and the
        // absolute-value check rejects closures that enclose nothing.
        var volume=closedFaces.Sum(f=>P3.Dot(allPoints[f[0]]-allPoints[0],P3.Cross(allPoints[f[1]]-allPoints[0],allPoints[f[2]]-allPoints[0])))/6;
        if(volume<0)
            foreach(var f in closedFaces)(f[1],f[2])=(f[2],f[1]);
        if(Math.Abs(volume)<1e-6)throw new ArgumentException("Virtually sealed source has no enclosed volume");
        // Loop vertices and cap centroids are fixed; only interior membrane vertices are free.
        var fixedVertices=Enumerable.Range(0,allPoints.Count).Select(capVertices.Contains).ToArray();
        // The core is built once here and discarded, so any exception from its constructor
        // surfaces before a job is returned.
        _=new InflationCore(allPoints.ToArray(),facets,closedFaces.ToArray(),fixedVertices,pressurePa);
        // Cap centroids sit after the original source points, so ClothVertexCount separates
        // membrane vertices from cap vertices.
        return new(Guid.Parse(first.SourceId),first.GroupId,all.Select(p=>p.o.Id).ToArray(),allPoints.ToArray(),clothFaces,facets,closedFaces.ToArray(),fixedVertices,points.Length,boundaryLoops,pressurePa,new(doc),Guid.NewGuid(),null);
    }
    internal static InflationOutcome Solve(InflationJob job,CancellationToken token=default)
    {
        var timer=System.Diagnostics.Stopwatch.StartNew();
        var result=new InflationCore(job.PointsMm,job.Facets,job.PressureFaces,job.FixedVertices,job.PressurePa).Solve(2500,1e-6,token,null,job.StartingPointsMm);
        // Deviation counts only cloth vertices and is in millimetres. RMS is the square root of
        // the mean squared displacement.
        var deltas=Enumerable.Range(0,job.ClothVertexCount).Select(i=>(result.Points[i]-job.PointsMm[i]).Length).ToArray();
        return new(job.RequestId,result,timer.Elapsed.TotalSeconds,Math.Sqrt(deltas.Average(d=>d*d)),deltas.Max());
    }
    /// <summary>
    /// Property names of this anonymous object become the JSON field names written by
    /// PatternJson.Write in Publish.
    /// </summary>
    internal static object Report(InflationJob job,InflationOutcome outcome)=>new{
        schema=1,
        model="Isotropic StVK plane-stress membrane",
        job.Source,job.Group,job.Patterns,job.PressurePa,stiffnessUnits="N/m",coordinateUnits="mm",
        virtualCaps=job.BoundaryLoops,meshVertices=job.ClothVertexCount,meshTriangles=job.ClothFaces.Length,
        boundaryCondition="All opening boundary vertices fixed to original 3D positions",
        sewnConstraint="Exact source-vertex correspondence; no seam compliance",
        gravity=false,bending=false,selfContact=false,calibrated=false,
        outcome.Mechanics.Converged,outcome.Mechanics.Iterations,outcome.Mechanics.StopReason,
        outcome.Mechanics.MaximumFreeResidualN,outcome.Mechanics.ResidualGateN,
        outcome.Mechanics.VolumeLitres,outcome.Mechanics.MinimumStrain,outcome.Mechanics.MaximumStrain,
        outcome.Mechanics.CompressedAreaFraction,outcome.RmsDeviationMm,outcome.MaximumDeviationMm,outcome.ElapsedSeconds
    };
    /// <summary>
    /// Shifts the result along X so its smallest X lands 100 mm past the source's largest X. For
    /// example, source max 500 and result min 20 give an offset of 580, which moves the result min
    /// to 600.
    /// </summary>
    internal static double SideOffset(InflationJob job,InflationOutcome outcome)=>job.PointsMm.Take(job.ClothVertexCount).Max(p=>p.X)-outcome.Mechanics.Points.Take(job.ClothVertexCount).Min(p=>p.X)+100;
    /// <summary>
    /// Only cloth vertices are copied, so cap centroids never appear. Cloth faces reference only
    /// those indices.
    /// </summary>
    internal static Mesh MakeMesh(InflationJob job,P3[] points,double offset=0)
    {
        var mesh=new Mesh();
        mesh.Vertices.UseDoublePrecisionVertices=true;
        for(var i=0;i<job.ClothVertexCount;i++)
        {
            var p=points[i];
            mesh.Vertices.Add(p.X+offset,p.Y,p.Z);
        }
        foreach(var f in job.ClothFaces)mesh.Faces.AddFace(f[0],f[1],f[2]);
        mesh.Normals.ComputeNormals();
        return mesh;
    }
    internal static Guid Publish(RhinoDoc doc,InflationJob job,InflationOutcome outcome)
    {
        job.Snapshot.Validate(doc);
        // The request id ties the outcome to the job whose Capture created it.
        if(job.RequestId!=outcome.RequestId)throw new ArgumentException("Inflation result belongs to another calculation");
        if(!outcome.Mechanics.Converged)
            throw new ArgumentException("Inflation did not reach the force residual gate; no result was added");
        var offset=SideOffset(job,outcome);
        using var actual=MakeMesh(job,outcome.Mechanics.Points,offset);
        for(var i=0;i<job.ClothVertexCount;i++)
        {
            var p=outcome.Mechanics.Points[i];
            // Blends from (40,160,240) at zero movement to (250,50,40) at the largest movement.
            // When nothing moved, every vertex gets the first colour.
            var amount=outcome.MaximumDeviationMm>0?Math.Clamp((p-job.PointsMm[i]).Length/outcome.MaximumDeviationMm,0,1):0;
            actual.VertexColors.Add(System.Drawing.Color.FromArgb((int)(40+210*amount),(int)(160-110*amount),(int)(240-200*amount)));
        }
        if(!actual.IsValid)throw new ArgumentException("Invalid inflated mesh");
        using var attr=new ObjectAttributes{Name=$"Inflation {job.PressurePa:G5} Pa",LayerIndex=doc.Layers.CurrentLayerIndex};
        attr.SetUserString(ResultKey,PatternJson.Write(Report(job,outcome)));
        // The round-trip format with invariant culture lets the shift parse back exactly under any
        // locale.
        attr.SetUserString("CynoVel.Inflation.DisplayShiftMm",offset.ToString("R",CultureInfo.InvariantCulture));
        var id=doc.Objects.AddMesh(actual,attr);
        // AddMesh reports failure by returning Guid.Empty.
        if(id==Guid.Empty)throw new InvalidOperationException("Could not add the inflation result");
        doc.Views.Redraw();
        return id;
    }
}
