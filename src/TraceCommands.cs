/*
 * Runs the OPLTrace command and holds the data and geometry behind its associative traces. The
 * command first asks for a mesh (Create) or a curve (Check, Rebuild, Delete). Create then asks for
 * a guide curve and calls LinkedTrace.Create; the other actions go to LinkedTrace.Execute. MapLine
 * maps an open polyline from the source surface onto the flat pattern, one triangle per segment.
 * TraceGuide turns a curve into a polyline or a sampled planar Bezier guide, and TracePartition
 * splits guide segments where they cross triangles in a face scope. TraceDefinition and
 * TraceSegment are the JSON-serialised association, checked by version in Validate.
 */
using System.Text.Json.Serialization;

namespace CynoVel;

[System.Runtime.InteropServices.Guid("66a7856d-2a29-44e5-9191-3eb7ff9970ba")]
public sealed class TraceCommand : Rhino.Commands.Command
{
    public override string EnglishName => "OPLTrace";

    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
        using var go = new Rhino.Input.Custom.GetObject();
        go.SetCommandPrompt("Select the destination linked pattern");
        go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
        go.SubObjectSelect = false;

        // The index doubles as the mode: 0 is Create, and the other names go to
        // LinkedTrace.Execute as strings.
        var actions = new[] { "Create", "Check", "Rebuild", "Delete" };
        var action = 0;
        var actionOption = go.AddOptionList("Action", actions, action);
        // Default 0.05 with bounds 1e-6 to 1000, the same range TraceGuide.Read and
        // TraceDefinition.Validate accept.
        var toleranceOption = new Rhino.Input.Custom.OptionDouble(0.05, 1e-6, 1000.0);
        var toleranceOptionIndex = go.AddOptionDouble("ToleranceMm", ref toleranceOption);
        // Set only when the user touches ToleranceMm, so Check, Rebuild and Delete get null unless
        // a value was chosen on purpose.
        var overrideTolerance = false;
        Rhino.DocObjects.RhinoObject target;
        while (true)
        {
            var result = go.Get();
            if (result == Rhino.Input.GetResult.Option)
            {
                if (go.Option().Index == actionOption)
                {
                    action = go.Option().CurrentListOptionIndex;
                }

                if (go.Option().Index == toleranceOptionIndex)
                {
                    overrideTolerance = true;
                }

                // Create picks the pattern mesh and the other actions pick a trace curve, so the
                // filter and prompt are reset after every option change.
                go.GeometryFilter = action == 0 ? Rhino.DocObjects.ObjectType.Mesh : Rhino.DocObjects.ObjectType.Curve;
                go.SetCommandPrompt(action == 0
                    ? "Select the destination linked pattern"
                    : "Select an associative OPL trace");
                continue;
            }

            // Cancel, nothing picked, or any other result ends the command with the getter's own
            // result.
            if (result != Rhino.Input.GetResult.Object) return go.CommandResult();
            target = go.Object(0).Object();
            break;
        }

