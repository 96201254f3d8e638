/*
 * Turns a selected surface, polysurface or mesh in a millimetre Rhino document into flattened
 * pattern pieces separated by seams. CapturePreparation and PrepareCaptured copy the source
 * geometry and its freshness stamps into an input. CaptureGeneral or Capture then checks that any
 * existing pattern family is unmodified and builds a job. Solve, or one of the CAD solvers,
 * evaluates candidate seam layouts by flattening each piece and measuring strain, width and seam
 * pairing, without taking the document. Apply writes the chosen candidate into a staged copy of
 * the document, replacing the previous family in one step after checking the job's snapshot
 * against the document.
 */
using System;
using System.Linq;
namespace CynoVel {
  internal static class AutoSeamService {
    /// <summary>
    /// User-string key whose presence marks a mesh as a prepared geometric seam family.
    /// CapturePreparation and FindGeometricFamily test for it, and StageGeneralPieces writes the
    /// winning layout strategy under it.
    /// </summary>
    internal const string GeometryStrategyKey="CynoVel.AutoSeams.GeometryStrategy";
    /// <summary>
    /// Key under which the staged source mesh stores the JSON of the geometric layout's curves,
    /// written together with the strategy key.
    /// </summary>
    internal const string GeometryCurvesKey="CynoVel.AutoSeams.InitialCurves";
    /// <summary>
    /// The preparation is disposed as soon as the input is built, so PrepareCaptured must read
    /// points, faces and the Brep JSON out of it before returning.
    /// </summary>
    internal static AutoSeamInput PrepareGeneral(Rhino.RhinoDoc doc,System.Guid anchor,BuildRecipe recipe){using(AutoSeamPreparation preparation=CapturePreparation(doc,anchor))return PrepareCaptured(preparation,recipe);}
    internal static AutoSeamPreparation CapturePreparation(Rhino.RhinoDoc doc,System.Guid anchor) {
      // The object must be a valid source and must match its current stamp before anything is
      // copied; otherwise this throws here rather than later in the solver.
      var o=doc.Objects.FindId(anchor);if(!PanelContext.IsSource(o))throw new System.ArgumentException("Select a 3D surface, polysurface, or mesh.");SourceFreshness.RequireCurrent(doc,o);
      if(doc.ModelUnitSystem!=Rhino.UnitSystem.Millimeters)throw new System.ArgumentException("Automatic seams currently require millimetres.");
      // When the selected object is itself a prepared geometric mesh (it has the strategy key and
      // a parseable PreparedFrom id), capture is redirected to the object it was prepared from,
      // which must also be current. Selecting either the original or its prepared mesh therefore
      // gives the same anchor.
      System.Guid sourceAnchor;if(o.Attributes.GetUserString(GeometryStrategyKey)!=null&&System.Guid.TryParse(o.Attributes.GetUserString("CynoVel.PreparedFrom"),out sourceAnchor)){anchor=sourceAnchor;o=doc.Objects.FindId(anchor);SourceFreshness.RequireCurrent(doc,o);}
      Rhino.Geometry.GeometryBase g=o.Geometry;
      // Only Brep, extrusion and surface sources look for an existing prepared mesh family; a mesh
      // source leaves prepared null.
      Rhino.DocObjects.RhinoObject prepared=(g is Rhino.Geometry.Brep||g is Rhino.Geometry.Extrusion||g is Rhino.Geometry.Surface)?FindGeometricFamily(doc,anchor):null;
      // These stamps are taken now so that CaptureGeneral can compare them later and detect edits
      // made after capture.
      string sourceStamp=SourceFreshness.Stamp(doc,o),preparedStamp=prepared==null?null:SourceFreshness.Stamp(doc,prepared);
      // The preparation owns this copy; if its constructor throws, the catch below disposes the
      // copy before rethrowing.
      Rhino.Geometry.GeometryBase geometryCopy=g.Duplicate();
      // Refinement is allowed only when no prepared family exists and the source is not itself
      // marked as a refined output (RefinedSource is not "Yes"), so refinement is never applied to
      // already refined points.
      try{return new AutoSeamPreparation(anchor,prepared?.Id??System.Guid.Empty,sourceStamp,preparedStamp,geometryCopy,(prepared?.Geometry as Rhino.Geometry.Mesh)?.DuplicateMesh(),prepared==null&&o.Attributes.GetUserString("CynoVel.AutoSeams.RefinedSource")!="Yes",doc.ModelAbsoluteTolerance);}
      catch{geometryCopy.Dispose();throw;}
    }
    internal static AutoSeamInput PrepareCaptured(AutoSeamPreparation preparation,BuildRecipe recipe
    ) {
      var geometry=preparation.Geometry;
      // Extrusions and surfaces are converted to a Brep that this method owns and disposes; a Brep
      // source is used directly, and a mesh source gives null.
      using var ownedBrep=geometry is Rhino.Geometry.Extrusion extrusion?extrusion.ToBrep():geometry is Rhino.Geometry.Surface surface?surface.ToBrep():null;
      var brep=geometry as Rhino.Geometry.Brep??ownedBrep;
      double deviation=0;
      // An existing prepared family mesh is reused unchanged and deviation stays 0. Otherwise a
      // new mesh is built here, with its reduction deviation reported, and disposed when the
      // method ends, so its data is copied into the returned input first.
      using var meshOwner=preparation.PreparedMesh==null?MeshForAutomaticSeams(geometry,brep,preparation.DocumentTolerance,recipe.MeshToleranceMm,recipe.MaxEdgeMm,out deviation):null;
      var mesh=(preparation.PreparedMesh??meshOwner)!;
      // True only when the mesh in use matches a mesh source vertex for vertex and face for face,
      // meaning preparation left it unchanged.
      bool geometryMesh=geometry is Rhino.Geometry.Mesh sourceMesh&&SameMesh(sourceMesh,mesh);
      var points=mesh.Vertices.ToPoint3dArray().Select(p=>new P3(p.X,p.Y,p.Z)).ToArray();
      // The generation id is the existing prepared family's id if there is one. Otherwise it is
      // the anchor itself when the source mesh was used untouched, and otherwise a new id for a
      // mesh that still has to be staged.
      var generationId=preparation.PreparedId!=Guid.Empty?preparation.PreparedId:geometryMesh?preparation.Anchor:System.Guid.NewGuid();
      // HasGeometricFamily records whether a prepared family was found. CaptureGeneral uses it to
      // refuse mesh-based constraints, and StageGeneralPieces requires it before replacing that
      // mesh.
      return new AutoSeamInput(preparation.Anchor,generationId,preparation.GeometryStamp,points,LinkedPattern.GetFaces(mesh),deviation){CanRefine=preparation.CanRefine,BrepJson=brep?.ToJSON(new Rhino.FileIO.SerializationOptions()),HasGeometricFamily=preparation.PreparedId!=Guid.Empty};
    }
    private static Rhino.DocObjects.RhinoObject FindGeometricFamily(Rhino.RhinoDoc doc,System.Guid anchor){
      var objects=CalculationSnapshot.Objects(doc).ToArray();
      // Ids of every object that some pattern piece names as its SourceId; a prepared mesh that no
      // piece uses is not a family.
      var used=objects.Where(PanelContext.IsPattern).Select(o=>o.Attributes.GetUserString("CynoVel.SourceId")).ToHashSet();
      // A family mesh must be a mesh, be used by at least one pattern, carry the strategy key and
      // name this anchor as PreparedFrom.
      var matches=objects.Where(o=>o.Geometry is Rhino.Geometry.Mesh&&used.Contains(o.Id.ToString())&&o.Attributes.GetUserString(GeometryStrategyKey)!=null&&o.Attributes.GetUserString("CynoVel.PreparedFrom")==anchor.ToString()).ToArray();
      // Two families for one anchor are ambiguous and throw; with exactly one match, that mesh is
      // returned after its own freshness check.
      if(matches.Length>1)throw new System.ArgumentException("Preserve multiple existing automatic families in separate copies before recalculating.");
      if(matches.Length==0)return null;
      SourceFreshness.RequireCurrent(doc,matches[0]);return matches[0];
    }
    private static Rhino.Geometry.Mesh MeshForAutomaticSeams(Rhino.Geometry.GeometryBase geometry,Rhino.Geometry.Brep brep,double documentTolerance,double tolerance,double maxEdge,out double deviation){
      // The recipe tolerance must be finite and positive. NaN, infinity, zero and negative values
      // are rejected before any meshing.
      if(!double.IsFinite(tolerance)||tolerance<=0)throw new System.ArgumentException("Specify a positive mesh tolerance.");
      if(geometry is Rhino.Geometry.Mesh m){
        // A mesh source is duplicated, so preparation and reduction never change the document's
        // mesh, and the duplicate is disposed on failure. A closed input mesh must still be closed
        // after preparation.
        var owned=m.DuplicateMesh();
        try{PrepareAndCheck(owned,m.IsClosed);return FitVertexBudget(owned,tolerance,out deviation);}
        catch{owned.Dispose();throw;}
      }
      if(brep==null||!brep.IsValid)throw new System.ArgumentException("Invalid source surface.");
      // JaggedSeams=false makes adjacent Brep faces mesh with matching vertices along shared
      // edges, so the appended pieces can be welded below. MaximumEdgeLength bounds the triangle
      // size.
      var parameters=new Rhino.Geometry.MeshingParameters{Tolerance=tolerance,MaximumEdgeLength=maxEdge,JaggedSeams=false,SimplePlanes=true,RefineGrid=true};
      var pieces=Rhino.Geometry.Mesh.CreateFromBrep(brep,parameters);
      if(pieces==null||pieces.Length==0)throw new System.ArgumentException("Rhino could not mesh the source surface.");
      var mesh=new Rhino.Geometry.Mesh();
      try{
        foreach(var piece in pieces)mesh.Append(piece);
        // Welds coincident vertices from the appended face meshes within a tenth of the smaller of
        // the recipe and document tolerances. For example, tolerance 0.5 and document tolerance
        // 0.01 weld within 0.001 mm.
        mesh.Vertices.Align(Math.Min(tolerance,documentTolerance)*.1,true,true);
        PrepareAndCheck(mesh,brep.IsSolid);
        // For a CAD source, a failed reduction is not fatal: the unreduced mesh comes back with
        // deviation 0. A CAD mesh above 1500 vertices can therefore still reach the geometric
        // path, and CaptureGeneral refuses only mesh-based constraints on it.
        try{return FitVertexBudget(mesh,tolerance,out deviation);}
        catch(System.ArgumentException){deviation=0;return mesh;}
      }
      catch{mesh.Dispose();throw;}
      finally{foreach(var piece in pieces)piece.Dispose();}
    }
    private static bool SameMesh(Rhino.Geometry.Mesh source,Rhino.Geometry.Mesh prepared){
      // Counts are compared first so that the element-wise comparisons below index both meshes
      // within range.
      if(source.Faces.Count!=prepared.Faces.Count||source.Vertices.Count!=prepared.Vertices.Count)return false;
      return Enumerable.Range(0,source.Vertices.Count).All(i=>source.Vertices.Point3dAt(i)==prepared.Vertices.Point3dAt(i))
        &&Enumerable.Range(0,source.Faces.Count).All(i=>source.Faces[i].Equals(prepared.Faces[i]));
    }
    /// <summary>
    /// Repairs and validates the mesh in place. It rejects invalid coordinates or indices, then
    /// prepares the mesh, unifies and recomputes normals, and throws ArgumentException for
    /// degenerate or missing faces, nonmanifold or inconsistently wound parts and, when
    /// closedExpected is set, any remaining boundary edge.
    /// </summary>
    internal static void PrepareAndCheck(Rhino.Geometry.Mesh mesh,bool closedExpected){
      if(!MeshCheckCommand.ValidInput(mesh))throw new System.ArgumentException("Invalid source mesh coordinates or indices.");
      MeshCheckCommand.Prepare(mesh);mesh.UnifyNormals();mesh.Normals.ComputeNormals();
      var inspection=MeshCheckCommand.InspectPrepared(mesh);
      if(inspection.Degenerate.Length!=0||inspection.Faces==0)throw new System.ArgumentException("The source mesh has degenerate or missing triangles.");
      if(!mesh.IsManifold()||inspection.NonManifold.Length!=0||inspection.Winding.Length!=0||inspection.Junctions.Length!=0)throw new System.ArgumentException("The source mesh has nonmanifold edges, vertices, or inconsistent face orientation.");
      if(closedExpected&&inspection.Boundary!=0)throw new System.ArgumentException("Meshing opened a seam on the closed source.");
    }
    /// <summary>
    /// Meshes with at most 1500 vertices pass through unchanged with deviation 0. Larger meshes are
    /// reduced on a copy with the naked-edge vertices locked. The input mesh is disposed only on
    /// success; on failure the copy is disposed and the caller still owns the input.
    /// </summary>
    private static Rhino.Geometry.Mesh FitVertexBudget(Rhino.Geometry.Mesh mesh,double tolerance,out double deviation){
      deviation=0;
      if(mesh.Vertices.Count<=1500)return mesh;
      // The boundary is taken before reduction so that the reduced mesh can be required to
      // reproduce it exactly.
      var boundary=MeshPrepareCommand.Boundary(mesh);
      var boundaryIndices=mesh.GetNakedEdgePointStatus().Select((naked,index)=>(naked,index)).Where(v=>v.naked)
        .Select(v=>new Rhino.Geometry.ComponentIndex(Rhino.Geometry.ComponentIndexType.MeshVertex,v.index)).ToArray();
      // Euler characteristic V - E + F of the topology. Equal values before and after reduction,
      // together with equal part counts and an equal boundary, show that reduction neither opened
      // nor closed holes or handles.
      int Euler(Rhino.Geometry.Mesh m)=>m.TopologyVertices.Count-m.TopologyEdges.Count+m.Faces.Count;
      // Locked boundary vertices alone would already reach the limit, so reduction cannot succeed.
      if(boundaryIndices.Length>=1500)throw new System.ArgumentException($"The fixed boundary has {boundaryIndices.Length} vertices. The linked-pattern limit is 1500.");
      // keep is the vertex target: boundary vertex count plus 100, clamped to 1000..1500. Each
      // removed vertex removes about two triangles, so the face target subtracts twice the
      // vertices to drop. For example, 3000 vertices, 5996 faces and 200 boundary vertices give
      // keep 1000 and polygons 5996 - 4000 = 1996.
      int keep=Math.Clamp(boundaryIndices.Length+100,1000,1500),polygons=mesh.Faces.Count-2*(mesh.Vertices.Count-keep);
      var reduced=mesh.DuplicateMesh();
      try{
        var options=new Rhino.Geometry.ReduceMeshParameters{DesiredPolygonCount=polygons,LockedComponents=boundaryIndices,Accuracy=8,AllowDistortion=true,NormalizeMeshSize=false};
        // A non-positive face target or a failed Reduce throws, with Rhino's error text appended.
        if(polygons<1||!reduced.Reduce(options,false))throw new System.ArgumentException("Could not simplify the source mesh. "+options.Error);
        // The reduced mesh must pass the same checks as the original, keeping the original's
        // closedness.
        PrepareAndCheck(reduced,mesh.IsClosed);
        if(reduced.Vertices.Count>1500)throw new System.ArgumentException($"The mesh still has {reduced.Vertices.Count} vertices. The linked-pattern limit is 1500.");
        if(mesh.DisjointMeshCount!=reduced.DisjointMeshCount||Euler(mesh)!=Euler(reduced)||!boundary.AsSpan().SequenceEqual(MeshPrepareCommand.Boundary(reduced)))
          throw new System.ArgumentException("Mesh simplification changed the source topology or boundary.");
        // Sampled distance is measured in both directions and the larger value is kept, so neither
        // mesh may stray from the other.
        deviation=Math.Max(MeshReduceCommand.SampledDistance(mesh,reduced),MeshReduceCommand.SampledDistance(reduced,mesh));
        // The allowed deviation is at least 3 mm, or the recipe tolerance if that is larger.
        // Tolerance 0.5 allows 3 mm; tolerance 4 allows 4 mm.
        double limit=Math.Max(3,tolerance);
        if(deviation>limit)throw new System.ArgumentException($"Sampled reduction deviation {deviation:F2} mm exceeds {limit:F2} mm at the 1500-vertex limit.");
        mesh.Dispose();return reduced;
      }catch{reduced.Dispose();throw;}
    }
    /// <summary>
    /// Turns a prepared input into a job. It first rechecks that the anchor's stamp still equals
    /// the captured stamp, then runs the family checks shared with Capture in CaptureFromPoints.
    /// </summary>
    internal static AutoSeamJob CaptureGeneral(Rhino.RhinoDoc doc,AutoSeamInput input,AutoSeamDefinition rules,BuildRecipe recipe,int[] counts){
      var object_=doc.Objects.FindId(input.Anchor);
      if(object_==null||SourceFreshness.Stamp(doc,object_)!=input.GeometryStamp)throw new System.InvalidOperationException("The source has changed since automatic seams was opened.");
      // Mandatory paths and forbidden faces index mesh vertices and faces, so they are refused on
      // an unreduced mesh above 1500 vertices.
      if(input.Points.Length>1500&&(rules.MandatoryPaths.Length!=0||rules.ForbiddenFaces.Length!=0))throw new System.ArgumentException("The mesh-based constraints require a prepared mesh with at most 1500 vertices.");
      var job=CaptureFromPoints(doc,input.Source,rules,recipe,counts,input.Points,input.Faces);
      // When a geometric family exists, mesh-based constraints are refused, both in the new rules
      // and in the rules read from any previous piece. The geometric path tessellates new vertices
      // that those indices would not follow.
      if(input.HasGeometricFamily&&(rules.MandatoryPaths.Length!=0||rules.ForbiddenFaces.Length!=0||job.Previous.Any(id=>{var r=LinkedPattern.Read(doc,doc.Objects.FindId(id)).AutoSeams;return r.MandatoryPaths.Length!=0||r.ForbiddenFaces.Length!=0;})))
        throw new System.ArgumentException("Preserve the existing family with mesh-based constraints in a copy before recalculating.");
      // RefinedSource reuses the source id when the input needs a staged mesh anyway; otherwise a
      // new id is used, so refined points are written to a separate object.
      return job with{General=input,RefinedSource=input.NeedsMesh?input.Source:System.Guid.NewGuid()};
    }
    /// <summary>
    /// Takes the geometric CAD path when a Brep is available and no mesh constraints exist.
    /// Otherwise it partitions the mesh into plans, screens each plan with a quick conformal
    /// flattening, then fully evaluates the surviving plans in rank order. Every ArgumentException
    /// becomes a rejection message instead of ending the search.
    /// </summary>
    private static AutoSeamResults SolveGeneral(AutoSeamJob job,System.Threading.CancellationToken cancellation) {
      var sw=System.Diagnostics.Stopwatch.StartNew();var ok=new System.Collections.Generic.List<AutoSeamCandidate>();var rejected=new System.Collections.Generic.List<string>();
      if(job.General.BrepJson!=null&&job.Rules.MandatoryPaths.Length==0&&job.Rules.ForbiddenFaces.Length==0){
        var geometricPreviews=SolveGeometric(job,ok,rejected,cancellation);
        return new AutoSeamResults(job,ok.ToArray(),rejected.ToArray(),sw.Elapsed.TotalSeconds){CadPreviews=geometricPreviews};
      }
      var plans=SurfaceSeamPartition.Generate(job.Points,job.Faces,job.Rules,job.Counts,cancellation);
      // An empty Counts array means the piece count is chosen automatically: plans are ranked by
      // score and the search stops early.
      bool automatic=job.Counts.Length==0;
      var plannedFronts=new System.Collections.Generic.List<(SurfaceSeamPlan Plan,double Score)>();
      foreach(var plan in plans){
        cancellation.ThrowIfCancellationRequested();
        try{
          double planningPeak=0;
          for(int piece=0;piece<plan.Pieces.Length;piece++){
            cancellation.ThrowIfCancellationRequested();
            var source=plan.Pieces[piece];
            var planningPoints=source.Vertices.Select(v=>job.Points[v]).ToArray();
            var planningFlattening=PatternCore.Flatten(planningPoints,source.Triangles,"Conformal");
            if(planningFlattening.FlippedTriangles!=0)throw new System.ArgumentException($"Piece {piece+1}: reversed faces in trial flattening.");
            var planningOrientation=Orient(planningFlattening.UV,source.Triangles);
            // The trial width may exceed the material width by 15% because this flattening is only
            // a screen. With a material width of 1400 mm, trials up to 1610 mm pass.
            if(planningOrientation.Width>1.15*job.Recipe.WidthMm)throw new System.ArgumentException($"Piece {piece+1}: trial width {planningOrientation.Width:F0} mm exceeds material width.");
            planningPeak=Math.Max(planningPeak,planningFlattening.EdgeRmsPercent);
          }
          // The score is the worst edge RMS percent plus 0.22 per piece, so an extra piece must
          // lower the peak by more than 0.22 to rank higher. For example, 3 pieces at 1.5 score
          // 2.16 and 4 pieces at 1.0 score 1.88, so the 4-piece plan goes first.
          plannedFronts.Add((plan,planningPeak+0.22*plan.Pieces.Length));
        }catch(System.ArgumentException ex){rejected.Add($"{plan.Pieces.Length}: {ex.Message}");}
      }
      // Added after screening, so it appears only when partitioning produced no plan at all.
      if(plans.Count==0)rejected.Add("No connected, disk-shaped pieces satisfy the pinned seams and forbidden areas for the requested counts.");
      // In automatic mode plans are tried best score first; with explicit counts they are tried in
      // increasing piece count.
      foreach(var entry in automatic?plannedFronts.OrderBy(p=>p.Score):plannedFronts.OrderBy(p=>p.Plan.Pieces.Length)){
        cancellation.ThrowIfCancellationRequested();
        try{
          // Refinements are produced lazily. Disposing the enumerator also disposes the meshes
          // that RefineCandidates holds open.
          using var refinements=RefineCandidates(job,entry.Plan,cancellation).GetEnumerator();
          // Evaluates the current refinement. A failure is recorded as a refined rejection and
          // returns null, so the next refinement can still be tried.
          AutoSeamCandidate Refined(){
            try{return EvaluateGeneral(job,entry.Plan,refinements.Current,cancellation);}
            catch(System.ArgumentException ex){rejected.Add($"{entry.Plan.Pieces.Length} refined: {ex.Message}");return null;}
          }
          bool hasRefinement=refinements.MoveNext();
          // The first refinement is tried before the unrefined plan.
          var candidate=hasRefinement?Refined():null;
          if(candidate==null){
            // If the first refinement fails, the unrefined plan is evaluated. Its failure rejects
            // the whole plan through the outer catch. After that, later refinements are tried in
            // order, and the first one that succeeds replaces the unrefined candidate.
            candidate=EvaluateGeneral(job,entry.Plan,null,cancellation);
            if(hasRefinement)while(refinements.MoveNext()){var next=Refined();if(next!=null){candidate=next;break;}}
          }
          ok.Add(candidate);
          // Automatic mode stops after three accepted candidates, or at once on a single-piece
          // result whose peak strain is below 1e-5.
          if(automatic&&(ok.Count>=3||(candidate.Count==1&&candidate.Peak<1e-5)))break;
        }
        catch(System.ArgumentException ex){rejected.Add($"{entry.Plan.Pieces.Length}: {ex.Message}");}
      }
      cancellation.ThrowIfCancellationRequested();
      // Results are returned in increasing piece count, whatever order they were found in.
      return new AutoSeamResults(job,ok.OrderBy(c=>c.Count).ToArray(),rejected.ToArray(),sw.Elapsed.TotalSeconds);
    }
    /// <summary>
    /// Yields nothing unless the input can refine, refinement is requested and the plan has seams.
    /// Each step/share pair tries a finer refinement against a smaller share of the deviation
    /// limit. Only results that stay valid, keep the source's closedness, stay within the full
    /// limit and do not self-intersect are yielded.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<SeamRefinement> RefineCandidates(AutoSeamJob job,SurfaceSeamPlan plan,System.Threading.CancellationToken cancellation){
      if(!job.General.CanRefine||!job.General.RefineSeams||plan.Paths.Length==0)yield break;
      using var source=BuildSourceMesh(job.General);
      // The limit is twice the mesh tolerance, clamped to 1..3 mm. Tolerance 0.8 gives 1.6 mm, so
      // the four shares allow 1.12, 0.672, 0.352 and 0.176 mm.
      double limit=Math.Clamp(2*job.Recipe.MeshToleranceMm,1,3);
      foreach(var(step,share) in new[]{(1.0,.7),(.5,.42),(.22,.22),(.1,.11)}){
        cancellation.ThrowIfCancellationRequested();
        var refinement=SurfaceSeamRefinement.Refine(job.Points,job.Faces,plan.Paths,job.Rules,step,limit*share,cancellation);
        if(refinement==null)continue;
        // The refined mesh reuses the input's faces with moved points, so its vertex indices match
        // the source mesh.
        using var refined=BuildSourceMesh(job.General with{Points=refinement.Points});
        if(!refined.IsValid||refined.IsClosed!=source.IsClosed)continue;
        double deviation=Math.Max(MeshReduceCommand.SampledDistance(refined,source),MeshReduceCommand.SampledDistance(source,refined));
        // The sampled deviation is checked in both directions against the whole limit, not just
        // the share. The step is also skipped when GetSelfIntersections reports failure.
        if(deviation>limit||!refined.GetSelfIntersections(1e-7,out Rhino.Geometry.Polyline[] perforations,true,out Rhino.Geometry.Polyline[] overlaps,false,out Rhino.Geometry.Mesh _,null,cancellation,null))continue;
        if((perforations!=null&&perforations.Length!=0)||(overlaps!=null&&overlaps.Length!=0))continue;
        yield return refinement with{SampledDeviation=deviation};
      }
    }
    /// <summary>
    /// Runs the geometric solver restricted to one named strategy. It requires a Brep, exactly one
    /// piece count and no mesh constraints, and throws for an unknown strategy name.
    /// </summary>
    internal static AutoSeamResults SolveCadProposal(AutoSeamJob job,string strategy,System.Threading.CancellationToken cancellation){
      if(job.General?.BrepJson==null||job.Counts.Length!=1||job.Rules.MandatoryPaths.Length!=0||job.Rules.ForbiddenFaces.Length!=0)throw new System.ArgumentException("A CAD proposal needs an unconstrained CAD surface and one requested piece count.");
      if(strategy!="radial"&&strategy!="branches"&&strategy!="fork"&&strategy!="balance"&&strategy!="features"&&strategy!="sections")throw new System.ArgumentException("Unknown CAD seam strategy.");
      var sw=System.Diagnostics.Stopwatch.StartNew();var candidates=new System.Collections.Generic.List<AutoSeamCandidate>();var rejected=new System.Collections.Generic.List<string>();
      var previews=SolveGeometric(job,candidates,rejected,cancellation,strategy);
      return new AutoSeamResults(job,candidates.ToArray(),rejected.ToArray(),sw.Elapsed.TotalSeconds){CadPreviews=previews};
    }
    /// <summary>
    /// Builds one layout from caller-chosen face groups of the region graph, evaluates it and
    /// disposes it afterwards.
    /// </summary>
    internal static AutoSeamResults SolveCadRegions(AutoSeamJob job,CadRegionGraph graph,int[][] panels,System.Threading.CancellationToken cancellation){
      if(job.General?.BrepJson==null||job.Rules.MandatoryPaths.Length!=0||job.Rules.ForbiddenFaces.Length!=0)throw new System.ArgumentException("A region proposal needs a CAD shell without mesh-based constraints.");
      using var layout=graph.CreateLayout(panels);
      return SolveCadLayout(job,layout,cancellation);
    }
    /// <summary>
    /// On success, returns the single candidate with no rejections. On failure, returns no
    /// candidates, the reason as the only rejection and a preview of the layout built with that
    /// reason.
    /// </summary>
    internal static AutoSeamResults SolveCadLayout(AutoSeamJob job,GeometricSeamPlan layout,System.Threading.CancellationToken cancellation){
      var sw=System.Diagnostics.Stopwatch.StartNew();
      var evaluated=TryEvaluateCadLayout(job,layout,cancellation,out string reason,out bool meshPrepared);
      if(evaluated!=null)return new AutoSeamResults(job,new[]{evaluated},Array.Empty<string>(),sw.Elapsed.TotalSeconds);
      var preview=layout.Preview(meshPrepared,reason);
      return new AutoSeamResults(job,Array.Empty<AutoSeamCandidate>(),new[]{reason},sw.Elapsed.TotalSeconds){CadPreviews=new[]{preview}};
    }
    /// <summary>
    /// Rebuilds the Brep from JSON and evaluates each generated layout, optionally only those of
    /// one strategy. It fills candidates and rejected in place and returns previews of up to three
    /// failed layouts that have curves. At the end, candidates is replaced by the top three of its
    /// ranking.
    /// </summary>
    private static GeometricSeamPreview[] SolveGeometric(AutoSeamJob job,System.Collections.Generic.List<AutoSeamCandidate> candidates,System.Collections.Generic.List<string> rejected,System.Threading.CancellationToken cancellation,string requestedStrategy=null){
      // If the JSON is not a Brep, candidates and rejected are left unchanged and no previews are
      // returned.
      using var brep=Rhino.Runtime.CommonObject.FromJSON(job.General.BrepJson) as Rhino.Geometry.Brep;if(brep==null)return Array.Empty<GeometricSeamPreview>();
      var previews=new System.Collections.Generic.List<GeometricSeamPreview>();
      foreach(var layout in GeometricSeamPlan.Generate(brep,job.Counts,job.Snapshot.Tolerance,cancellation)){
        // Each layout is disposed after use, including when the loop continues or breaks.
        using(layout){
          if(requestedStrategy!=null&&layout.Strategy!=requestedStrategy)continue;
          var evaluated=TryEvaluateCadLayout(job,layout,cancellation,out string reason,out bool meshPrepared);
          // Same early stop as the mesh path: a single-piece layout with peak strain below 1e-5
          // ends the search.
          if(evaluated!=null){candidates.Add(evaluated);if(evaluated.Count==1&&evaluated.Peak<1e-5)break;continue;}
          rejected.Add($"CAD ({layout.Strategy}, {layout.PanelByFace.Distinct().Count()}): {reason}");
          if(previews.Count<3){
            var preview=layout.Preview(meshPrepared,reason);
            if(preview.Curves.Length!=0)previews.Add(preview);
          }
        }
      }
      // Solids rank by problem-area fraction plus 0.008 per piece, then by seam length; 4 pieces
      // with 2% problem area score 0.052. Open surfaces put fork layouts first when the count is
      // automatic, then weigh 0.12 per piece, seam length relative to the square root of total
      // piece area, and 0.2 times P95 strain.
      var ordered=brep.IsSolid
        ?candidates.OrderBy(c=>c.ProblemFraction+0.008*c.Count).ThenBy(c=>c.SeamLength).ToArray()
        :candidates.OrderBy(c=>job.Counts.Length==0&&c.Geometry.Strategy=="fork"?0:1).ThenBy(c=>.12*c.Count+.10*c.SeamLength/Math.Sqrt(c.Pieces.Sum(p=>p.Area))+.2*c.P95).ToArray();
      candidates.Clear();
      if(brep.IsSolid)candidates.AddRange(ordered.Take(3));
      else candidates.AddRange(ordered.DistinctBy(c=>(c.Geometry.Strategy,c.Count)).Concat(ordered).Distinct().Take(3));
      // Added only when nothing succeeded and no layout recorded a reason.
      if(candidates.Count==0&&rejected.Count==0)rejected.Add("No CAD seam strategy matched this surface and requested panel count.");
      return previews.ToArray();
    }
    /// <summary>
    /// Tessellates the layout and evaluates it, with holes allowed in outlines. When the layout
    /// allows it, a second attempt uses the alternate sampling. On failure it returns null and
    /// joins the attempt messages into reason; meshPrepared tells the preview whether any
    /// tessellation succeeded.
    /// </summary>
    private static AutoSeamCandidate TryEvaluateCadLayout(AutoSeamJob job,GeometricSeamPlan layout,System.Threading.CancellationToken cancellation,out string reason,out bool meshPrepared){
      meshPrepared=false;
      var reasons=new System.Collections.Generic.List<string>();
      for(int attempt=0;attempt<(layout.CanResample?2:1);attempt++){
        cancellation.ThrowIfCancellationRequested();
        try{
          var geometry=layout.Tessellate(job.Recipe.MeshToleranceMm,job.Snapshot.Tolerance,job.Recipe.MaxEdgeMm,cancellation,attempt>0);meshPrepared=true;
          var evaluated=EvaluateGeneral(job with{Points=geometry.Points,Faces=geometry.Faces},geometry.Plan,null,cancellation,true);
          // The tessellation's own length replaces the seam length computed from the plan paths.
          reason="";return evaluated with{Geometry=geometry,SeamLength=geometry.Length};
        }catch(System.ArgumentException ex){reasons.Add(attempt==0?ex.Message:"Coarser CAD sampling: "+ex.Message);}
      }
      reason=string.Join(" ",reasons);return null;
    }
    /// <summary>
    /// Flattens each piece inside one membrane batch, orients it, builds its outline with allowance
    /// and checks the width, then accumulates area-weighted strain measures. Any piece failure
    /// rethrows with the piece number prefixed, which rejects the whole candidate. A paired-seam
    /// failure also throws.
    /// </summary>
    private static AutoSeamCandidate EvaluateGeneral(AutoSeamJob job,SurfaceSeamPlan plan,SeamRefinement refinement,System.Threading.CancellationToken cancellation,bool allowHoles=false){
      // Refined points replace the job points index for index, so the plan's vertex indices stay
      // valid.
      var sourcePoints=refinement?.Points??job.Points;
      var pieces=new System.Collections.Generic.List<AutoSeamPiece>();
      var distribution=new System.Collections.Generic.List<(double Peak,double Area)>();
      var signed=new System.Collections.Generic.List<(double Peak,double Area)>();
      double totalArea=0,totalArr=0,minimum=double.PositiveInfinity,maximum=double.NegativeInfinity;
      using(RemoteMembrane.BeginAutomaticBatch(sourcePoints,plan.Pieces,job.Recipe.Poisson,cancellation))
      foreach(var source in plan.Pieces){
        cancellation.ThrowIfCancellationRequested();
        var sourcePiece=source.Vertices.Select(v=>sourcePoints[v]).ToArray();
        try{
          var flat=PatternCore.FlattenAutomaticSeamPanel(sourcePiece,source.Triangles,job.Recipe.Poisson,cancellation);
          if(!flat.Converged||flat.FlippedTriangles!=0)throw new System.ArgumentException("Flattening failed to converge without reversed faces.");
          var oriented=Orient(flat.UV,source.Triangles);
          var loops=RhinoPatternOutline.Build(flat.UV,source.Triangles,job.Recipe.AllowanceMm,job.Snapshot.Tolerance,1);
          // Exactly one outer loop is required. Hole loops are tolerated only when allowHoles is
          // set, as it is for CAD layouts.
          if(loops.Count(l=>!l.Hole)!=1||(!allowHoles&&loops.Count!=1))throw new System.ArgumentException("Expected one simple outer piece boundary.");
          var outer=loops.Single(l=>!l.Hole).Cut;var width=outer.Max(p=>p.X)-outer.Min(p=>p.X);
          P3 UvPoint(int v)=>new(flat.UV[v,0],flat.UV[v,1],0);
          // The width includes the allowance; 0.001 mm of slack absorbs rounding.
          if(width>job.Recipe.WidthMm+0.001)throw new System.ArgumentException($"Width with allowance is {width:F1} mm. Material is {job.Recipe.WidthMm:F1} mm.");
          double area=0,problem=0,peak=0,arrSigned=0;
          foreach(var tr in source.Triangles){
            double a=P3.Cross(sourcePiece[tr[1]]-sourcePiece[tr[0]],sourcePiece[tr[2]]-sourcePiece[tr[0]]).Length/2;
            var q=PatternStrain.Measure(sourcePiece[tr[0]],sourcePiece[tr[1]],sourcePiece[tr[2]],UvPoint(tr[0]),UvPoint(tr[1]),UvPoint(tr[2]));
            // p is the larger absolute principal strain. arr expresses the strain as deviation of
            // the reciprocal stretch: a stretch of +0.25 gives |1/1.25 - 1| = 0.2, and a
            // compression of -0.2 gives 0.25.
            double p=Math.Max(Math.Abs(q.Minimum),Math.Abs(q.Maximum)),arr=Math.Max(Math.Abs(1/(1+q.Minimum)-1),Math.Abs(1/(1+q.Maximum)-1));
            // Triangles whose strain exceeds 5% count toward the problem area.
            area+=a;arrSigned+=a*q.AreaChange;if(p>.05)problem+=a;peak=Math.Max(peak,p);
            distribution.Add((p,a));signed.Add((arr,a));minimum=Math.Min(minimum,q.Minimum);maximum=Math.Max(maximum,q.Maximum);
          }
          // Area change is summed with its sign inside a piece and made absolute per piece, so
          // opposite changes cancel within a piece but not across pieces.
          totalArr+=Math.Abs(arrSigned);
          pieces.Add(new(source,flat.UV,oriented.GrainA,oriented.GrainB,width,problem,area,peak){Outlines=loops.ToArray()});
        }catch(System.ArgumentException ex){throw new System.ArgumentException($"Piece {pieces.Count+1}: {ex.Message}",ex);}
      }
      // Runs outside the per-piece catch, so its exceptions carry no piece number.
      var pairError=CheckPairedSeams(plan.Paths,pieces,sourcePoints);
      totalArea=pieces.Sum(p=>p.Area);
      var sorted=distribution.OrderBy(p=>p.Peak).ToArray();
      var arrSorted=signed.OrderBy(p=>p.Peak).ToArray();
      // Area-weighted percentile of the reciprocal-stretch values, by the same accumulation as
      // Percentile below.
      double Shape(double fraction){double area=0;foreach(var value in arrSorted){area+=value.Area;if(area>=totalArea*fraction)return value.Peak;}return arrSorted[^1].Peak;}
      // Area-weighted percentile: values sorted by strain, with area accumulated until it reaches
      // the fraction of the total. For areas 1, 2 and 1 with strains 0.01, 0.02 and 0.03, the 50%
      // limit of 2 is first reached at 0.02.
      double Percentile(double fraction){var limit=totalArea*fraction;double area=0;foreach(var value in sorted){area+=value.Area;if(area>=limit)return value.Peak;}return sorted.Max(value=>value.Peak);}
      // Seam length is measured on the 3D points, so refined points give the refined length.
      double seamLength=plan.Paths.Sum(path=>path.Zip(path.Skip(1),(a,b)=>(sourcePoints[b]-sourcePoints[a]).Length).Sum());
      return new AutoSeamCandidate(pieces.Count,plan.Paths,pieces.ToArray(),seamLength,pieces.Sum(p=>p.ProblemArea)/totalArea,pieces.Max(p=>p.Width),pieces.Max(p=>p.Peak)){P50=Percentile(.5),P95=Percentile(.95),P99=Percentile(.99),Minimum=minimum,Maximum=maximum,Shape=new(Shape(.5),Shape(.95),totalArr/totalArea,pairError),Refinement=refinement};
    }
    /// <summary>
    /// Among boundary edges of the flattened piece, finds the direction across which the boundary
    /// vertices span the least width, preferring the longer edge within 1e-7. It rotates every UV
    /// in place so that direction lies along +Y, which makes the returned width the X extent.
    /// Throws when no edge has length.
    /// </summary>
    private static (double Width,int GrainA,int GrainB) Orient(double[,] uv,int[][] triangles){
      // Boundary edges are those used by exactly one triangle; each key packs two vertex indices
      // into its high and low 32 bits.
      var counts=LinkedCuts.Counts(triangles);var edges=counts.Where(e=>e.Value==1).Select(e=>e.Key).ToArray();
      var boundaryVertices=edges.SelectMany(e=>new[]{(int)(e>>32),(int)e}).Distinct().ToArray();
      double bestWidth=double.PositiveInfinity,bestLength=0,bestDx=0,bestDy=0;int grainA=-1,grainB=-1;
      foreach(var edge in edges){
        int a=(int)(edge>>32),b=(int)edge;
        double dx=uv[b,0]-uv[a,0],dy=uv[b,1]-uv[a,1],length=Math.Sqrt(dx*dx+dy*dy);
        // Zero-length edges are skipped. If every edge is skipped, grainA stays -1 and the
        // exception below follows.
        if(length<1e-10)continue;
        dx/=length;dy/=length;
        double min=double.PositiveInfinity,max=double.NegativeInfinity;
        foreach(int v in boundaryVertices){double projection=dy*uv[v,0]-dx*uv[v,1];min=Math.Min(min,projection);max=Math.Max(max,projection);}
        double width=max-min;
        if(width<bestWidth-1e-7||(width<=bestWidth+1e-7&&length>bestLength)){
          bestWidth=width;bestLength=length;bestDx=dx;bestDy=dy;grainA=a;grainB=b;
        }
      }
      if(grainA<0)throw new System.ArgumentException("Could not determine the grain direction.");
      for(int v=0;v<uv.GetLength(0);v++){
        double x=uv[v,0],y=uv[v,1];
        // For the unit direction (dx,dy), this maps the direction to (0,1), so the chosen edge
        // becomes vertical.
        uv[v,0]=bestDy*x-bestDx*y;uv[v,1]=bestDx*x+bestDy*y;
      }
      return(bestWidth,grainA,grainB);
    }
    /// <summary>
    /// Every seam edge must appear exactly twice on piece boundaries, with flattened lengths within
    /// 0.1 mm, and each path's summed difference must stay within 0.1 mm. Returns the total
    /// |flattened - 3D| seam length over the total 3D seam length; 1000 mm of seams flattening to
    /// 1004 mm gives 0.004.
    /// </summary>
    private static double CheckPairedSeams(int[][] paths,System.Collections.Generic.List<AutoSeamPiece> pieces,P3[] sourcePoints){
      var pathEdges=paths.SelectMany(path=>path.Zip(path.Skip(1),PatternCore.EdgeKey)).ToHashSet();
      var boundary=new System.Collections.Generic.Dictionary<long,System.Collections.Generic.List<(int Piece,double Length)>>();
      for(int piece=0;piece<pieces.Count;piece++){
        var current=pieces[piece];
        foreach(var edge in LinkedCuts.Counts(current.Topology.Triangles).Where(e=>e.Value==1)){
          // Local piece vertices are mapped back to global indices, so both sides of a seam
          // produce the same key.
          int a=(int)(edge.Key>>32),b=(int)edge.Key;long key=PatternCore.EdgeKey(current.Topology.Vertices[a],current.Topology.Vertices[b]);
          if(!pathEdges.Contains(key))continue;
          double du=current.Uv[b,0]-current.Uv[a,0],dv=current.Uv[b,1]-current.Uv[a,1];
          if(!boundary.TryGetValue(key,out var values))boundary.Add(key,values=new(2));
          values.Add((piece,Math.Sqrt(du*du+dv*dv)));
        }
      }
      double sum=0,drift=0;
      foreach(var path in paths){
        double signed=0,length=0,flatLength=0;
        foreach(var key in path.Zip(path.Skip(1),PatternCore.EdgeKey)){
          if(!boundary.TryGetValue(key,out var values)||values.Count!=2)throw new System.ArgumentException("Automatic seam does not have two matching boundary edges.");
          double residual=values[0].Length-values[1].Length;
          if(Math.Abs(residual)>0.1)throw new System.ArgumentException("Paired seam edges differ by more than 0.1 mm.");
          // Edges paired within one piece add the absolute difference and cannot cancel. Edges
          // between two pieces add the signed difference, so opposite errors along a chain offset
          // each other.
          signed+=values[0].Piece==values[1].Piece?Math.Abs(residual):residual;
          length+=(sourcePoints[(int)(key>>32)]-sourcePoints[(int)key]).Length;
          flatLength+=0.5*(values[0].Length+values[1].Length);
        }
        if(Math.Abs(signed)>0.1)throw new System.ArgumentException("Paired seam chains differ by more than 0.1 mm.");
        sum+=length;drift+=Math.Abs(flatLength-length);
      }
      return sum>0?drift/sum:0;
    }
    /// <summary>
    /// Builds a mesh from an input's points and triangle faces, storing vertices in double
    /// precision so that they keep the point coordinates.
    /// </summary>
    internal static Rhino.Geometry.Mesh BuildSourceMesh(AutoSeamInput input){
      var mesh=new Rhino.Geometry.Mesh();
      mesh.Vertices.UseDoublePrecisionVertices=true;
      foreach(var p in input.Points)mesh.Vertices.Add(p.X,p.Y,p.Z);
      foreach(var face in input.Faces)mesh.Faces.AddFace(face[0],face[1],face[2]);
      mesh.Normals.ComputeNormals();return mesh;
    }
    /// <summary>
    /// Writes a source mesh when the candidate needs one: the input needs a mesh, the output id
    /// differs, or the candidate is a geometric layout. It then adds one flat mesh per piece that
    /// references outputSource, carries its subset of the pattern data and is stamped for later
    /// edit detection.
    /// </summary>
    private static Guid[] StageGeneralPieces(Rhino.RhinoDoc target,AutoSeamJob job,AutoSeamCandidate candidate,LinkedPatternData data,System.Guid outputSource){
      var input=job.General;
      var sourceObject=target.Objects.FindId(input.Anchor);
      if(input.NeedsMesh||outputSource!=input.Source||candidate.Geometry!=null){
        // Points prefer the geometric tessellation, then the refinement, then the input, matching
        // the order Apply uses for the pattern data.
        var sourceInput=input with{Points=candidate.Geometry?.Points??candidate.Refinement?.Points??input.Points,Faces=candidate.Geometry?.Faces??input.Faces};
        using var sourceMesh=BuildSourceMesh(sourceInput);
        var existing=target.Objects.FindId(outputSource);
        using var attributes=existing?.Attributes.Duplicate()??new Rhino.DocObjects.ObjectAttributes();
        // The fixed ObjectId is what pieces reference through CynoVel.SourceId.
        attributes.ObjectId=outputSource;attributes.Name=sourceObject.Name+" (JalteRo source mesh)";
        attributes.LayerIndex=PanelOperations.EnsureHelperLayer(target,true);
        attributes.SetUserString("CynoVel.PreparedFrom",sourceObject.Id.ToString());
        attributes.SetUserString("CynoVel.SourceGeometryStamp",SourceFreshness.Stamp(target,sourceObject));
        attributes.SetUserString("CynoVel.PrepToleranceMm",job.Recipe.MeshToleranceMm.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
        attributes.SetUserString("CynoVel.PrepMaxEdgeMm",job.Recipe.MaxEdgeMm.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
        attributes.SetUserString("CynoVel.SampledDeviationMm",(candidate.Geometry?.ReductionMm??input.SampledReductionMm).ToString("R",System.Globalization.CultureInfo.InvariantCulture));
        if(candidate.Geometry!=null){attributes.SetUserString(GeometryStrategyKey,candidate.Geometry.Strategy);attributes.SetUserString(GeometryCurvesKey,PatternJson.Write(candidate.Geometry.Curves));}
        if(candidate.Refinement!=null){
          attributes.SetUserString("CynoVel.AutoSeams.RefinedSource","Yes");
          attributes.SetUserString("CynoVel.AutoSeams.SampledRefinementDeviationMm",candidate.Refinement.SampledDeviation.ToString("R",System.Globalization.CultureInfo.InvariantCulture));
        }
        // A new mesh must be added under the fixed id. An existing mesh may be replaced only for a
        // geometric candidate on an existing geometric family; any other case fails to stage.
        bool wrote=existing==null
          ?target.Objects.AddMesh(sourceMesh,attributes)==outputSource
          :candidate.Geometry!=null&&job.General.HasGeometricFamily&&target.Objects.Replace(outputSource,sourceMesh)&&target.Objects.ModifyAttributes(outputSource,attributes,true);
        if(!wrote)throw new System.InvalidOperationException("Could not stage the prepared source mesh.");
      }
      // Paths are stored in canonical form, so equal seams compare equal regardless of direction.
      data.CutPaths=candidate.Paths.Select(LinkedCuts.Canonical).ToArray();
      data.AllowanceWidthMm=job.Recipe.AllowanceMm;data.FullWidthAllowance=true;
      int layer=PanelOperations.ResolveVisibleLayerIndex(target,sourceObject);var ids=new System.Collections.Generic.List<Guid>();
      foreach(var piece in candidate.Pieces){
        using var mesh=LinkedPattern.MakeMesh(piece.Uv,piece.Topology.Triangles);
        using var attributes=new Rhino.DocObjects.ObjectAttributes{Name="JalteRo automatic piece",LayerIndex=layer};
        attributes.SetUserString("CynoVel.SourceId",outputSource.ToString());
        // The grain is the piece's own oriented edge, which the width check measured across.
        var pieceData=LinkedPattern.Subset(data,piece.Topology);pieceData.GrainStart=piece.GrainA;pieceData.GrainEnd=piece.GrainB;
        // MeshStamp fingerprints the unplaced piece. CaptureFromPoints falls back to it when no
        // PlacementStamp exists.
        LinkedPattern.Write(attributes,pieceData);attributes.SetUserString("CynoVel.AutoSeams.MeshStamp",LinkedOutline.Fingerprint(target,mesh));
        var id=target.Objects.AddMesh(mesh,attributes);if(id==Guid.Empty)throw new System.InvalidOperationException("Could not stage the automatic piece.");
        ids.Add(id);
      }
      return ids.ToArray();
    }
    /// <summary>
    /// Applies a candidate of these results in one stage: the previous family goes with its
    /// outlines and marks, the pieces come with allowance, paired notches and layout, and every
    /// piece saves the rules with the generated paths, marks and placement that a later
    /// replacement compares against.
    /// </summary>
    internal static Guid[] Apply(Rhino.RhinoDoc doc,AutoSeamResults results,AutoSeamCandidate candidate){
      var job=results.Job;
      if(job.General==null)throw new System.ArgumentException("The layout does not belong to this calculation.");
      // The snapshot taken at capture must still match the document before anything is staged.
      job.Snapshot.Validate(doc);
      // A refined layout moves the points, so it goes to the refined source.
      var outputSource=candidate.Refinement==null?job.Source:job.RefinedSource;
      // Pattern data uses the same point priority as StageGeneralPieces, so face and vertex
      // indices line up with the staged source mesh.
      var data=LinkedPattern.Create(candidate.Geometry?.Points??candidate.Refinement?.Points??job.Points,candidate.Geometry?.Faces??job.Faces,outputSource,doc.ModelUnitSystem);
      // The rules are round-tripped through JSON to give this family its own object, and the marks
      // are the automatic quarter-point notches.
      data.AutoSeams=PatternJson.Read<AutoSeamDefinition>(PatternJson.Write(job.Rules));data.Marks=AutomaticNotches(job,candidate).ToArray();
      using var stage=new CalculationStage(doc);var target=stage.Document;
      // The previous family is deleted inside the stage before the new pieces are added.
      PanelOperations.DeletePatternFamilyObjects(target,PanelOperations.FreshObjects(target,job.Previous));
      var ids=StageGeneralPieces(target,job,candidate,data,outputSource);
      PanelOperations.ApplyAllowanceDirect(target,ids,job.Recipe.AllowanceMm);
      // Marks are gathered starting from the first new piece and updated across the family.
      LinkedMarks.Update(target,LinkedMarks.Gather(target,target.Objects.FindId(ids[0])));
      PanelOperations.ApplyLayoutDirect(target,ids,job.Recipe.WidthMm,job.Recipe.GapMm,job.General.Anchor);
      // Pieces are read back after allowance and layout, so the saved provenance reflects their
      // final state.
      var pieces=PanelOperations.FreshObjects(target,ids);var links=pieces.Select(o=>LinkedPattern.Read(target,o)).ToArray();
      // The signature is built from the written pieces the same way CaptureFromPoints builds it,
      // so an untouched family matches on its next replacement.
      var paths=PathSignature(LinkedCuts.Union(links));
      for(int i=0;i<pieces.Length;i++){
        // Marks are sorted by Id before serializing, matching the comparison in CaptureFromPoints.
        links[i].AutoSeams.GeneratedPaths=paths;links[i].AutoSeams.GeneratedMarks=PatternJson.Write((links[i].Marks??[]).OrderBy(x=>x.Id).ToArray());
        using var attributes=pieces[i].Attributes.Duplicate();LinkedPattern.Write(attributes,links[i]);
        // The placement stamp is taken after layout. A later fingerprint mismatch means the piece
        // was moved or edited.
        attributes.SetUserString("CynoVel.AutoSeams.PlacementStamp",LinkedOutline.Fingerprint(target,pieces[i].Geometry));
        if(!target.Objects.ModifyAttributes(pieces[i].Id,attributes,true))throw new System.InvalidOperationException("Could not save the automatic seam rules.");
      }
      // All staged changes reach the document together here.
      stage.Apply(true);doc.Views.Redraw();
      return ids;
    }
    /// <summary>
    /// Direct path for an already prepared triangle mesh with at most 1500 vertices; the source
    /// must be current.
    /// </summary>
    internal static AutoSeamJob Capture(Rhino.RhinoDoc doc,Guid sourceId,AutoSeamDefinition rules,BuildRecipe recipe,int[] counts){
      var source=doc.Objects.FindId(sourceId);SourceFreshness.RequireCurrent(doc,source);
      var mesh=source?.Geometry as Rhino.Geometry.Mesh;if(mesh==null||!mesh.IsValid||mesh.Vertices.Count>1500)throw new System.ArgumentException("Select a prepared triangle mesh with at most 1500 vertices");
      var pointsArray=mesh.Vertices.ToPoint3dArray().Select(p=>new P3(p.X,p.Y,p.Z)).ToArray();
      return CaptureFromPoints(doc,sourceId,rules,recipe,counts,pointsArray,LinkedPattern.GetFaces(mesh));
    }
    /// <summary>
    /// Common gate for both capture paths. It checks units, allowance and recipe, then requires
    /// that any existing family for this source is complete, has automatic provenance and is
    /// unmodified before building the job.
    /// </summary>
    private static AutoSeamJob CaptureFromPoints(Rhino.RhinoDoc doc,Guid sourceId,AutoSeamDefinition rules,BuildRecipe recipe,int[] counts,P3[] points,int[][] faces){
      if(doc.ModelUnitSystem!=Rhino.UnitSystem.Millimeters)throw new System.ArgumentException("Automatic seams currently require millimetres");
      // Notches need an allowance greater than twice the document tolerance; with tolerance 0.01,
      // the allowance must exceed 0.02 mm.
      if(recipe.AllowanceMm<=2*doc.ModelAbsoluteTolerance)throw new System.ArgumentException("Automatic paired notches require a positive allowance larger than twice document tolerance");
      if(recipe.Method!="IsotropicSpring"||recipe.CatalogMaterial?.IsOrthotropic==true||!recipe.PreserveBoundaries||recipe.ThicknessMm!=0)throw new System.ArgumentException("Use an isotropic material with preserved boundaries and zero thickness for automatic seams");
      // The existing family is every pattern piece whose SourceId names this source.
      var sourceObjects=CalculationSnapshot.Objects(doc).Where(o=>PanelContext.IsPattern(o)&&o.Attributes.GetUserString("CynoVel.SourceId")==sourceId.ToString()).ToArray();
      var existingPaths=LinkedCuts.Union(sourceObjects.Select(o=>LinkedPattern.Read(doc,o)));
      var signature=PathSignature(existingPaths);
      var coverage=new System.Collections.Generic.HashSet<int>();
      foreach(var object_ in sourceObjects){
        var link=LinkedPattern.Read(doc,object_);
        if(link.AutoSeams==null||(MaterialSettings.Read(object_.Attributes)?.IsOrthotropic??false))throw new System.ArgumentException("Preserve the existing manual family in a copy before automatic replacement");
        // A family whose seams differ from its recorded generation signature was changed by hand.
        if(link.AutoSeams.GeneratedPaths!=signature)throw new System.ArgumentException("Preserve manually changed seams or a family without generation provenance before automatic replacement");
        // Each source face may belong to only one piece; a duplicate means overlapping families.
        if(link.FaceSources.Any(f=>!coverage.Add(f)))throw new System.ArgumentException("Keep one complete family before automatic replacement");
        if(link.Marks!=null&&link.Marks.Length!=0&&link.AutoSeams.GeneratedMarks!=PatternJson.Write(link.Marks.OrderBy(x=>x.Id).ToArray()))
          throw new System.ArgumentException("Preserve manually changed annotations before replacing this family");
        // PlacementStamp is preferred, falling back to MeshStamp for pieces that were never laid
        // out.
        var fingerprint=object_.Attributes.GetUserString("CynoVel.AutoSeams.PlacementStamp")??object_.Attributes.GetUserString("CynoVel.AutoSeams.MeshStamp");
        if(fingerprint!=null&&fingerprint!=LinkedOutline.Fingerprint(doc,object_.Geometry))
          throw new System.ArgumentException("Preserve moved or edited panels before automatic replacement");
      }
      // An existing family must cover every face of the current mesh exactly once.
      if(sourceObjects.Length!=0&&coverage.Count!=faces.Length)throw new System.ArgumentException("The complete family is required for automatic replacement");
      MaterialCompatibility.Require(sourceObjects.Select(o=>o.Attributes).ToList());
      FamilyPointSubdivision.RequireEditable(doc,sourceObjects.Concat(FamilyPointSubdivision.Derivatives(doc,sourceObjects.Select(o=>o.Id))));
      if(LinkedTrace.HasPatterns(doc,sourceObjects.Select(o=>o.Id)))throw new System.ArgumentException("Preserve the existing trace before replacing the family");
      // The rules are copied before MaterialWidthMm is set, so the caller's object is not changed.
      rules=PatternJson.Read<AutoSeamDefinition>(PatternJson.Write(rules));
      if(recipe.WidthMm<=0)throw new System.ArgumentException("Specify a positive material width");
      rules.MaterialWidthMm=recipe.WidthMm;
      var data=LinkedPattern.Create(points,faces,sourceId,doc.ModelUnitSystem);
      data.AutoSeams=rules;
      AutoSeamRules.Validate(data);
      // Counts are deduplicated and sorted; {4,2,4} becomes {2,4}.
      return new AutoSeamJob(sourceId,sourceObjects.Select(o=>o.Id).ToArray(),rules,points,faces,recipe,counts.Distinct().OrderBy(i=>i).ToArray(),new CalculationSnapshot(doc));
    }
    /// <summary>
    /// Uses the general solver when the job came from CaptureGeneral. Otherwise, for each count it
    /// routes seams, cuts the mesh, flattens and orients each panel, checks outline and width,
    /// measures strain and verifies seam pairing. A failure rejects only that count.
    /// </summary>
    internal static AutoSeamResults Solve(AutoSeamJob job,System.Threading.CancellationToken cancellation=default){
      if(job.General!=null)return SolveGeneral(job,cancellation);
      var sw=System.Diagnostics.Stopwatch.StartNew();var ok=new System.Collections.Generic.List<AutoSeamCandidate>();var rejected=new System.Collections.Generic.List<string>();
      foreach(var count in job.Counts){
        cancellation.ThrowIfCancellationRequested();
        try{
          var paths=AutoSeamRouteGenerator.Generate(job.Points,job.Faces,new AutoSeamRouteRules(job.Rules.MandatoryPaths,job.Rules.ForbiddenFaces),count);
          var panels=new System.Collections.Generic.List<AutoSeamPiece>();
          var distribution=new System.Collections.Generic.List<(double Peak,double Area)>();
          double minimum=double.PositiveInfinity,maximum=double.NegativeInfinity;
          foreach(var source in PatternTopology.CutMany(job.Points.Length,job.Faces,paths)){
            cancellation.ThrowIfCancellationRequested();
            var pts=source.Vertices.Select(i=>job.Points[i]).ToArray();
            var flat=PatternCore.Flatten(pts,source.Triangles,"IsotropicSpring",job.Recipe.Poisson,0,true);
            if(!flat.Converged||flat.FlippedTriangles != 0)throw new System.ArgumentException("A panel could not be unfolded without reversed triangles");
            var uv=flat.UV;
            int grainStart=-1,grainEnd=-1;double best=double.PositiveInfinity;
            foreach(var edge in LinkedCuts.Counts(source.Triangles).Keys){
              // Picks the edge closest to the 3D Y axis, oriented so Y increases. ratio = 1 -
              // |dy|/length is 0 for a vertical edge; an edge with dy 3 and length 5 gives 0.4.
              int a=(int)(edge>>32),b=(int)edge;double dy=pts[b].Y-pts[a].Y;
              if(Math.Abs(dy)<1e-8)continue;
              if(dy<0){var t=b;b=a;a=t;}
              P3 longEdge=pts[b]-pts[a];double length=longEdge.Length;if(length<1e-9)continue;
              double ratio=1-Math.Abs(dy)/length;
              if(ratio<best){best=ratio;grainStart=a;grainEnd=b;}
            }
            if(grainStart<0)throw new System.ArgumentException("No axial grain edge available");
            double dx=uv[grainEnd,0]-uv[grainStart,0],dy2=uv[grainEnd,1]-uv[grainStart,1],len=Math.Sqrt(dx*dx+dy2*dy2);
            dx/=len;dy2/=len;
            // UVs are centred on the vertex centroid, then rotated so the grain edge points along
            // +Y.
            double cx=0,cy=0;for(int i=0;i<pts.Length;i++){cx+=uv[i,0]/pts.Length;cy+=uv[i,1]/pts.Length;}
            for(int i=0;i<pts.Length;i++){double x=uv[i,0]-cx,y=uv[i,1]-cy;uv[i,0]=dy2*x-dx*y;uv[i,1]=dx*x+dy2*y;}
            var loops=PatternOutline.Build(uv,source.Triangles,job.Recipe.AllowanceMm,.001);
            if(loops.Count!=1||loops[0].Hole)throw new System.ArgumentException("Independent disk panels required");
            double width=loops[0].Cut.Max(q=>q.X)-loops[0].Cut.Min(q=>q.X);
            if(width>job.Recipe.WidthMm+.001)throw new System.ArgumentException("Panel including allowance exceeds material width");
            double area=0,problem=0,peak=0;
            foreach(var tr in source.Triangles){
              var a=pts[tr[0]];var b=pts[tr[1]];var c=pts[tr[2]];
              double triangleArea=P3.Cross(b-a,c-a).Length/2;
              var strain=PatternStrain.Measure(a,b,c,new(uv[tr[0],0],uv[tr[0],1],0),new(uv[tr[1],0],uv[tr[1],1],0),new(uv[tr[2],0],uv[tr[2],1],0));
              double p=Math.Max(Math.Abs(strain.Minimum),Math.Abs(strain.Maximum));
              area+=triangleArea;if(p>.05)problem+=triangleArea;peak=Math.Max(peak,p);distribution.Add((p,triangleArea));minimum=Math.Min(minimum,strain.Minimum);maximum=Math.Max(maximum,strain.Maximum);
            }
            panels.Add(new(source,uv,grainStart,grainEnd,width,problem,area,peak));
          }
          var seams=new System.Collections.Generic.HashSet<long>(paths.SelectMany(p=>p.Zip(p.Skip(1),PatternCore.EdgeKey)));
          var boundary=new System.Collections.Generic.Dictionary<long,System.Collections.Generic.List<(int,double)>>();
          for(int i=0;i<panels.Count;i++){var p=panels[i];foreach(var e in LinkedCuts.Counts(p.Topology.Triangles).Keys){int a=(int)(e>>32),b=(int)e;long key=PatternCore.EdgeKey(p.Topology.Vertices[a],p.Topology.Vertices[b]);if(!seams.Contains(key))continue;double du=p.Uv[b,0]-p.Uv[a,0],dv=p.Uv[b,1]-p.Uv[a,1];if(!boundary.ContainsKey(key))boundary[key]=new();boundary[key].Add((i,Math.Sqrt(du*du+dv*dv)));}}
          // Entries are sorted by panel index so each residual has a consistent sign along a
          // chain; each edge and each chain must stay within 0.1 mm.
          foreach(var p in paths){double sum=0;foreach(var key in p.Zip(p.Skip(1),PatternCore.EdgeKey)){if(!boundary.TryGetValue(key,out var values)||values.Count!=2)throw new System.ArgumentException("Unpaired automatic seam");var s=values.OrderBy(x=>x.Item1).ToArray();double residual=s[0].Item2-s[1].Item2;if(Math.Abs(residual)>0.1)throw new System.ArgumentException("Paired seam residual exceeds numerical gate");sum+=residual;}if(Math.Abs(sum)>0.1)throw new System.ArgumentException("Paired chain residual exceeds numerical gate");}
          double seamLength=paths.Sum(path=>path.Zip(path.Skip(1),(a,b)=>(job.Points[b]-job.Points[a]).Length).Sum());
          // Area-weighted percentile of peak strain over all panels of this count.
          double Percentile(double q)
          {
            double limit=distribution.Sum(p=>p.Area)*q,sum=0;
            foreach(var p in distribution.OrderBy(p=>p.Peak)){sum+=p.Area;if(sum>=limit)return p.Peak;}
            return distribution.Max(p=>p.Peak);
          }
          ok.Add(new(count,paths,panels.ToArray(),seamLength,panels.Sum(p=>p.ProblemArea)/panels.Sum(p=>p.Area),panels.Max(p=>p.Width),panels.Max(p=>p.Peak)){P50=Percentile(.5),P95=Percentile(.95),P99=Percentile(.99),Minimum=minimum,Maximum=maximum});
        }catch(System.ArgumentException ex){rejected.Add($"{count}: {ex.Message}");}
      }
      cancellation.ThrowIfCancellationRequested();
      return new AutoSeamResults(job,ok.ToArray(),rejected.ToArray(),sw.Elapsed.TotalSeconds);
    }
    /// <summary>
    /// Yields three notches per seam path, at one, two and three quarters of its 3D length, using
    /// the same point priority as Apply.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<PatternMark> AutomaticNotches(AutoSeamJob job,AutoSeamCandidate candidate){
      P3[] points=candidate.Geometry?.Points??candidate.Refinement?.Points??job.Points;
      for(int seam=0;seam<candidate.Paths.Length;seam++){
        var path=candidate.Paths[seam];
        var lengths=path.Zip(path.Skip(1),(a,b)=>(points[b]-points[a]).Length).ToArray();double total=lengths.Sum();if(total<=0)continue;
        // On the general path, seams shorter than six document tolerances get no notches.
        if(job.General!=null&&total<6*job.Snapshot.Tolerance)continue;
        for(int notch=1;notch<=3;notch++){
          double wanted=total*notch/4,run=0;
          for(int e=0;e<lengths.Length;e++){
            double length=lengths[e];if(length<=0)continue;
            if(run+length>=wanted){
              // t is clamped away from the edge ends. For edges of 10, 10 and 20 mm, the half-way
              // notch at 20 mm lands on the second edge with t = 1, clamped to 1 - 1e-9.
              int a=path[e],b=path[e+1];double t=Math.Clamp((wanted-run)/length,1e-9,1-1e-9);
              // Edges are stored with a < b, so t is mirrored when the endpoints swap.
              if(a>b){(a,b)=(b,a);t=1-t;}
              // The notch length is at most 3 mm and at most half the allowance; an allowance of 4
              // gives 2 mm.
              yield return new(){Id=System.Guid.NewGuid().ToString(),Kind="Notch",A=a,B=b,T=t,VNotch=true,Text=$"S{seam+1}-{notch}",HeightMm=2,LengthMm=Math.Min(3,job.Recipe.AllowanceMm/2)};
              break;
            }
            run+=length;
          }
        }
      }
    }
    /// <summary>
    /// Removes the automatic-seam rules from every pattern piece of the source in one stage, after
    /// checking the family is editable. The pieces stay as linked patterns without AutoSeams.
    /// </summary>
    internal static void Release(Rhino.RhinoDoc doc,System.Guid source){var patterns=CalculationSnapshot.Objects(doc).Where(o=>PanelContext.IsPattern(o)&&o.Attributes.GetUserString("CynoVel.SourceId")==source.ToString()).ToArray();FamilyPointSubdivision.RequireEditable(doc,patterns);using var stage=new CalculationStage(doc);foreach(var pattern in patterns){var live=stage.Document.Objects.FindId(pattern.Id);var data=LinkedPattern.Read(stage.Document,live);data.AutoSeams=null;using var attr=live.Attributes.Duplicate();LinkedPattern.Write(attr,data);if(!stage.Document.Objects.ModifyAttributes(pattern.Id,attr,true))throw new System.InvalidOperationException("Could not release constraints");}stage.Apply(false);doc.Views.Redraw();}
    /// <summary>
    /// Signature of a set of paths: canonical keys, deduplicated and sorted, then JSON, so path
    /// order and duplicates do not change it.
    /// </summary>
    private static string PathSignature(int[][] paths)=>PatternJson.Write(paths.Select(LinkedCuts.Key).Distinct().OrderBy(s=>s).ToArray());
  }
}
