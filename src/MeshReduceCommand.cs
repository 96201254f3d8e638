/*
 * Asks for one open mesh and, only if every check passes, adds a reduced copy next to it; the
 * source mesh is only read. A duplicate is prepared and checked, then a second duplicate is
 * reduced toward the vertex target with every boundary vertex locked. The reduced mesh is compared
 * with the prepared one on boundary sequence, single oriented open manifold, Euler characteristic
 * and a two-way sampled distance in millimetres. The new object carries user strings that link it
 * to the source id, a freshness stamp and the measured deviation.
 */
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel;

[System.Runtime.InteropServices.Guid("4fa8fb3b-955e-474c-b70f-cd0a2634b01a")]
public sealed class MeshReduceCommand : Command
{
 public override string EnglishName => "OPLMeshReduce";

 /// <summary>
 /// True only for a valid mesh that is one connected piece, manifold, oriented and open, meaning it
 /// has a boundary.
 /// </summary>
 static bool SingleOpenManifold(Mesh mesh) =>
  mesh.IsValid && mesh.DisjointMeshCount == 1 && mesh.IsManifold(true, out var oriented, out var open) && oriented && open;
 /// <summary>
 /// V − E + F over topology vertices and edges; for example, a single triangle gives 3 − 3 + 1 = 1.
 /// </summary>
 static int Euler(Mesh mesh) => mesh.TopologyVertices.Count - mesh.TopologyEdges.Count + mesh.Faces.Count;
 /// <summary>
 /// Writes the message with a fixed suffix and returns Failure, so each check can exit in one
 /// expression.
 /// </summary>
 static Result Reject(string message) { RhinoApp.WriteLine(message + " No copy was created."); return Result.Failure; }

 /// <summary>
 /// Largest distance from sample points on `from` to the closest point on `to`. It samples each
 /// vertex, and for each face the three edge midpoints of A, B, C and their centroid. A quad's D
 /// corner is sampled only as a vertex.
 /// </summary>
 internal static double SampledDistance(Mesh from, Mesh to)
 {
  var points = from.Vertices.ToPoint3dArray(); double maximum = 0;
  // A null closest point counts as infinite distance, and once the maximum is infinite it stays
  // infinite.
  void Measure(Point3d point) { var closest = to.ClosestMeshPoint(point, 0); double distance = closest is null ? double.PositiveInfinity : point.DistanceTo(closest.Point); maximum = double.IsFinite(distance) ? Math.Max(maximum, distance) : double.PositiveInfinity; }
  foreach (var point in points) Measure(point);
  foreach (var face in from.Faces)
  {
   var a = points[face.A]; var b = points[face.B]; var c = points[face.C];
   // The last point is a + ((b − a) + (c − a)) / 3, which equals (a + b + c) / 3.
   Measure(a + (b - a) * 0.5); Measure(b + (c - b) * 0.5); Measure(c + (a - c) * 0.5); Measure(a + (b - a + (c - a)) / 3.0);
  }
  return maximum;
 }