        try
        {
            // Non-Create actions need no second selection; the chosen curve goes straight to
            // Execute.
            if (action != 0)
            {
                return LinkedTrace.Execute(
                    doc,
                    target,
                    actions[action],
                    overrideTolerance ? toleranceOption.CurrentValue : null);
            }

            using var curveGo = new Rhino.Input.Custom.GetObject();
            curveGo.SetCommandPrompt("Select a polyline or planar curve on the source mesh; smooth curves use ToleranceMm");
            curveGo.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
            curveGo.SubObjectSelect = false;
            if (curveGo.Get() != Rhino.Input.GetResult.Object) return curveGo.CommandResult();

            // Create always passes the option's current value, the 0.05 default included, unlike
            // the Execute path.
            LinkedTrace.Create(doc, target, curveGo.Object(0).ObjectId, toleranceOption.CurrentValue);
            Rhino.RhinoApp.WriteLine("CynoVel added an associative reference curve. Use OPLTrace Action=Check/Rebuild after changes.");
            return Rhino.Commands.Result.Success;
        }
        catch (Exception ex)
        {
            // Any exception ends the command as Failure, with only its message printed.
            Rhino.RhinoApp.WriteLine("CynoVel: " + ex.Message);
            return Rhino.Commands.Result.Failure;
        }
    }

    /// <summary>
    /// Maps each segment of the guide polyline from the source mesh to the flat pattern mesh and
    /// joins the mapped segments into one polyline. Both ends of a segment must lie in one
    /// triangle. If several triangles hold both ends, for example along a shared edge, they must
    /// give the same flat points within the model's absolute tolerance.
    /// </summary>
    internal static Rhino.Geometry.Polyline MapLine(Rhino.RhinoDoc doc, Rhino.DocObjects.RhinoObject target,
        Rhino.Geometry.Curve? guide)
    {
        var data = LinkedPattern.Read(doc, target);
        using var source = CutCommand.ReadSource(doc, data, LinkedPattern.ParentPoints(data, doc));
        // A null guide makes the null-conditional give null, which is not true, so it throws like
        // a closed or short polyline.
        if (guide?.TryGetPolyline(out var polyline) != true || polyline.Count < 2 || polyline.IsClosed)
            throw new ArgumentException("Use an open 3D polyline.");
        var flat = ((Rhino.Geometry.Mesh)target.Geometry).Vertices.ToPoint3dArray();
        // xyz[k] is the source-mesh position for pattern vertex k, so a triangle's three indices
        // address both xyz and flat.
        var xyz = data.VertexSources.Select(i => source.Vertices.Point3dAt(i)).ToArray();
        var result = new Rhino.Geometry.Polyline();
        // Mapping uses the document's absolute tolerance, not ToleranceMm.
        var tolerance = doc.ModelAbsoluteTolerance;
        for (var s = 1; s < polyline.Count; s++)
        {
            if (polyline[s - 1].DistanceTo(polyline[s]) <= tolerance)
                throw new ArgumentException("Trace contains a collapsed segment.");
            var first = Rhino.Geometry.Point3d.Unset;
            var last = Rhino.Geometry.Point3d.Unset;
            foreach (var tri in data.Triangles)
            {
                if (Map(polyline[s - 1], tri, xyz, flat, tolerance, out var a)
                    && Map(polyline[s], tri, xyz, flat, tolerance, out var b))
                {
                    // Two triangles that both contain the segment must map it to the same flat
                    // ends; they differ when the triangles sit on opposite sides of a cut in the
                    // pattern.
                    if (first.IsValid && (a.DistanceTo(first) > tolerance || b.DistanceTo(last) > tolerance))
                        throw new ArgumentException("Trace is ambiguous across the cut.");
                    first = a; last = b;
                }
            }
            if (!first.IsValid)
                throw new ArgumentException("Each segment must lie in one triangle of this piece. Add a point where it crosses an edge.");
            // The first segment seeds the result, and every later segment must start where the
            // previous mapped segment ended.
            if (result.Count == 0) result.Add(first);
            else if (result[result.Count - 1].DistanceTo(first) > tolerance)
                throw new ArgumentException("Trace crosses a slit on the selected piece.");
            if (result[result.Count - 1].DistanceTo(last) <= tolerance)
                throw new ArgumentException("A mapped segment collapsed on the pattern.");
            result.Add(last);
        }
        return result;
    }
    /// <summary>
    /// Finds barycentric weights v, w of p in the source triangle and applies them to the flat
    /// triangle. Example: a=(0,0,0), b=(1,0,0), c=(0,1,0), p=(0.25,0.5,0) gives v=0.25 and w=0.5,
    /// so mapped = flat[a] + 0.25·(flat[b]−flat[a]) + 0.5·(flat[c]−flat[a]).
    /// </summary>
    private static bool Map(Rhino.Geometry.Point3d p, int[] face, Rhino.Geometry.Point3d[] xyz,
        Rhino.Geometry.Point3d[] flat, double tolerance, out Rhino.Geometry.Point3d mapped)
    {
        mapped = Rhino.Geometry.Point3d.Unset;
        int a = face[0], b = face[1], c = face[2];
        var ab = xyz[b] - xyz[a]; var ac = xyz[c] - xyz[a];
        var normal = Rhino.Geometry.Vector3d.CrossProduct(ab, ac);
        // A zero-area triangle has no usable normal and cannot contain p.
        if (normal.SquareLength <= 0) return false;
        var ap = p - xyz[a];
        // Vector3d times Vector3d is the dot product here, so each weight is a scalar triple
        // product divided by |normal|².
        var v = Rhino.Geometry.Vector3d.CrossProduct(ap, ac) * normal / normal.SquareLength;
        var w = Rhino.Geometry.Vector3d.CrossProduct(ab, ap) * normal / normal.SquareLength;
        // The 1e-10 slack accepts points on edges and corners; the distance test rejects points
        // off the triangle's plane by more than tolerance.
        if (v < -1e-10 || w < -1e-10 || v + w > 1.0 + 1e-10 || p.DistanceTo(xyz[a] + ab * v + ac * w) > tolerance)
            return false;
        mapped = flat[a] + (flat[b] - flat[a]) * v + (flat[c] - flat[a]) * w;
        return true;
    }
}

