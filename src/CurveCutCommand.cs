/*
 * Cuts a linked pattern mesh along an open polyline guide. The user picks the mesh and can choose
 * whether guide corners are matched against the pattern's own vertex positions or against
 * positions read from its source, and whether to subdivide. Without subdivision, Trace walks mesh
 * edges between the guide corners and passes the resulting vertex path to CutCommand.Apply. With
 * subdivision, the guide's crossings are inserted into the source faces and RefinedPlaneCut
 * applies the resulting fragments. Any exception is printed to the command line and ends the
 * command with Failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace CynoVel
{
    [System.Runtime.InteropServices.Guid("7dce0e38-e407-4c7f-9dca-42c10875fdea")]
    public sealed class CurveCutCommand : Command
    {
        public override string EnglishName => "OPLCurveCut";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var text = PanelText.ForPlugin();
            using var pattern = new GetObject();
            pattern.SetCommandPrompt(text.Get("cut.pickPattern"));
            pattern.GeometryFilter = ObjectType.Mesh;
            pattern.SubObjectSelect = false;
            // Keeps the Space option's index so the loop can tell it apart from the Subdivide
            // toggle. List index 1 means Source.
            int spaceOption = pattern.AddOptionList("Space", new[] { "Pattern", "Source" }, 0);
            bool sourceGuide = false;
            OptionToggle subdivide = new OptionToggle(false, "No", "Yes");
            pattern.AddOptionToggle("Subdivide", ref subdivide);
            GetResult patternResult;
            // Each option click runs Get again. The toggle updates itself through its ref, while
            // the list choice is read here.
            do
            {
                patternResult = pattern.Get();
                if (patternResult == GetResult.Option && pattern.Option().Index == spaceOption)
                    sourceGuide = pattern.Option().CurrentListOptionIndex == 1;
            } while (patternResult == GetResult.Option);
            if (patternResult != GetResult.Object) return pattern.CommandResult();
            RhinoObject patternObject = pattern.Object(0).Object();
            try
            {
                LinkedPatternData data = LinkedPattern.Read(doc, patternObject);
                var vertices = ((Mesh)patternObject.Geometry).Vertices.ToPoint3dArray();
                if (sourceGuide)
                {
                    using var source = CutCommand.ReadSource(doc, data, LinkedPattern.ParentPoints(data, doc));
                    // Vertex i takes the source position at VertexSources[i], so indices still
                    // line up with the pattern's triangles.
                    vertices = data.VertexSources.Select(v => source.Vertices.Point3dAt(v)).ToArray();
                }
                using var guideGet = new GetObject();
                guideGet.SetCommandPrompt(text.Get(subdivide.CurrentValue ? "cut.guideOnMesh" :
                    sourceGuide ? "cut.guideOnSource" : "cut.guideOnPattern"));
                guideGet.GeometryFilter = ObjectType.Curve;
                guideGet.SubObjectSelect = false;
                if (guideGet.Get() != GetResult.Object) return guideGet.CommandResult();
                var guideCurve = guideGet.Object(0).Curve();
                // The guide must convert to a polyline and stay open, so a smooth curve or a
                // closed polyline is rejected.
                if (guideCurve == null || !guideCurve.TryGetPolyline(out var guide) || guide.IsClosed)
                    throw new ArgumentException(text.Get("cut.openGuide"));
                if (subdivide.CurrentValue)
                {
                    using var source = CutCommand.ReadSource(doc, data, LinkedPattern.ParentPoints(data, doc));
                    RefinedPlaneCut.RequireComplete(patternObject, source, data);
                    var canonical = new Point3d[vertices.Length];
                    // Lays the positions out by source vertex index so they can be used together
                    // with SourceFaces.
                    for (int i = 0; i < vertices.Length; i++) canonical[data.VertexSources[i]] = vertices[i];
                    var curvePoints = GuideCrossings.Insert(canonical, data.SourceFaces, guide, doc.ModelAbsoluteTolerance);
                    var fragments = CurveSubdivision.Split(canonical, data.SourceFaces, curvePoints, doc.ModelAbsoluteTolerance);
                    return RefinedPlaneCut.ApplySubdivision(doc, patternObject, source, data, fragments, false);
                }
                var boundary = Trace(vertices, data.Triangles, guide, doc.ModelAbsoluteTolerance);
                return CutCommand.Apply(doc, patternObject, data, boundary);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("CynoVel: " + ex.Message);
                return Result.Failure;
            }
        }

        /// <summary>
        /// Returns the vertex indices along mesh edges from the first guide corner to the last.
        /// Each segment is walked one step at a time by taking the single neighbour that lies on
        /// the segment within tolerance and further along it than the current vertex.
        /// </summary>
        private static int[] Trace(Point3d[] vertices, int[][] faces, Polyline guide, double tolerance)
        {
            // Builds undirected adjacency from the three edges of each triangle; the sets drop
            // edges shared by two faces.
            var neighbors = vertices.Select(_ => new HashSet<int>()).ToArray();
            foreach (var face in faces)
                for (int i = 0; i < 3; i++)
                {
                    int a = face[i], b = face[(i + 1) % 3];
                    neighbors[a].Add(b); neighbors[b].Add(a);
                }
            // Linear search over all vertices. No match and more than one match both throw.
            int FindVertex(Point3d point)
            {
                int found = -1;
                for (int i = 0; i < vertices.Length; i++)
                    if (vertices[i].DistanceTo(point) <= tolerance)
                    {
                        if (found >= 0) throw new ArgumentException("Ambiguous guide vertex; choose a unique vertex on the pattern.");
                        found = i;
                    }
                if (found < 0) throw new ArgumentException("Each guide corner must coincide with a vertex on the selected piece.");
                return found;
            }
            int start = FindVertex(guide[0]);
            var result = new List<int> { start };
            for (int segment = 1; segment < guide.Count; segment++)
            {
                int end = FindVertex(guide[segment]);
                Point3d a = guide[segment - 1], b = guide[segment];
                var line = new Line(a, b);
                // t is the current vertex's parameter along the segment, 0 at a and 1 at b. dt is
                // the tolerance expressed as a parameter: tolerance 0.01 on a 10-unit segment
                // gives 0.001, so the end vertex may sit slightly past b.
                double t = line.ClosestParameter(vertices[start]);
                double dt = tolerance / (b - a).Length;
                // start == end means two consecutive corners matched the same vertex.
                if (start == end || (b - a).Length <= tolerance)
                    throw new ArgumentException("Guide contains a zero-length or collapsed segment.");
                while (start != end)
                {
                    int next = -1; double nextT = 0;
                    foreach (int candidate in neighbors[start])
                    {
                        Point3d p = vertices[candidate]; double candidateT = line.ClosestParameter(p);
                        // A candidate must advance past t, stay within 1 + dt, and lie within
                        // tolerance of the line.
                        if (candidateT <= t || candidateT > 1.0 + dt || p.DistanceTo(line.PointAt(candidateT)) > tolerance) continue;
                        // When two neighbours qualify, the step is rejected instead of choosing
                        // one.
                        if (next >= 0) throw new ArgumentException("Guide follows more than one mesh edge at a vertex.");
                        next = candidate; nextT = candidateT;
                    }
                    if (next < 0) throw new ArgumentException("Guide leaves existing mesh edges; crossing triangle interiors is unsupported.");
                    // This check runs across all segments. Because t also grows strictly within a
                    // segment, the walk can take no more steps than there are vertices.
                    if (result.Contains(next)) throw new ArgumentException("Guide repeats a mesh vertex.");
                    result.Add(next); start = next; t = nextT;
                }
            }
            return result.ToArray();
        }
    }
}