 protected override Result RunCommand(RhinoDoc doc, RunMode mode)
 {
  using var getObject = new GetObject();
  getObject.SetCommandPrompt("Select one open source mesh to simplify");
  getObject.GeometryFilter = ObjectType.Mesh;
  getObject.SubObjectSelect = false;
  // Default 1500, allowed range 3 to 1500, so the target can never exceed 1500.
  var target = new OptionInteger(1500, 3, 1500);
  var deviation = new OptionDouble(0.1, 0, double.MaxValue);
  getObject.AddOptionInteger("TargetVertices", ref target);
  getObject.AddOptionDouble("MaxDeviationMm", ref deviation);
  GetResult result;
  // Choosing an option prompts again, until an object is picked or the prompt ends another way.
  do result = getObject.Get(); while (result == GetResult.Option);
  if (result != GetResult.Object) return getObject.CommandResult();

  var objectReference = getObject.Object(0);
  var rhinoObject = objectReference.Object();
  if (!string.IsNullOrEmpty(rhinoObject.Attributes.GetUserString("CynoVel.PatternData")))
   return Reject("Select the source mesh instead of a linked pattern.");
  if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem)) return Reject("Reduction requires standard document units.");
  // Converts millimetres to model units; 0.1 mm in a metres document gives 0.0001.
  double maximumDeviation = deviation.CurrentValue * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
  if (!double.IsFinite(maximumDeviation) || maximumDeviation <= 0) return Reject("MaxDeviationMm must be positive and finite.");
  var mesh = objectReference.Mesh();
  if (!MeshCheckCommand.ValidInput(mesh)) return Reject("Invalid input mesh.");
  // The boundary is captured before Prepare, so a preparation that alters the boundary fails the
  // comparison below.
  var beforeBoundary = MeshPrepareCommand.Boundary(mesh);
  using var prepared = mesh.DuplicateMesh();
  MeshCheckCommand.Prepare(prepared);
  if (!beforeBoundary.SequenceEqual(MeshPrepareCommand.Boundary(prepared)) || !SingleOpenManifold(prepared))
   return Reject("Select a single oriented open manifold with a preserved boundary.");
  if (prepared.Vertices.Count <= target.CurrentValue) return Reject("The prepared mesh is already within TargetVertices.");
  // Every naked vertex is locked so Reduce keeps the boundary, which means their count alone must
  // fit within the target.
  var locked = prepared.GetNakedEdgePointStatus().Select((naked, index) => (naked, index)).Where(v => v.naked)
   .Select(v => new ComponentIndex(ComponentIndexType.MeshVertex, v.index)).ToArray();
  if (locked.Length > target.CurrentValue) return Reject("The fixed boundary alone exceeds TargetVertices.");
  // This assumes each removed vertex removes about two faces, as in a triangle mesh. For example,
  // 2000 vertices and 3900 faces with a target of 1500 gives 3900 − 2·500 = 2900.
  int desiredFaces = prepared.Faces.Count - 2 * (prepared.Vertices.Count - target.CurrentValue);
  if (desiredFaces < 1) return Reject("TargetVertices is too small for this topology.");
  using var reduced = prepared.DuplicateMesh();
  var parameters = new ReduceMeshParameters
  {
   DesiredPolygonCount = desiredFaces,
   LockedComponents = locked,
   AllowDistortion = true,
   Accuracy = 10,
   NormalizeMeshSize = false
  };
  if (!reduced.Reduce(parameters, false)) return Reject("Rhino could not reduce the mesh. " + parameters.Error);
  // The reduced mesh is prepared again, then checked, because the requested face count does not
  // guarantee the vertex target.
  MeshCheckCommand.Prepare(reduced);
  if (reduced.Vertices.Count > target.CurrentValue) return Reject("Reduction did not reach TargetVertices with the boundary fixed.");
  if (!SingleOpenManifold(reduced) || Euler(prepared) != Euler(reduced) ||
      !beforeBoundary.SequenceEqual(MeshPrepareCommand.Boundary(reduced)))
   return Reject("Reduction changed the boundary or topology.");
  // CheckPrepared is given the prepared counts; a false result ends the command without a Reject
  // message.
  if (!MeshCheckCommand.CheckPrepared(reduced, prepared.Vertices.Count, prepared.Faces.Count)) return Result.Failure;
  // Both directions are measured, so a gap on either mesh counts as deviation.
  double sampled = Math.Max(SampledDistance(prepared, reduced), SampledDistance(reduced, prepared));
  double sampledMm = sampled * RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
  string sampledText = sampledMm.ToString("G9", CultureInfo.InvariantCulture);
  if (sampled > maximumDeviation) return Reject($"Sampled surface deviation {sampledText} mm exceeds MaxDeviationMm.");
  var attributes = new ObjectAttributes
  {
   Name = string.IsNullOrEmpty(rhinoObject.Name) ? "OPL reduced mesh" : rhinoObject.Name + " (OPL reduced)",
   LayerIndex = rhinoObject.Attributes.LayerIndex
  };
  attributes.SetUserString("CynoVel.PreparedFrom", rhinoObject.Id.ToString());
  attributes.SetUserString("CynoVel.SourceGeometryStamp", SourceFreshness.Stamp(doc, rhinoObject));
  attributes.SetUserString("CynoVel.SampledDeviationMm",
   sampledMm.ToString("R", CultureInfo.InvariantCulture));
  // Guid.Empty means the add failed.
  if (doc.Objects.AddMesh(reduced, attributes) == Guid.Empty) return Result.Failure;
  RhinoApp.WriteLine($"Reduced to {reduced.Vertices.Count} vertices; sampled deviation {sampledText} mm; boundary preserved.");
  doc.Views.Redraw();
  return Result.Success;
 }
}