/// <summary>
/// Anchors one trace segment to pattern face Face with barycentric (U0,V0) at its start and (U1,V1)
/// at its end.
/// </summary>
internal sealed class TraceSegment
{
    [JsonRequired] public int Index = -1;
    [JsonRequired] public int Face = -1;
    // V3+ traces also retain the guide interval.
    public int GuideIndex = -1;
    public double T0;
    /// <summary>
    /// With T0 = 0 and T1 = 1 the default interval is a whole guide segment.
    /// </summary>
    public double T1 = 1.0;
    [JsonRequired] public double U0, V0, U1, V1;
    internal void Validate()
    {
        if (Index < 0 || Face < 0 || !Bary(U0, V0) || !Bary(U1, V1))
            throw new ArgumentException("Invalid trace anchor.");
    }
    /// <summary>
    /// Both weights must be finite and non-negative and sum to at most 1, with 1e-10 slack; NaN
    /// fails every comparison.
    /// </summary>
    private static bool Bary(double u, double v) => double.IsFinite(u) && double.IsFinite(v) && u >= -1e-10 && v >= -1e-10 && u + v <= 1 + 1e-10;
}

/// <summary>
/// Validation grows with Version: 1 checks only the three ids, 2 adds family, scope and anchors, 3
/// adds guide intervals, and 4 adds the sampled guide and bound.
/// </summary>
internal sealed class TraceDefinition
{
    [JsonRequired] public int Version = 4;
    [JsonRequired] public string TargetId = "";
    [JsonRequired] public string GuideId = "";
    [JsonRequired] public string SourceId = "";
    public string FamilyId = "";
    public string GroupId = "";
    public string[] TargetIds = [];
    public int[] Faces = [];
    public TraceSegment[] Segments = [];
    public double ApproximationMm = 0.05;
    public double MaximumBoundMm;
    public bool GuideClosed;
    public string GuideKind = "";
    public double[][] GuidePoints = [];
    public double[] GuideParameters = [];
    /// <summary>
    /// Accepts only a parseable, non-empty GUID.
    /// </summary>
    private static bool Id(string id) => Guid.TryParse(id, out var g) && g != Guid.Empty;
    internal void Validate()
    {
        if (Version < 1 || Version > 4 || !Id(TargetId) || !Id(GuideId) || !Id(SourceId))
            throw new ArgumentException("Invalid trace association.");
        if (Version == 1) return;
        // Target ids must be distinct and include TargetId; faces must be distinct and
        // non-negative; at least one segment is needed.
        if (!Id(FamilyId) || !Id(GroupId) || TargetIds is not { Length: >0 }
            || TargetIds.Any(id => !Id(id)) || TargetIds.Distinct().Count() != TargetIds.Length
            || !TargetIds.Contains(TargetId) || Faces is not { Length: >0 } || Faces.Any(f => f < 0)
            || Faces.Distinct().Count() != Faces.Length || Segments is not { Length: >0 })
            throw new ArgumentException("Invalid trace family or scope.");
        for (var i = 0; i < Segments.Length; i++)
        {
            var segment = Segments[i] ?? throw new ArgumentException("Missing trace anchor.");
            segment.Validate();
            if (Version >= 3)
            {
                // Requires 0 ≤ T0 < T1 ≤ 1, so an interval cannot be empty or reversed.
                if (segment.GuideIndex < 0 || !double.IsFinite(segment.T0)
                    || !double.IsFinite(segment.T1) || segment.T0 < 0 || segment.T1 > 1 || segment.T0 >= segment.T1)
                    throw new ArgumentException("Invalid trace guide interval.");
            }
            // Indices must run in steps of one, such as 4, 5, 6, though the first may be any value
            // Validate allows.
            if (!Faces.Contains(segment.Face) || (i > 0 && segment.Index != Segments[i - 1].Index + 1))
                throw new ArgumentException("Invalid trace anchor order or face scope.");
        }
        if (Version < 4) return;
        // Polyline guides carry no parameters and a zero bound. Bezier guides need one strictly
        // increasing parameter per point and at most 4097 points. A closed guide must repeat its
        // first point exactly, and each GuideIndex must name a segment between two stored points.
        if (!double.IsFinite(ApproximationMm) || ApproximationMm is < 1e-6 or > 1000
            || !double.IsFinite(MaximumBoundMm) || MaximumBoundMm < 0 || MaximumBoundMm > ApproximationMm
            || GuideKind is not ("Polyline" or "Bezier") || GuidePoints is not { Length: >=2 }
            || GuidePoints.Any(p => p is not { Length: 3 } || p.Any(v => !double.IsFinite(v)))
            || GuideParameters is null
            || (GuideKind == "Bezier" && (GuideParameters.Length != GuidePoints.Length
                || GuidePoints.Length > 4097 || GuideParameters.Any(v => !double.IsFinite(v))
                || GuideParameters.Zip(GuideParameters.Skip(1)).Any(pair => pair.First >= pair.Second)))
            || (GuideKind == "Polyline" && GuideParameters.Length != 0)
            || (GuideKind == "Polyline" && MaximumBoundMm != 0)
            || (GuideClosed && !GuidePoints[0].SequenceEqual(GuidePoints[^1]))
            || Segments.Any(s => s.GuideIndex >= GuidePoints.Length - 1))
            throw new ArgumentException("Invalid sampled trace guide or approximation bound.");
    }
}



