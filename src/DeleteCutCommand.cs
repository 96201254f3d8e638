/*
 * Removes one cut from a set of linked flattened mesh pieces and replaces those pieces with new
 * ones rebuilt without that cut. RunCommand reads each selected mesh's linked pattern data, then
 * picks the cut by CutIndex, by the EdgeA/EdgeB source vertices, or by a click handled in
 * PickEdge. Gather collects and validates every piece along the cut. Rebuild first runs its
 * checks, then lays the pieces against each other along the cut (Position), recomputes the
 * topology without the cut and adds the new meshes before deleting the old ones. Gather and
 * Rebuild also take a replacement path, which this command passes as null.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.ApplicationSettings;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CynoVel {
  [Guid("c91c74df-c749-47ed-b9b1-6d9ba34b8362")]
  public sealed class DeleteCutCommand : Command {
    public override string EnglishName { get { return "OPLDeleteCut"; } }
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
      using (var get = new GetObject()) {
        get.SetCommandPrompt("Select linked pieces at the cut");
        get.GeometryFilter = ObjectType.Mesh;
        get.SubObjectSelect = false;
        // A value of -1 means the option was not set; the lower bound of -1 keeps that value
        // allowed.
        var edgeA=new OptionInteger(-1,-1,int.MaxValue);
        var edgeB=new OptionInteger(-1,-1,int.MaxValue);
        var cutIndex=new OptionInteger(-1,-1,int.MaxValue);
        get.AddOptionInteger("EdgeA",ref edgeA);
        get.AddOptionInteger("EdgeB",ref edgeB);
        get.AddOptionInteger("CutIndex",ref cutIndex);
        // Choosing an option returns GetResult.Option, so the prompt repeats until objects are
        // picked or the user cancels; GetMultiple(1,0) needs at least one object and sets no upper
        // limit.
        GetResult result; do result=get.GetMultiple(1,0); while (result==GetResult.Option);
        if (result!=GetResult.Object) return get.CommandResult();
        try {
          var inputs=new List<InputPiece>();
          for (int i=0;i<get.ObjectCount;i++) {
            var rhinoObject=get.Object(i).Object();
            inputs.Add(new InputPiece { Object=rhinoObject,Data=LinkedPattern.Read(doc,rhinoObject) });
          }
          // Each piece, including the first, is checked against the first piece's source.
          foreach (var input in inputs) LinkedCuts.RequireSameSource(inputs[0].Data,input.Data);
          var union=LinkedCuts.Union(inputs.ConvertAll(p=>p.Data));
          int[] cut;
          // CutIndex takes precedence over EdgeA and EdgeB and indexes the union of all cut paths.
          if (cutIndex.CurrentValue>=0) {
            if (cutIndex.CurrentValue>=union.Length) throw new ArgumentException("CutIndex is out of range");
            cut=union[cutIndex.CurrentValue];
          }
          else {
            int a=edgeA.CurrentValue, b=edgeB.CurrentValue;
            // The click prompt runs only when neither edge option is set, and it searches the
            // first selected piece only; if just one edge option is set, the next check throws.
            if (a<0 && b<0 && !PickEdge(inputs[0],out a,out b)) return Result.Cancel;
            if (a<0 || b<0 || a==b) throw new ArgumentException("Specify both source edge vertices");
            var matches=new List<int[]>();
            foreach (var path in union) if (LinkedCuts.Contains(path,a,b)) matches.Add(path);
            // An edge where two cut paths meet gives two matches, so the user has to pass CutIndex
            // for that cut.
            if (matches.Count!=1) throw new ArgumentException("Select an edge of one cut, or specify CutIndex");
            cut=matches[0];
          }
          Rebuild(doc,Gather(doc,inputs,cut,null),cut,null);
          doc.Views.Redraw();
          return Result.Success;
        }
        catch (Exception error) { RhinoApp.WriteLine("CynoVel: "+error.Message); return Result.Failure; }
      }
    }
    /// <summary>
    /// Returns true when any consecutive pair of path vertices forms one of the piece's boundary
    /// edges, compared by EdgeKey on source vertex indices.
    /// </summary>
    private static bool Touches(LinkedPatternData data,int[] path) {
      var boundary=LinkedCuts.BoundaryEdges(data);
      for (int i=1;i<path.Length;i++) if (boundary.Contains(PatternCore.EdgeKey(path[i-1],path[i]))) return true;
      return false;
    }
    /// <summary>
    /// Collects every mesh edge of the piece as a source-vertex edge key and reports whether any
    /// segment of the path is among them; a null path returns false, which is what DeleteCut
    /// passes.
    /// </summary>
    private static bool ContainsPathEdges(LinkedPatternData data,int[] path) {
      if (path==null) return false;
      var counts=LinkedCuts.Counts(data.Triangles);
      var source=new HashSet<long>();
      // Each count key holds two local vertex indices, the high 32 bits and the low 32 bits; both
      // are mapped to source vertices before the source key is built.
      foreach (var pair in counts) source.Add(PatternCore.EdgeKey(data.VertexSources[(int)(pair.Key>>32)],data.VertexSources[(int)(pair.Key&0xffffffffL)]));
      for (int i=1;i<path.Length;i++) if (source.Contains(PatternCore.EdgeKey(path[i-1],path[i]))) return true;
      return false;
    }
    /// <summary>
    /// Keeps the selected pieces that touch the cut or contain the replacement path. When only one
    /// piece is selected, it also searches the document, including hidden and locked objects, for
    /// meshes with the same SourceId and GroupId. It then validates the set and returns it sorted.
    /// </summary>
    internal static List<InputPiece> Gather(RhinoDoc doc,List<InputPiece> selected,int[] cut,int[] replacement=null) {
      var result=new List<InputPiece>();
      var used=new HashSet<Guid>();
      foreach (var piece in selected) if (Touches(piece.Data,cut) || ContainsPathEdges(piece.Data,replacement)) { result.Add(piece); used.Add(piece.Object.Id); }
      if (result.Count==0) throw new ArgumentException("This cut is absent from the selected pieces");
      if (selected.Count==1) {
        var settings=new ObjectEnumeratorSettings { NormalObjects=true,HiddenObjects=true,LockedObjects=true };
        foreach (var rhinoObject in doc.Objects.GetObjectList(settings)) {
          if (used.Contains(rhinoObject.Id) || rhinoObject.Geometry as Mesh==null || rhinoObject.Attributes.GetUserString("CynoVel.SourceId")!=selected[0].Data.SourceId) continue;
          LinkedPatternData data;
          // Objects whose pattern data cannot be read are skipped rather than failing the command.
          try { data=LinkedPattern.Read(doc,rhinoObject); } catch (ArgumentException) { continue; }
          if (data.GroupId!=selected[0].Data.GroupId) continue;
          if (Touches(data,cut) || ContainsPathEdges(data,replacement)) { LinkedCuts.RequireSameSource(selected[0].Data,data); result.Add(new InputPiece { Object=rhinoObject,Data=data }); used.Add(rhinoObject.Id); }
        }
      }
      var faces=new HashSet<int>();
      foreach (var piece in result) {
        if (piece.Object.IsLocked || piece.Object.IsReference) throw new ArgumentException("A required piece cannot be edited");
        // Each source face may belong to only one gathered piece, so two copies of the same pieces
        // cannot be merged.
        foreach (var face in piece.Data.FaceSources) if (!faces.Add(face)) throw new ArgumentException("Source faces overlap; select one set of copied pieces explicitly");
        // Position and Rebuild work only with X and Y, so every vertex must lie at Z=0 within the
        // model tolerance.
        foreach (var p in ((Mesh)piece.Object.Geometry).Vertices.ToPoint3dArray()) if (Math.Abs(p.Z)>doc.ModelAbsoluteTolerance) throw new ArgumentException("DeleteCut requires patterns in the World XY plane");
      }
      var sample=result[0].Data.SourceFaces;
      var cuts=new List<int[]>{cut}; if (replacement!=null) cuts.Add(replacement);
      // For each segment of the cut, and of the replacement if given, count the source faces that
      // use that edge. An interior edge (two faces) needs both faces gathered: an edge shared by
      // faces 4 and 9 with only face 4 gathered throws, while a border edge with one face is not
      // checked.
      foreach (var path in cuts) for (int i=1;i<path.Length;i++) {
        int matches=0,selectedMatches=0; long key=PatternCore.EdgeKey(path[i-1],path[i]);
        for (int f=0;f<sample.Length;f++) for (int e=0;e<3;e++) if (PatternCore.EdgeKey(sample[f][e],sample[f][(e+1)%3])==key) { matches++; if (faces.Contains(f)) selectedMatches++; }
        if (matches==2 && selectedMatches!=2) throw new ArgumentException("Select all pieces along the original and replacement cuts");
      }
      // Pieces touching the cut come first, then pieces are ordered by lowest source face. This
      // fixes which piece becomes pieces[0], the anchor in Position and the attribute source in
      // Rebuild.
      result.Sort((first,last)=>{
        int value=(Touches(first.Data,cut)?0:1).CompareTo(Touches(last.Data,cut)?0:1);
        return value==0?Minimum(first.Data.FaceSources).CompareTo(Minimum(last.Data.FaceSources)):value;
      });
      return result;
    }
    /// <summary>
    /// An empty array gives int.MaxValue.
    /// </summary>
    private static int Minimum(int[] values) { var result=int.MaxValue; foreach (var value in values) result=Math.Min(result,value); return result; }

    /// <summary>
    /// Pairs a document object with its pattern data and a rigid 2D placement: a rotation held as
    /// Cos and Sin, then the translation X,Y. The default is identity.
    /// </summary>
    internal sealed class InputPiece {
      internal RhinoObject Object; internal LinkedPatternData Data;
      internal double Cos=1, Sin, X, Y;
      /// <summary>
      /// Rotates the vertex's XY (Z is dropped), then translates it.
      /// </summary>
      internal Point2d Point(int vertex) { var point=((Mesh)Object.Geometry).Vertices.Point3dAt(vertex); return new Point2d(Cos*point.X-Sin*point.Y+X,Sin*point.X+Cos*point.Y+Y); }
      /// <summary>
      /// Finds the first triangle edge whose source vertices are a and b in either order. The
      /// placed points are always returned oriented from a to b, so two pieces sharing the edge
      /// give directly comparable vectors. Returns false with Unset points if the edge is absent.
      /// </summary>
      internal bool Edge(int a,int b,out Point2d first,out Point2d last) {
        for (int f=0;f<Data.Triangles.Length;f++) { var t=Data.Triangles[f]; for (int e=0;e<3;e++) {
          int one=t[e],two=t[(e+1)%3],ao=Data.VertexSources[one],bo=Data.VertexSources[two];
          if (ao==a && bo==b) { first=Point(one); last=Point(two); return true; }
          if (ao==b && bo==a) { first=Point(two); last=Point(one); return true; }
        } }
        first=last=Point2d.Unset; return false;
      }
    }
    /// <summary>
    /// Returns the source vertices of the boundary edge nearest the clicked point, measured in
    /// screen pixels in the active viewport. Returns false if no point is picked.
    /// </summary>
    private static bool PickEdge(InputPiece piece,out int a,out int b) {
      using (var get=new GetPoint()) {
        get.SetCommandPrompt("Select a point on the cut to delete");
        if (get.Get()!=GetResult.Point) { a=b=-1; return false; }
        var world=get.Point();
        var viewport=RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
        var screen=viewport.WorldToClient(world);
        var mesh=(Mesh)piece.Object.Geometry;
        var boundary=LinkedCuts.BoundaryEdges(piece.Data);
        double best=double.PositiveInfinity; a=b=-1;
        foreach (var triangle in piece.Data.Triangles) for (int e=0;e<3;e++) {
          int one=triangle[e],two=triangle[(e+1)%3],va=piece.Data.VertexSources[one],vb=piece.Data.VertexSources[two];
          if (!boundary.Contains(PatternCore.EdgeKey(va,vb))) continue;
          var line=new Line(mesh.Vertices.Point3dAt(one),mesh.Vertices.Point3dAt(two));
          // Passing true limits the closest point to the segment, not its infinite line.
          var closest=viewport.WorldToClient(line.ClosestPoint(world,true));
          double distance=closest.DistanceTo(screen);
          if (distance<best) { best=distance; a=va; b=vb; }
        }
        if (a<0) throw new ArgumentException("This piece has no deletable cut");
        // The pixel distance is compared with the pickbox radius so a click far from every cut
        // line is rejected.
        if (best>ModelAidSettings.MousePickboxRadius) throw new ArgumentException("Click directly on the cut line");
        return true;
      }
    }
    private static void Position(List<InputPiece> pieces,int[] cut) {
      // pieces[0] is the fixed anchor, and each piece is moved against a placed piece it shares a
      // segment of the cut with. When a pass places nothing, the first unplaced piece stays as it
      // lies and anchors its own group.
      var positioned=new HashSet<InputPiece>{pieces[0]};
      // The search begins at the middle segment and widens by step. With 5 cut vertices the
      // segments are 0 to 3 and center=(5-2)/2=1, so the order is segment 1, then 0 and 2, then 3.
      int center=(cut.Length-2)/2; bool changed=true;
      while (changed) { changed=false; foreach (var piece in pieces) { if (positioned.Contains(piece)) continue;
        InputPiece reference=null; int position=-1;
        for (int step=0;step<cut.Length && position<0;step++) for (int i=0;i+1<cut.Length;i++) {
          if (Math.Abs(i-center)!=step || !piece.Edge(cut[i],cut[i+1],out _,out _)) continue;
          foreach (var other in pieces) if (positioned.Contains(other) && other.Edge(cut[i],cut[i+1],out _,out _)) { reference=other; position=i; break; }
          if (position>=0) break;
        }
        if (position<0) continue;
        piece.Edge(cut[position],cut[position+1],out var oldA,out var oldB);
        reference.Edge(cut[position],cut[position+1],out var newA,out var newB);
        double oldX=oldB.X-oldA.X, oldY=oldB.Y-oldA.Y, newX=newB.X-newA.X, newY=newB.Y-newA.Y;
        // Signed angle from the old edge direction to the reference direction, from atan2(cross,
        // dot). For example, old (1,0) and new (0,1) give cross 1 and dot 0, so the angle is π/2.
        double angle=Math.Atan2(oldX*newY-oldY*newX,oldX*newX+oldY*newY);
        piece.Cos=Math.Cos(angle); piece.Sin=Math.Sin(angle);
        double ox=(oldA.X+oldB.X)/2, oy=(oldA.Y+oldB.Y)/2;
        // The translation is the reference midpoint minus the rotated midpoint of the piece edge,
        // so the rotated edge midpoint lands on the reference edge midpoint.
        piece.X=(newA.X+newB.X)/2-piece.Cos*ox+piece.Sin*oy;
        piece.Y=(newA.Y+newB.Y)/2-piece.Sin*ox-piece.Cos*oy;
        positioned.Add(piece); changed=true; }
        if (!changed) foreach (var piece in pieces) if (positioned.Add(piece)) { changed=true; break; } }
    }
    /// <summary>
    /// All checks run before anything is changed. The inputs are then placed, the removed cut is
    /// dropped from the cut paths, and the faces are regrouped into pieces. New meshes are built
    /// from averaged placed coordinates and added before the old objects are deleted; any failure
    /// rolls the document back.
    /// </summary>
    internal static void Rebuild(RhinoDoc doc,List<InputPiece> inputs,int[] removed,int[] replacement) {
      AutoSeamRules.Replacement(doc,inputs[0].Data,removed,replacement);
      MaterialCompatibility.Require(inputs.ConvertAll(input=>input.Object.Attributes));
      var oldIds=inputs.ConvertAll(input=>input.Object.Id);
      LinkedTrace.RequireReplacementAllowed(doc,oldIds,inputs[0].Data.SourceId,null);
      Position(inputs,removed);
      var data=inputs[0].Data;
      var merged=LinkedMarks.Union(inputs.ConvertAll(input=>input.Data));
      int start=-1,end=-1; bool inconsistent=false,needsReview=false;
      foreach (var input in inputs) {
        needsReview|=input.Data.GrainNeedsReview;
        if (input.Data.GrainStart<0 || input.Data.GrainEnd<0) continue;
        int a=input.Data.VertexSources[input.Data.GrainStart],b=input.Data.VertexSources[input.Data.GrainEnd];
        // Grain endpoints are compared as source vertices. The first piece with grain sets start
        // and end, and any piece that disagrees marks the grain as inconsistent.
        if (start>=0 && PatternMarks.Key(a,b)!=PatternMarks.Key(start,end)) inconsistent=true; else { start=a; end=b; }
      }
      var union=LinkedCuts.Union(inputs.ConvertAll(p=>p.Data));
      var paths=new List<int[]>(); foreach (var path in union) if (LinkedCuts.Key(path)!=LinkedCuts.Key(removed)) paths.Add(path);
      var sourceCoordinates=new SortedDictionary<int,Point2d[]>();
      // Placed corner points keyed by source face; the sorted keys make faceIds ascending, and
      // topology face indices refer into faceIds.
      foreach (var input in inputs) for (int i=0;i<input.Data.FaceSources.Length;i++) { var face=input.Data.Triangles[i]; sourceCoordinates.Add(input.Data.FaceSources[i],new[]{input.Point(face[0]),input.Point(face[1]),input.Point(face[2])}); }
      var faceIds=new List<int>(sourceCoordinates.Keys);
      var sourceFaces=new int[faceIds.Count][];
      for (int i=0;i<faceIds.Count;i++) sourceFaces[i]=data.SourceFaces[faceIds[i]];
      // Paths here lack both the removed cut and the replacement. This first rebuild joins the
      // faces across the removed cut and averages their corners, and the replacement is then added
      // for the final rebuild.
      if (replacement!=null) {
        var topology=PatternTopology.Rebuild(data.SourceVertices.Length,sourceFaces,paths.ToArray());
        var replaced=new SortedDictionary<int,Point2d[]>();
        foreach (var piece in topology) {
          var averages=AverageCoordinates(piece,faceIds,sourceCoordinates);
          for (int i=0;i<piece.Faces.Length;i++) {
            var coordinates=new Point2d[3];
            for (int j=0;j<3;j++) { int vertex=piece.Triangles[i][j]; coordinates[j]=new Point2d(averages[vertex,0],averages[vertex,1]); }
            replaced.Add(faceIds[piece.Faces[i]],coordinates);
          }
        }
        sourceCoordinates=replaced;
        string replacementKey=LinkedCuts.Key(replacement);
        // The replacement is added in canonical form only if no path with the same key is present.
        if (!paths.Exists(path=>LinkedCuts.Key(path)==replacementKey)) paths.Add(LinkedCuts.Canonical(replacement));
      }
      var rebuilt=PatternTopology.Rebuild(data.SourceVertices.Length,sourceFaces,paths.ToArray());
      var candidates=new List<Tuple<Mesh,ObjectAttributes>>();
      try {
        foreach (var piece in rebuilt) {
          // Corners of faces that meet at one rebuilt vertex are averaged, so positions from
          // different input pieces along the cut become one point.
          var averages=AverageCoordinates(piece,faceIds,sourceCoordinates);
          var sourceFaceIds=new int[piece.Faces.Length]; for (int i=0;i<piece.Faces.Length;i++) { sourceFaceIds[i]=faceIds[piece.Faces[i]]; }
          var pieceData=new LinkedPatternData { Version=2,GroupId=data.GroupId,SourceId=data.SourceId,Units=data.Units,
            SourceVertices=data.SourceVertices,SourceFaces=data.SourceFaces,FaceSources=sourceFaceIds,VertexSources=piece.Vertices,
            Triangles=piece.Triangles,CutPaths=paths.ToArray(),GrainStart=-1,GrainEnd=-1,
            AllowanceWidthMm=data.AllowanceWidthMm,Marks=merged,AutoSeams=data.AutoSeams,GrainNeedsReview=needsReview||inconsistent };
          // The grain endpoints are mapped to local indices and kept only if both lie in this
          // piece and share a triangle edge. Otherwise they are cleared and flagged for review.
          if (start>=0 && !inconsistent) { pieceData.GrainStart=Array.IndexOf(piece.Vertices,start); pieceData.GrainEnd=Array.IndexOf(piece.Vertices,end); bool ok=pieceData.GrainStart>=0 && pieceData.GrainEnd>=0 && LinkedCuts.Counts(pieceData.Triangles).ContainsKey(PatternMarks.Key(pieceData.GrainStart,pieceData.GrainEnd)); pieceData.GrainNeedsReview=!ok; if (!ok) {pieceData.GrainStart=-1;pieceData.GrainEnd=-1;} }
          LinkedCuts.Trim(pieceData);
          // Every output piece copies the first input piece's attributes.
          var attributes=inputs[0].Object.Attributes.Duplicate();
          attributes.Name = replacement==null ? "CynoVel merged piece" : "CynoVel edited cut piece";
          // Measurements describe the input geometry, not the rebuilt fit.
          attributes.DeleteUserString("CynoVel.BoundaryMaximumError");
          attributes.DeleteUserString("CynoVel.QuadraticSteps");
          attributes.DeleteUserString("CynoVel.QuadraticResidualImprovements");
          attributes.DeleteUserString("CynoVel.AverageEnergyNPerM");
          LinkedPattern.Write(attributes,pieceData);
          candidates.Add(Tuple.Create(LinkedPattern.MakeMesh(averages,piece.Triangles),attributes));
        }
        // Stage current-revision trace pieces before deleting any input.
        var ids=new List<Guid>(); var serials=new List<uint>(); LinkedTrace.Changes traces=null;
        try {
          // Every added id is recorded, so the catch block can delete the new objects if a later
          // step fails.
          foreach (var candidate in candidates) { var id=doc.Objects.AddMesh(candidate.Item1,candidate.Item2); if (id==Guid.Empty) throw new InvalidOperationException("Could not add merged pattern"); ids.Add(id); }
          traces=LinkedTrace.PrepareReplacement(doc,oldIds,ids,null);
          traces.Commit();
          // The serial number is taken before deletion so the catch block can undelete objects
          // already removed.
          foreach (var input in inputs) { uint serial=input.Object.RuntimeSerialNumber; if (!doc.Objects.Delete(input.Object.Id,true)) throw new InvalidOperationException("Could not remove old pattern piece"); serials.Add(serial); }
        }
        catch { foreach (var serial in serials) doc.Objects.Undelete(serial); traces?.Rollback(); foreach (var id in ids) doc.Objects.Delete(id,true); throw; }
        finally { traces?.Dispose(); }
        RhinoApp.WriteLine("CynoVel {0}: {1} input pieces, {2} output pieces",replacement==null?"DeleteCut":"EditCut",inputs.Count,candidates.Count);
        LinkedOutline.Invalidate(doc, oldIds);
        LinkedMarks.Invalidate(doc, oldIds);
        if (start>=0 || needsReview) RhinoApp.WriteLine("CynoVel: review grain references on rebuilt pieces with OPLMarks Action=Check");
      }
      finally { foreach (var candidate in candidates) candidate.Item1.Dispose(); }
    }
    /// <summary>
    /// Sums each face's three placed corners into the piece vertex that corner maps to, then
    /// divides by that vertex's count. A vertex used by two faces with samples (0,0) and (0.2,0)
    /// ends at (0.1,0).
    /// </summary>
    private static double[,] AverageCoordinates(PatternPiece piece,List<int> faceIds,IDictionary<int,Point2d[]> samples) {
      var result=new double[piece.Vertices.Length,2]; var counts=new int[piece.Vertices.Length];
      for (int f=0;f<piece.Faces.Length;f++) for (int i=0;i<3;i++) {
        int vertex=piece.Triangles[f][i]; var point=samples[faceIds[piece.Faces[f]]][i];
        result[vertex,0]+=point.X; result[vertex,1]+=point.Y; counts[vertex]++;
      }
      for (int i=0;i<counts.Length;i++) { result[i,0]/=counts[i]; result[i,1]/=counts[i]; }
      return result;
    }
  }
}
