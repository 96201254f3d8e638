/*
 * Holds the inputs for automatic seam calculation and the geometry prepared from them. Validate
 * compares the stored stamps and tolerance with the live document, so that preparation made before
 * a change is rejected.
 */
using Rhino.Geometry;
using Rhino;

namespace CynoVel;

internal sealed record AutoSeamInput(Guid Anchor,Guid Source,string GeometryStamp,
P3[] Points,int[][] Faces,double SampledReductionMm){
/// <summary>
/// A mesh is needed only when the anchor object is not itself the source.
/// </summary>
internal bool NeedsMesh=>Anchor!=Source;
internal bool CanRefine{get;init;}=true;
internal bool RefineSeams{get;init;}=true;
internal string BrepJson{get;init;}
internal bool HasGeometricFamily{get;init;}
}

internal sealed record AutoSeamPreparation(Guid Anchor,
Guid PreparedId,string GeometryStamp,string PreparedStamp,GeometryBase Geometry,
Mesh? PreparedMesh,bool CanRefine,double DocumentTolerance):IDisposable{
internal void Validate(RhinoDoc doc){
var root=doc.Objects.FindId(Anchor);
// An empty PreparedId means there is no separate prepared object, so its freshness and stamp
// checks are skipped.
var prepared=PreparedId==Guid.Empty?null:doc.Objects.FindId(PreparedId);
if(doc.ModelAbsoluteTolerance!=DocumentTolerance||
!SourceFreshness.Current(doc,root)||GeometryStamp!=SourceFreshness.Stamp(doc,root)||
(PreparedId!=Guid.Empty&&(!SourceFreshness.Current(doc,prepared)||
PreparedStamp!=SourceFreshness.Stamp(doc,prepared))))
throw new SourceCheckException("calculation.stale",
"The source changed during preparation. Reopen automatic seams to continue.");
}
public void Dispose(){PreparedMesh?.Dispose();Geometry.Dispose();}
}