internal sealed class TraceGuide
{
    internal P3[] Points;
    internal string Kind;
    internal bool Closed;
    internal Rhino.Geometry.Plane Plane;
    internal double[] Parameters = [];
    internal double MaximumBoundMm;
    /// <summary>
    /// Keeps a polyline-like curve exactly. Otherwise it splits the planar NURBS curve into
    /// rational Bezier spans and samples them within toleranceMm, converted to model units.
    /// </summary>
    internal static TraceGuide Read(Rhino.RhinoDoc doc, Rhino.Geometry.Curve curve, double toleranceMm, double geometryTolerance)
    {
        // NaN/∞ would serialize as JSON that Check/Rebuild later rejects.
        if (!double.IsFinite(toleranceMm) || toleranceMm is < 1e-6 or > 1000)
            throw new ArgumentException("ToleranceMm must be between 0.000001 and 1000.");
        if (curve.TryGetPolyline(out var polyline))
        {
            if (polyline.Count < 2) throw new ArgumentException("Empty guide polyline.");
            return new TraceGuide { Kind = "Polyline", Closed = polyline.IsClosed,
                Points = polyline.Select(p => new P3(p.X, p.Y, p.Z)).ToArray() };
        }
        // Smooth guides need standard units so that ToleranceMm can be scaled to model units.
        if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem))
            throw new ArgumentException("Smooth guides require standard length units.");
        if (!curve.TryGetPlane(out var plane, geometryTolerance))
            throw new ArgumentException("Smooth guide must be planar.");
        using var nurbs = curve.ToNurbsCurve();
        if (nurbs is null || !nurbs.IsValid) throw new ArgumentException("Could not read a NURBS guide.");
        var spans = new List<GuideBezierSpan>();
        // Span i covers knots [Order−2+i, Order−1+i]; spans of zero length from repeated knots are
        // skipped.
        for (var i = 0; i <= nurbs.Points.Count - nurbs.Order; i++)
        {
            var from = nurbs.Knots[nurbs.Order - 2 + i];
            var to = nurbs.Knots[nurbs.Order - 1 + i];
            if (to <= from) continue;
            using var bezierCurve = nurbs.ConvertSpanToBezier(i);
            if (bezierCurve is null) throw new ArgumentException("Could not extract a Bezier guide span.");
            using var bezier = bezierCurve.ToNurbsCurve();
            var controlPoints = bezier.Points.Select(p => new P3(p.Location.X, p.Location.Y, p.Location.Z)).ToArray();
            if (controlPoints.Any(p => Math.Abs(plane.DistanceTo(new Rhino.Geometry.Point3d(p.X, p.Y, p.Z))) > geometryTolerance))
                throw new ArgumentException("Smooth guide control points are not planar.");
            spans.Add(new GuideBezierSpan {
                Points = controlPoints,
                Weights = bezier.Points.Select(p => p.Weight).ToArray(), From = from, To = to });
        }
        // Millimetres to model units; in metres the scale is 0.001, so 0.05 mm becomes 0.00005 m.
        var toleranceScale = Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, doc.ModelUnitSystem);
        var approximation = GuideApproximation.Sample(spans, toleranceMm * toleranceScale, geometryTolerance);
        // Snapping the last sample onto the first makes the seam match exactly, which Validate's
        // SequenceEqual check requires.
        if (curve.IsClosed)
        {
            if ((approximation.Points[^1] - approximation.Points[0]).Length > geometryTolerance)
                throw new ArgumentException("Closed guide approximation has an open seam.");
            approximation.Points[^1] = approximation.Points[0];
        }
        return new TraceGuide { Kind = "Bezier", Closed = curve.IsClosed, Plane = plane,
            Points = approximation.Points, Parameters = approximation.Parameters,
            MaximumBoundMm = approximation.MaximumBound / toleranceScale };
    }

    /// <summary>
    /// Polyline guides accept any face. Bezier guides accept only faces whose unit normal is
    /// parallel to the guide plane in either direction and whose vertices all lie within tolerance
    /// of it.
    /// </summary>
    internal bool Allows(P3[] vertices, int[] face, double tolerance)
    {
        if (Kind == "Polyline") return true;
        var a = vertices[face[0]]; var ab = vertices[face[1]] - a;
        var ac = vertices[face[2]] - a; var normal = P3.Cross(ab, ac);
        // The negated comparison also rejects a NaN area.
        var area = normal.Length; if (!(area > 0)) return false;
        var planeNormal = Plane.Normal;
        if (Math.Abs(P3.Dot(normal, new P3(planeNormal.X, planeNormal.Y, planeNormal.Z))
            / area) < 1 - 1e-10) return false;
        return face.All(i => Math.Abs(Plane.DistanceTo(new Rhino.Geometry.Point3d(
            vertices[i].X, vertices[i].Y, vertices[i].Z))) <= tolerance);
    }
}

