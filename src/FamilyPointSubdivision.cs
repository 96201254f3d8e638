/*
 * Adds one vertex to the source mesh of a linked pattern family and rebuilds every flattened piece
 * of that family around it. The new vertex lies either on an edge, when the split has one
 * intersection, or inside a face, given by barycentric weights. Apply checks the family and its
 * annotations on the live document, then Build repeats the gathering on a staged copy. Build
 * writes a new source mesh, inserts the vertex into the saved cut paths, splits the topology into
 * pieces and places each piece by interpolating its old flat mesh. It then stages the new objects,
 * commits the trace replacement and deletes the old pieces and their derivatives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
namespace CynoVel;

internal static class FamilyPointSubdivision
{
    /// <summary>
    /// Build receives only the selection's Id and looks it up in stage.Document. stage.Apply runs
    /// only if Build returns without throwing.
    /// </summary>
    internal static Rhino.Commands.Result Apply(RhinoDoc doc, RhinoObject selected, LinkedPatternData data, PlaneSubdivision split)
    {
        var family=Gather(doc,data);
        RequireEditable(doc,family.Select(p=>p.Object).Concat(Derivatives(doc,family.Select(p=>p.Object.Id))));
        using var stage=new CalculationStage(doc);
        Build(stage.Document,selected.Id,split);
        stage.Apply(true);
        doc.Views.Redraw();
        return Rhino.Commands.Result.Success;
    }
    /// <summary>
    /// LocalFaces maps a source face index to its position in Data.FaceSources. That position is
    /// the row of Data.Triangles that holds the face in this piece's flat mesh.
    /// </summary>
    internal sealed record Entry(RhinoObject Object,LinkedPatternData Data,Dictionary<int,int> LocalFaces);
    /// <summary>
    /// Collects the pieces that share the selection's source and group. Each source face must be
    /// owned by exactly one piece, and together the pieces must cover every face. For example,
    /// pieces owning 6 and 4 faces of a 10-face source pass, but a duplicate copy throws at its
    /// first repeated face. The result is ordered by each piece's smallest face index.
    /// </summary>
    internal static Entry[] Gather(RhinoDoc doc,LinkedPatternData selected){
        AutoSeamRules.RequireTopologyEditable(selected);
        var entries=new List<Entry>();var seen=new HashSet<int>();
        foreach(var ro in CalculationSnapshot.Objects(doc).Where(PanelContext.IsPattern)){
            if(PanelContext.PatternSourceId(doc,ro)!=selected.SourceId)continue;
            var data=LinkedPattern.Read(doc,ro);if(data.GroupId!=selected.GroupId)continue;
            LinkedCuts.RequireSameSource(selected,data);
            foreach(var face in data.FaceSources)if(!seen.Add(face))throw new ArgumentException("The family contains overlapping copies. Keep one complete set of pieces before editing its source.");
            entries.Add(new Entry(ro,data,data.FaceSources.Select((face,index)=>(face,index)).ToDictionary(p=>p.face,p=>p.index)));
        }
        if(seen.Count!=selected.SourceFaces.Length)throw new ArgumentException("All pieces of the linked source are required before editing a family split point.");
        return entries.OrderBy(p=>p.Data.FaceSources.Min()).ToArray();
    }
    /// <summary>
    /// Finds objects whose outline, mark or strain pattern tag names one of the given pattern
    /// objects.
    /// </summary>
    internal static RhinoObject[] Derivatives(RhinoDoc doc,IEnumerable<Guid> ids){
        var owners=ids.Select(id=>id.ToString()).ToHashSet();
        return CalculationSnapshot.Objects(doc).Where(o=>owners.Contains(o.Attributes.GetUserString("CynoVel.OutlinePatternId")??"")||owners.Contains(o.Attributes.GetUserString("CynoVel.MarkPatternId")??"")||owners.Contains(o.Attributes.GetUserString("CynoVel.StrainPatternId")??"")).ToArray();
    }
    internal static void RequireEditable(RhinoDoc doc,IEnumerable<RhinoObject> objects){
        foreach(var ro in objects){
            if(ro.IsLocked||ro.IsReference)throw new ArgumentException("Unlock all affected family pieces and annotations before subdivision.");
            // Walks from the object's layer up through its parents and throws on any locked
            // ancestor. The loop stops at a root layer, which has no parent Id.
            for(var layer=doc.Layers.FindIndex(ro.Attributes.LayerIndex);layer!=null;layer=doc.Layers.FindId(layer.ParentLayerId)){
                if(layer.IsLocked)throw new ArgumentException("Unlock the layers of all affected family objects before subdivision.");
                if(layer.ParentLayerId==Guid.Empty)break;
            }
        }
    }
    static void Build(RhinoDoc doc,Guid selectedId,PlaneSubdivision split){
        // The family is gathered again here because this is the staged document, not the one Apply
        // checked.
        var selected=doc.Objects.FindId(selectedId);var old=LinkedPattern.Read(doc,selected);var family=Gather(doc,old);
        var oldIds=family.Select(p=>p.Object.Id).ToArray();LinkedTrace.RequireReplacementAllowed(doc,oldIds,null,null);
        using var oldMesh=CutCommand.ReadSource(doc,old,LinkedPattern.ParentPoints(old,doc));
        // The new mesh gets oldCount + 1 vertices, and the added vertex takes index oldCount.
        int oldCount=oldMesh.Vertices.Count;if(oldCount>=1500)throw new ArgumentException("Subdivision exceeds the 1500 vertex limit.");
        var points=oldMesh.Vertices.ToPoint3dArray().ToList();
        // An edge point lies at A + (B - A)·T, so T = 0.25 is a quarter of the way from A.
        // Otherwise Single requires exactly one interior point, weighted (1 - U - V, U, V). For
        // example, U = V = 1/3 gives the centroid.
        if(split.Intersections.Count==1){var i=split.Intersections[0];points.Add(points[i.A]+(points[i.B]-points[i.A])*i.T);}
        else{
            var i=split.InteriorPoints.Single();points.Add(points[i.A]*(1-i.U-i.V)+points[i.B]*i.U+points[i.C]*i.V);
        }
        using var mesh=new Mesh();mesh.Vertices.UseDoublePrecisionVertices=true;foreach(var p in points)mesh.Vertices.Add(p);
        foreach(var face in split.Faces)mesh.Faces.AddFace(face[0],face[1],face[2]);mesh.Normals.ComputeNormals();
        if(!mesh.IsValid)throw new ArgumentException("The source subdivision is invalid.");
        // Cut paths that run along the split edge must pass through the new vertex before the
        // topology is rebuilt.
        var paths=RefinePaths(LinkedCuts.Union(family.Select(p=>p.Data)),split);
        var pieces=PatternTopology.Rebuild(points.Count,split.Faces.ToArray(),paths);
        var owners=family.SelectMany(p=>p.Data.FaceSources.Select(face=>(face,p))).ToDictionary(p=>p.face,p=>p.p);
        var outputs=new List<(Entry owner,PatternPiece piece,double[,] coords)>();
        foreach(var piece in pieces){
            // Every rebuilt piece must lie entirely in faces whose parent faces belonged to a
            // single old piece.
            var owner=owners[split.FaceParents[piece.Faces[0]]];
            if(piece.Faces.Any(face=>owners[split.FaceParents[face]]!=owner))throw new ArgumentException("The saved cuts do not preserve the current piece boundaries.");
            var coords=Coordinates(owner,piece,split);
            // Rejects any triangle whose 2D cross product is zero or negative, because it is
            // degenerate or wound the other way. For (0,0), (1,0), (0,1) the product is 1·1 - 0·0
            // = 1, which passes.
            foreach(var tri in piece.Triangles){if((coords[tri[1],0]-coords[tri[0],0])*(coords[tri[2],1]-coords[tri[0],1])<=(coords[tri[1],1]-coords[tri[0],1])*(coords[tri[2],0]-coords[tri[0],0]))throw new ArgumentException("The subdivided pattern contains a folded triangle.");}
            outputs.Add((owner,piece,coords));
        }
        // There must be exactly one rebuilt piece for each old piece.
        if(outputs.Count!=family.Length||family.Any(input=>outputs.Count(o=>o.owner==input)!=1))throw new ArgumentException("The saved cuts do not match one complete family partition.");
        var source=doc.Objects.FindId(Guid.Parse(old.SourceId));
        using var sourceAttrs=new ObjectAttributes{Name="OPL subdivided source",LayerIndex=source.Attributes.LayerIndex};
        sourceAttrs.SetUserString("CynoVel.PreparedFrom",old.SourceId);sourceAttrs.SetUserString("CynoVel.SourceGeometryStamp",SourceFreshness.Stamp(doc,source));
        // Records the index of the new vertex among the source's stored subdivision points, kept
        // sorted.
        var stored=SubdivisionPoints.Read(doc,source,oldMesh);stored.Add(oldCount);
        SubdivisionPoints.Write(doc,sourceAttrs,mesh,stored.Order().ToArray());
        var newSource=doc.Objects.AddMesh(mesh,sourceAttrs);if(newSource==Guid.Empty)throw new InvalidOperationException("Could not stage the new family source.");
        var group=Guid.NewGuid().ToString();var newIds=new List<Guid>();
        var allVertices=points.Select(p=>new P3(p.X,p.Y,p.Z)).ToArray();
        var crossings=LinkedCuts.Counts(split.Faces.ToArray());
        foreach(var item in outputs){
            // Each piece starts from the whole new source and is cut down to its own piece by
            // Subset below.
            var o=item.owner.Data;var d=LinkedPattern.Create(allVertices,split.Faces.ToArray(),newSource,doc.ModelUnitSystem);
            d.GroupId=group;d.CutPaths=paths;d.AllowanceWidthMm=o.AllowanceWidthMm;
            d.Marks=SplitPointEdit.RemapMarks(doc,oldMesh,mesh,o.Marks,split.FaceParents.ToArray(),null,false);
            d.GrainNeedsReview=o.GrainNeedsReview;
            // The grain line is kept only if its two source vertices still share an edge in the
            // new triangulation. If the split cut that edge, the grain is flagged for review
            // instead.
            if(o.GrainStart>=0){var start=o.VertexSources[o.GrainStart];var end=o.VertexSources[o.GrainEnd];if(crossings.ContainsKey(PatternCore.EdgeKey(start,end))){d.GrainStart=start;d.GrainEnd=end;}else d.GrainNeedsReview=true;}
            using var attrs=item.owner.Object.Attributes.Duplicate();
            // Boundary error and quadratic solver statistics describe the old geometry, so they
            // are removed.
            attrs.SetUserString("CynoVel.SourceId",newSource.ToString());attrs.DeleteUserString("CynoVel.BoundaryMaximumError");attrs.DeleteUserString("CynoVel.QuadraticSteps");attrs.DeleteUserString("CynoVel.QuadraticResidualImprovements");
            LinkedPattern.Write(attrs,LinkedPattern.Subset(d,item.piece));using var pieceMesh=LinkedPattern.MakeMesh(item.coords,item.piece.Triangles);
            var id=doc.Objects.AddMesh(pieceMesh,attrs);if(id==Guid.Empty)throw new InvalidOperationException("Could not stage a subdivided family piece.");
            LinkedPattern.Read(doc,doc.Objects.FindId(id));newIds.Add(id);
        }
        // FaceParents lets traced objects map old faces onto the new triangles. The replacement is
        // committed before the old objects are deleted.
        var remap=new LinkedTrace.SourceRemap{OldSourceId=old.SourceId,SourceId=newSource.ToString(),GroupId=group,FaceParents=split.FaceParents.ToArray()};
        using var replacement=LinkedTrace.PrepareReplacement(doc,oldIds,newIds,remap);
        replacement.Commit();
        foreach(var entry in family.Select(p=>p.Object).Concat(Derivatives(doc,oldIds)))
            if(!doc.Objects.Delete(entry,true,true))throw new InvalidOperationException("Could not stage removal of an old family object.");
    }
    /// <summary>
    /// For an edge split, the new vertex is inserted between any consecutive path vertices that
    /// form the split edge, in either direction. For example, path [3,7,9] with edge (7,3) becomes
    /// [3,new,7,9] before Canonical. An interior point lies on no existing edge, so the paths are
    /// returned unchanged.
    /// </summary>
    static int[][] RefinePaths(int[][] paths,PlaneSubdivision split){
        if(split.Intersections.Count==0)return paths;
        var edge=split.Intersections[0];
        return paths.Select(path=>{var result=new List<int>{path[0]};for(int i=1;i<path.Length;i++){if(PatternCore.EdgeKey(path[i-1],path[i])==PatternCore.EdgeKey(edge.A,edge.B))result.Add(edge.Vertex);result.Add(path[i]);}return LinkedCuts.Canonical(result.ToArray());}).ToArray();
    }
    /// <summary>
    /// Computes flat XY positions from the old piece mesh. Each corner is found by locating its
    /// source vertex within the parent face and taking the matching corner of the old flat
    /// triangle. The new vertex reuses T, or U and V, in flat space. A vertex reached from several
    /// faces must agree within 1e-9.
    /// </summary>
    static double[,] Coordinates(Entry owner,PatternPiece piece,PlaneSubdivision split){
        var result=new double[piece.Vertices.Length,2];var assigned=new bool[piece.Vertices.Length];var mesh=(Mesh)owner.Object.Geometry;
        for(int f=0;f<piece.Faces.Length;f++){
            var parent=split.FaceParents[piece.Faces[f]];var oldFace=owner.Data.Triangles[owner.LocalFaces[parent]];
            // Throws when the source vertex is not a corner of the parent face.
            Point3d At(int source){var i=Array.IndexOf(owner.Data.SourceFaces[parent],source);if(i<0)throw new ArgumentException("The split point left its source face.");return mesh.Vertices.Point3dAt(oldFace[i]);}
            for(int c=0;c<3;c++){
                int global=piece.Triangles[f][c];int v=piece.Vertices[global];Point3d p=Point3d.Origin;
                if(v<owner.Data.SourceVertices.Length)p=At(v);else if(split.Intersections.Count==1){var i=split.Intersections[0];p=At(i.A)*(1-i.T)+At(i.B)*i.T;}else{var i=split.InteriorPoints[0];p=At(i.A)*(1-i.U-i.V)+At(i.B)*i.U+At(i.C)*i.V;}
                if(assigned[global]&&(Math.Abs(result[global,0]-p.X)>1e-9||Math.Abs(result[global,1]-p.Y)>1e-9))throw new ArgumentException("The piece has inconsistent coordinates at the split point.");
                result[global,0]=p.X;result[global,1]=p.Y;assigned[global]=true;
            }
        }
        return result;
    }
}