/// <summary>
/// One piece of guide segment GuideIndex, from parameter T0 to T1, with its end points.
/// </summary>
internal sealed class TraceSpan
{
    internal int Index, GuideIndex; internal double T0, T1;
    internal P3 From, To;
}

internal static class TracePartition
{
    /// <summary>
    /// Splits each guide segment at the places where it enters and leaves the scoped triangles that
    /// lie in its plane. Every resulting piece must sit inside at least one triangle, or the whole
    /// guide is rejected. Span indices run on across all guide segments.
    /// </summary>
    internal static List<TraceSpan> Build(P3[] vertices, int[][] faces, int[] scope, P3[] guide,
        double planeTolerance, double joinTolerance)
    {
        if (vertices is null || faces is null || scope is null || scope.Length == 0 || guide is null
            || guide.Length < 2 || !(planeTolerance > 0) || !(joinTolerance > 0)
            || !double.IsFinite(planeTolerance) || !double.IsFinite(joinTolerance)
            || guide.Any(p => !Finite(p)) || vertices.Any(p => !Finite(p))
            || scope.Distinct().Count() != scope.Length || scope.Any(i => i < 0 || i >= faces.Length))
            throw new ArgumentException("Invalid trace partition input.");
        var spans = new List<TraceSpan>();
        for (var anchor = 0; anchor + 1 < guide.Length; anchor++)
        {
            var current = guide[anchor]; var step = guide[anchor + 1] - current;
            var stepLength = step.Length;
            if (!(stepLength > joinTolerance)) throw new ArgumentException("Trace contains a collapsed segment.");
            // Join tolerance as a fraction of the segment; joinTolerance 0.01 and stepLength 2
            // give 0.005, floored at 4e-15.
            var epsilon = Math.Max(4e-15, joinTolerance / stepLength);
            var crossings = new List<(double Start, double End)>();
            foreach (var index in scope)
            {
                var face = faces[index];
                if (face is not { Length: 3 } || face.Any(v => v < 0 || v >= vertices.Length))
                    throw new ArgumentException("Invalid trace source triangle.");
                var a = vertices[face[0]];
                var ab = vertices[face[1]] - a;
                var ac = vertices[face[2]] - a;
                var normal = P3.Cross(ab, ac);
                var denominator = P3.Dot(normal, normal);
                if (!(denominator > 0)) throw new ArgumentException("Degenerate trace source triangle.");
                var startOffset = current - a;
                var endOffset = guide[anchor + 1] - a;
                var normalLength = Math.Sqrt(denominator);
                // A triangle counts only if both segment ends lie within planeTolerance of its
                // plane.
                if (Math.Abs(P3.Dot(startOffset, normal)) / normalLength > planeTolerance
                    || Math.Abs(P3.Dot(endOffset, normal)) / normalLength > planeTolerance) continue;
                // c0, c1 are the barycentric weights of the start and c2, c3 those of the end;
                // they change linearly along the segment, so clipping v, w and 1−v−w against zero
                // gives the part inside the triangle.
                var c0 = P3.Dot(P3.Cross(startOffset, ac), normal) / denominator;
                var c1 = P3.Dot(P3.Cross(ab, startOffset), normal) / denominator;
                var c2 = P3.Dot(P3.Cross(endOffset, ac), normal) / denominator;
                var c3 = P3.Dot(P3.Cross(ab, endOffset), normal) / denominator;
                var start = 0.0; var end = 1.0;
                if (Clip(c0, c2, ref start, ref end) && Clip(c1, c3, ref start, ref end)
                    && Clip(1 - c0 - c1, 1 - c2 - c3, ref start, ref end) && end - start > epsilon)
                    crossings.Add((Math.Max(0.0, start), Math.Min(1.0, end)));
            }
            var divisions = crossings.SelectMany(pair => new[] { pair.Start, pair.End })
                .Append(0.0).Append(1.0).OrderBy(t => t).ToArray();
            var localDivisions = new List<double> { 0.0 };
            // Drops breaks closer than epsilon to the previous kept break or to 1, so no sliver
            // spans are made.
            foreach (var division in divisions)
                if (division - localDivisions[^1] > epsilon && 1 - division > epsilon)
                    localDivisions.Add(division);
            localDivisions.Add(1.0);
            for (var i = 1; i < localDivisions.Count; i++)
            {
                var start = localDivisions[i - 1]; var end = localDivisions[i];
                var mid = (start + end) * .5;
                // Testing the midpoint checks that the whole piece is covered, since pieces do not
                // cross any interval end.
                if (!crossings.Any(pair => mid >= pair.Start - epsilon && mid <= pair.End + epsilon))
                    throw new ArgumentException("Trace guide leaves the source surface or associated face scope.");
                spans.Add(new TraceSpan { Index = spans.Count, GuideIndex = anchor, T0 = start,
                    T1 = end, From = current + step * start, To = current + step * end });
            }
        }
        return spans;
    }
    /// <summary>
    /// Narrows [first, last] to the part where start + t·(end − start) ≥ 0. Example: start −0.5 and
    /// end 0.5 give crossing 0.5, so first becomes at least 0.5. A near-constant function keeps the
    /// bounds and passes only if it is non-negative.
    /// </summary>
    private static bool Clip(double start, double end, ref double first, ref double last)
    {
        var delta = end - start;
        if (Math.Abs(delta) < 1e-14) return start >= -1e-10;
        var crossing = -start / delta;
        if (delta > 0) first = Math.Max(first, crossing);
        else last = Math.Min(last, crossing);
        return last >= first;
    }
    private static bool Finite(P3 p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
