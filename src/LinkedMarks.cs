/*
 * Builds, checks and commits annotation objects (text tags, notch lines and grain lines) for flat
 * linked pattern mesh pieces in a Rhino document. Update renders each piece's marks into pending
 * geometry and attributes, prepares replacement cutting contours when V-notches are involved, and
 * hands everything to Commit, which changes contours, adds annotations, saves piece data and
 * deletes obsolete annotations, undoing the applied steps if any one fails. Each annotation stores
 * user strings under Prefix naming its pattern piece, role, member index, count, fingerprints and
 * definition. Check compares those strings with the current document to label each annotation
 * STALE or Current and to count pieces left without annotations.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace CynoVel;

internal static class LinkedMarks
{
    /// <summary>
    /// Keys are formed by plain concatenation with no separator, so Prefix + "PatternId" gives
    /// "CynoVel.MarkPatternId".
    /// </summary>
    internal const string Prefix = "CynoVel.Mark";
    /// <summary>
    /// Set by Check and reset at the start of each call: the first counts annotations re-evaluated
    /// after a stale first result, the second counts those that passed on that re-read.
    /// </summary>
    internal static int LastReadRetries, LastStableOnRetry;
    internal static string Json(object value) => PatternJson.Write(value);
    /// <summary>
    /// Serializes, in a fixed order, the five data fields that shape the annotations; the string is
    /// stored on every annotation and later tested by DefinitionMatches.
    /// </summary>
    internal static string Definition(LinkedPatternData data) =>
        Json(new object[] { data.Marks, data.GrainStart, data.GrainEnd, data.GrainNeedsReview, data.AllowanceWidthMm });

    /// <summary>
    /// Compares a saved definition with the same five fields that Definition writes, passed in the
    /// same order.
    /// </summary>
    internal static bool DefinitionMatches(string saved, LinkedPatternData data) =>
        PatternJson.DefinitionMatches(saved, data.Marks, data.GrainStart, data.GrainEnd, data.GrainNeedsReview, data.AllowanceWidthMm);

    /// <summary>
    /// Records geometry as plain numbers. Text gives its string, height, plane origin as a single
    /// point and six axis components. A curve gives its polyline vertices and closed flag. Anything
    /// else, including a curve with no polyline form such as an arc, gives null.
    /// </summary>
    internal static MarkGeometryState Capture(GeometryBase geometry)
    {
        if (geometry is TextEntity text)
        {
            Plane plane = text.Plane;
            return new MarkGeometryState
            {
                Text = text.PlainTextWithFields,
                Height = text.TextHeight,
                Points = new[] { new[] { plane.OriginX, plane.OriginY, plane.OriginZ } },
                Axes = new[] { plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z, plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z }
            };
        }
        if (geometry is not Curve curve || !curve.TryGetPolyline(out Polyline path)) return null;
        double[][] points = new double[path.Count][];
        for (int i = 0; i < points.Length; i++) points[i] = new[] { path[i].X, path[i].Y, path[i].Z };
        return new MarkGeometryState { Points = points, Closed = path.IsClosed };
    }

    /// <summary>
    /// Tells whether an annotation's geometry is unchanged since it was written. Objects carrying
    /// GeometryData are compared numerically; objects without it fall back to a stored fingerprint
    /// string.
    /// </summary>
    internal static bool GeometryMatches(RhinoDoc doc, RhinoObject obj)
    {
        string data = obj.Attributes.GetUserString(Prefix + "GeometryData");
        if (string.IsNullOrEmpty(data))
        {
            // Legacy path: the stored fingerprint must equal either the current SHA-256
            // fingerprint or, for text only, the legacy text fingerprint. Add always writes
            // GeometryData, so this branch is reached only by objects lacking it.
            string legacyFingerprint = obj.Attributes.GetUserString(Prefix + "GeometryFingerprint");
            GeometryBase geometry = obj.Geometry; MarkGeometryState captured = Capture(geometry);
            return legacyFingerprint == Fingerprint(doc, geometry)
                || captured is { Text: { } } && legacyFingerprint == PatternJson.LegacyTextFingerprint((int)doc.ModelUnitSystem, captured);
        }
        // Non-standard units make every stored-data annotation fail the comparison, so Check marks
        // it stale.
        if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem)) return false;
        try
        {
            MarkGeometryState expected = PatternJson.Read<MarkGeometryState>(data);
            // Tolerance is 1e-9 mm expressed in model units; in a metre document UnitScale gives
            // 0.001, so the tolerance becomes 1e-12.
            double tolerance = 1e-9 * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return MarkGeometryState.Equivalent(expected, Capture(obj.Geometry), tolerance);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns every normal, hidden or locked object that carries a non-empty pattern id string; in
    /// this file that means every annotation object.
    /// </summary>
    internal static List<RhinoObject> Objects(RhinoDoc doc)
    {
        var result = new List<RhinoObject>();
        var settings = new ObjectEnumeratorSettings { NormalObjects = true, HiddenObjects = true, LockedObjects = true };
        foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            if (!string.IsNullOrEmpty(obj.Attributes.GetUserString(Prefix + "PatternId"))) result.Add(obj);
        return result;
    }

    /// <summary>
    /// Pairs a pattern mesh object with its parsed data. Gather builds these and Update consumes
    /// them.
    /// </summary>
    internal sealed class Piece
    {
        internal RhinoObject Object;
        internal LinkedPatternData Data;
    }

    /// <summary>
    /// Collects mesh pieces whose source id and group id equal those of the selected object. It
    /// throws before anything is changed if a matching piece is locked or referenced, or if two
    /// pieces claim the same source face.
    /// </summary>
    internal static List<Piece> Gather(RhinoDoc doc, RhinoObject selected)
    {
        LinkedPatternData anchor = LinkedPattern.Read(doc, selected);
        var pieces = new List<Piece>();
        var sources = new HashSet<int>();
        var settings = new ObjectEnumeratorSettings { NormalObjects = true, HiddenObjects = true, LockedObjects = true };
        foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
        {
            // The cheap user-string tests run before the full LinkedPattern.Read.
            if (obj.Geometry is not Mesh || string.IsNullOrEmpty(obj.Attributes.GetUserString("CynoVel.PatternData"))
                || obj.Attributes.GetUserString("CynoVel.SourceId") != anchor.SourceId) continue;
            LinkedPatternData data = LinkedPattern.Read(doc, obj);
            if (data.GroupId != anchor.GroupId || data.SourceId != anchor.SourceId) continue;
            LinkedCuts.RequireSameSource(anchor, data);
            if (obj.IsLocked || obj.IsReference)
                throw new ArgumentException("A linked piece is locked or referenced; annotations were not changed");
            // Each source face may belong to one piece only; if two copies both list face 7, the
            // second Add returns false and the whole gather fails.
            foreach (int source in data.FaceSources)
                if (!sources.Add(source)) throw new ArgumentException("Ambiguous copied pieces share source faces; use an unambiguous linked set");
            pieces.Add(new Piece { Object = obj, Data = data });
        }
        return pieces;
    }

    /// <summary>
    /// Merges the marks of several pieces by Id. Identical duplicates collapse into one, while
    /// marks whose JSON differs under the same Id throw. Null mark arrays count as empty, and the
    /// result is sorted by Id with the default string comparer.
    /// </summary>
    internal static PatternMark[] Union(IEnumerable<LinkedPatternData> pieces)
    {
        var map = new SortedDictionary<string, PatternMark>();
        foreach (LinkedPatternData piece in pieces)
            foreach (PatternMark mark in piece.Marks ?? [])
            {
                if (map.TryGetValue(mark.Id, out PatternMark old) && Json(old) != Json(mark))
                    throw new ArgumentException("Conflicting linked annotation definitions; restore one consistent set");
                map[mark.Id] = mark;
            }
        return new List<PatternMark>(map.Values).ToArray();
    }

    /// <summary>
    /// Returns an array indexed [vertex, 0 for X or 1 for Y]. It throws if any vertex lies farther
    /// from Z = 0 than the model tolerance, so all later annotation maths can assume a flat piece.
    /// </summary>
    internal static double[,] XY(RhinoDoc doc, Mesh mesh)
    {
        var vertices = new double[mesh.Vertices.Count, 2];
        for (int v = 0; v < mesh.Vertices.Count; v++)
        {
            Point3d point = mesh.Vertices.Point3dAt(v);
            if (Math.Abs(point.Z) > doc.ModelAbsoluteTolerance) throw new ArgumentException("Annotations require patterns in World XY");
            vertices[v, 0] = point.X;
            vertices[v, 1] = point.Y;
        }
        return vertices;
    }

    /// <summary>
    /// A "Piece" mark is visible when its face is one of this piece's face sources. Any other mark
    /// is visible when at least one boundary between its A and B exists on this piece. Render uses
    /// this to skip marks, and Check uses it to count pieces that should have annotations.
    /// </summary>
    internal static bool Visible(LinkedPatternData data, PatternMark mark) =>
        mark.Kind == "Piece"
            ? Array.IndexOf(data.FaceSources, mark.Face) >= 0
            : PatternMarks.Boundaries(data.Triangles, data.VertexSources, mark.A, mark.B).Count > 0;

    /// <summary>
    /// Non-text geometry is delegated to LinkedOutline.Fingerprint. Text is serialized with the
    /// unit system, string, height and plane, then hashed with SHA-256 and Base64-encoded, so
    /// identical text under a different unit system gives a different fingerprint.
    /// </summary>
    internal static string Fingerprint(RhinoDoc doc, GeometryBase geometry)
    {
        if (geometry is not TextEntity text) return LinkedOutline.Fingerprint(doc, geometry);
        Plane plane = text.Plane;
        string data = Json(new object[] {
            (int)doc.ModelUnitSystem, text.PlainTextWithFields, text.TextHeight,
            plane.OriginX, plane.OriginY, plane.OriginZ,
            plane.XAxis.X, plane.XAxis.Y, plane.XAxis.Z, plane.YAxis.X, plane.YAxis.Y, plane.YAxis.Z });
        using SHA256 hash = SHA256.Create();
        return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(data)));
    }

    /// <summary>
    /// Rewrites the status string, name and colour on a duplicate of the attributes; a stale
    /// "Notch" becomes "CynoVel Notch STALE" in dark orange. A failed modify is only logged.
    /// </summary>
    private static void Status(RhinoDoc doc, RhinoObject obj, bool stale)
    {
        ObjectAttributes attr = obj.Attributes.Duplicate();
        attr.SetUserString(Prefix + "Status", stale ? "STALE" : "Current");
        attr.Name = "CynoVel " + attr.GetUserString(Prefix + "Role") + (stale ? " STALE" : " Current");
        attr.ColorSource = ObjectColorSource.ColorFromObject;
        attr.ObjectColor = stale ? System.Drawing.Color.DarkOrange : System.Drawing.Color.ForestGreen;
        if (!doc.Objects.ModifyAttributes(obj.Id, attr, true))
            RhinoApp.WriteLine("CynoVel: could not label annotation {0}; run OPLMarks Action=Check", obj.Id);
    }

    /// <summary>
    /// Matches annotations by the string form of each Guid, which is the same form Add writes with
    /// Guid.ToString().
    /// </summary>
    internal static void Invalidate(RhinoDoc doc, IEnumerable<Guid> patterns)
    {
        var ids = new HashSet<string>(); foreach (Guid id in patterns) ids.Add(id.ToString()); int count = 0;
        foreach (RhinoObject obj in Objects(doc)) if (ids.Contains(obj.Attributes.GetUserString(Prefix + "PatternId"))) { Status(doc, obj, true); count++; }
        if (count > 0) RhinoApp.WriteLine(PanelText.ForPlugin().Get("cut.staleMarks", count, "OPLMarks"));
    }

    /// <summary>
    /// Runs in passes: it first counts annotations per pattern and finds duplicate member indexes,
    /// then evaluates each annotation, then scans pieces for missing annotations. Only after all of
    /// that does it write the collected statuses, looking each object up by id again.
    /// </summary>
    internal static void Check(RhinoDoc doc)
    {
        // Used only for the piece scan that counts orphans.
        ObjectEnumeratorSettings settings = new()
        { NormalObjects = true, HiddenObjects = true, LockedObjects = true };
        List<RhinoObject> marks = Objects(doc);
        var countByPattern = new Dictionary<string, int>();
        var seen = new HashSet<string>(); var duplicatePattern = new HashSet<string>();
        foreach (RhinoObject obj in marks)
        {
            ObjectAttributes attr = obj.Attributes; string pattern = attr.GetUserString(Prefix + "PatternId");
            if (!countByPattern.ContainsKey(pattern)) countByPattern[pattern] = 0;
            ++countByPattern[pattern];
            // If two annotations of pattern P both carry Member "0", P joins duplicatePattern and
            // every annotation of P is judged stale.
            if (!seen.Add(pattern + "/" + attr.GetUserString(Prefix + "Member"))) duplicatePattern.Add(pattern);
        }
        int stale = 0, orphan = 0;
        LastReadRetries = LastStableOnRetry = 0;
        var pendingStatus = new List<Tuple<Guid, bool>>();
        Func<RhinoObject, bool> compute = candidate =>
        {
            if (candidate == null) return false;
            ObjectAttributes attr = candidate.Attributes;
            string pattern = attr.GetUserString(Prefix + "PatternId");
            Guid patternId; RhinoObject patternObject = Guid.TryParse(pattern, out patternId) ? doc.Objects.FindId(patternId) : null;
            // Count is compared as an invariant string. If Update wrote "3" and the user later
            // deleted one annotation, countByPattern gives 2, so all remaining annotations of that
            // pattern become stale.
            bool newStale = duplicatePattern.Contains(pattern) || patternObject == null || !(patternObject.Geometry is Mesh)
                || attr.GetUserString(Prefix + "PatternFingerprint") != LinkedOutline.Fingerprint(doc, patternObject.Geometry)
                || !GeometryMatches(doc, candidate)
                || attr.GetUserString(Prefix + "Count") != countByPattern[pattern].ToString(CultureInfo.InvariantCulture);
            // The definition test sits in its own try because reading the pattern data may throw,
            // and any exception counts as stale. The null test short-circuits so Read is never
            // given a null object.
            try { newStale |= patternObject == null || !DefinitionMatches(attr.GetUserString(Prefix + "Definition"), LinkedPattern.Read(doc, patternObject)); }
            catch (Exception) { newStale = true; }
            return !newStale;
        };
        foreach (RhinoObject obj in marks)
        {
            bool newStale = !compute(obj);
            // Re-read once before committing a stale status.
            if (newStale)
            {
                ++LastReadRetries;
                // The object is fetched again by id; if it is gone, FindId gives null and compute
                // returns false, so it stays stale.
                newStale = !compute(doc.Objects.FindId(obj.Id));
                if (!newStale) ++LastStableOnRetry;
            }
            if (newStale) stale++;
            pendingStatus.Add(Tuple.Create(obj.Id, newStale));
        }
        foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
        {
            if (obj.Geometry is not Mesh || string.IsNullOrEmpty(obj.Attributes.GetUserString("CynoVel.PatternData"))) continue;
            LinkedPatternData data = LinkedPattern.Read(doc, obj);
            // A piece counts as an orphan when it has a grain line or a visible mark but no
            // annotation's PatternId equals its id string.
            if ((data.GrainStart >= 0 || Array.Exists(data.Marks ?? [], m => Visible(data, m)))
                && !countByPattern.ContainsKey(obj.Id.ToString())) orphan++;
            if (data.GrainNeedsReview) RhinoApp.WriteLine("CynoVel: piece {0} lost its grain reference after a cut; use OPLGrain", obj.Id);
        }
        foreach (Tuple<Guid, bool> item in pendingStatus)
        {
            RhinoObject obj = doc.Objects.FindId(item.Item1);
            if (obj != null) Status(doc, obj, item.Item2);
        }
        RhinoApp.WriteLine("CynoVel marks: {0} current, {1} STALE, {2} pieces missing annotations",
            marks.Count - stale, stale, orphan);
    }

    /// <summary>
    /// Works on every piece before committing anything. It keeps a Before copy of each piece's
    /// attributes for rollback and writes the new data only into the After copy. Commit then
    /// applies all pieces together, and the finally block disposes all pending geometry whether or
    /// not the commit succeeded.
    /// </summary>
    internal static void Update(RhinoDoc doc, List<Piece> pieces)
    {
        if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem))
            throw new ArgumentException("Annotation sizes require standard document units");
        List<Output> outputs = [];
        try
        {
            foreach (Piece piece in pieces)
            {
                if (piece.Object.IsLocked || piece.Object.IsReference) throw new ArgumentException("Pattern cannot be edited");
                PatternMarks.Validate(piece.Data.Marks, piece.Data.SourceFaces, piece.Data.SourceVertices.Length);
                var output = new Output { Piece = piece, Before = piece.Object.Attributes.Duplicate(), After = piece.Object.Attributes.Duplicate() };
                outputs.Add(output);
                LinkedPattern.Write(output.After, piece.Data);
                Render(doc, output);
                PrepareNotchedCuts(doc, output);
                // With three annotations, each gets Count "3" and Member "0", "1" or "2", the
                // values Check later verifies.
                for (int i = 0; i < output.Attributes.Count; i++)
                {
                    output.Attributes[i].SetUserString(Prefix + "Count", output.Attributes.Count.ToString(CultureInfo.InvariantCulture));
                    output.Attributes[i].SetUserString(Prefix + "Member", i.ToString(CultureInfo.InvariantCulture));
                }
            }
            Commit(doc, outputs);
            doc.Views.Redraw();
        }
        finally { foreach (Output output in outputs) output.Dispose(); }
    }

    /// <summary>
    /// Only acts when an allowance is set and either the new or the saved marks contain a V-notch,
    /// so removing the last V-notch still rebuilds the contours. The saved data read from the
    /// object is still the previous state, because Update wrote the new data only into
    /// output.After.
    /// </summary>
    private static void PrepareNotchedCuts(RhinoDoc doc, Output output)
    {
        Piece piece = output.Piece;
        if (piece.Data.AllowanceWidthMm == null) return;
        LinkedPatternData saved = LinkedPattern.Read(doc, piece.Object);
        bool newHasVNotch = piece.Data.Marks?.Any(m => m.VNotch) == true;
        if (!newHasVNotch && saved.Marks?.Any(m => m.VNotch) != true) return;
        RhinoObject[] outlines = LinkedOutline.Objects(doc).Where(o =>
            o.Attributes.GetUserString("CynoVel.OutlineRole") == "Cut" &&
            o.Attributes.GetUserString("CynoVel.OutlinePatternId") == piece.Object.Id.ToString()).ToArray();
        if (outlines.Length == 0) return;
        // Mark never creates or deletes cutting contours.
        double[,] xy = XY(doc, (Mesh)piece.Object.Geometry);
        // The rebuilt loop count must equal the number of existing Cut outlines, or the update
        // throws.
        List<OutlineLoop> loops = RhinoPatternOutline.ForCutting(doc, xy, piece.Data);
        // Never replace an arbitrary number of user-drawn objects by zip order.
        if (outlines.Length != loops.Count) throw new ArgumentException("Rebuild cutting contours before updating V-notches");
        string patternFingerprint = LinkedOutline.Fingerprint(doc, piece.Object.Geometry);
        foreach (RhinoObject outline in outlines)
        {
            ObjectAttributes attr = outline.Attributes;
            // Each outline needs a valid loop index, Current status, the current mesh fingerprint,
            // and a curve fingerprint equal to its present geometry, meaning it has not been
            // edited since it was built.
            if (!int.TryParse(attr.GetUserString("CynoVel.OutlineLoop"), out int loopIndex) || loopIndex < 0 ||
                loopIndex >= loops.Count || attr.GetUserString("CynoVel.OutlineStatus") != "Current" ||
                attr.GetUserString("CynoVel.OutlinePatternFingerprint") != patternFingerprint ||
                attr.GetUserString("CynoVel.OutlineCurveFingerprint") != LinkedOutline.Fingerprint(doc, outline.Geometry))
                throw new ArgumentException("Rebuild cutting contours before updating V-notches");
            if (outline.IsLocked || outline.IsReference) throw new ArgumentException("An existing outline cannot be replaced; unlock it first");
            // The loop is flattened to Z = 0 and closed by repeating its first point.
            List<Point3d> closed = [.. loops[loopIndex].Cut.Select(p => new Point3d(p.X, p.Y, 0))];
            closed.Add(closed[0]);
            output.Cuts.Add((outline, new PolylineCurve(closed)));
        }
    }

    /// <summary>
    /// Pending changes for one piece: Geometry[i] pairs with Attributes[i], Cuts pairs existing
    /// outlines with their replacements, and Before and After hold the piece's attributes. Dispose
    /// frees only the geometry and the cut curves.
    /// </summary>
    private sealed class Output : IDisposable
    {
        internal Piece Piece;
        internal readonly List<GeometryBase> Geometry = [];
        internal readonly List<ObjectAttributes> Attributes = [];
        internal readonly List<(RhinoObject, PolylineCurve)> Cuts = [];
        internal ObjectAttributes Before, After;
        public void Dispose()
        {
            foreach (GeometryBase geometry in Geometry) geometry.Dispose();
            foreach ((_, PolylineCurve cut) in Cuts) cut.Dispose();
        }
    }

    /// <summary>
    /// Sizes are converted from millimetres; a 5 mm height in a centimetre document gives 5 × 0.1 =
    /// 0.5. Outline loops are rebuilt lazily, only when the first edge mark needs them, and a
    /// missing or non-positive allowance throws at that point.
    /// </summary>
    private static void Render(RhinoDoc doc, Output output)
    {
        LinkedPatternData data = output.Piece.Data;
        double[,] xy = XY(doc, (Mesh)output.Piece.Object.Geometry);
        double mm = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        List<OutlineLoop> loops = null;
        foreach (PatternMark mark in data.Marks ?? [])
        {
            if (!Visible(data, mark)) continue;
            if (mark.Kind == "Piece")
            {
                // A mark's face is located by its index in FaceSources, which also indexes
                // Triangles.
                OutlinePoint p = PatternMarks.Interior(xy, data.Triangles[Array.IndexOf(data.FaceSources, mark.Face)], mark.U, mark.V);
                AddText(doc, output, p, mark.Text, mark.HeightMm * mm, "PieceTag", mark.Id);
                continue;
            }
            if (!data.AllowanceWidthMm.HasValue || data.AllowanceWidthMm.Value <= 0)
                throw new ArgumentException("Notches require positive allowance settings; run OPLAllowance first");
            loops ??= RhinoPatternOutline.Rebuild(doc, xy, data);
            foreach (int[] b in PatternMarks.Boundaries(data.Triangles, data.VertexSources, mark.A, mark.B))
            {
                OutlinePoint[] notch = PatternMarks.Notch(xy, b[0], b[1], b[2],
                    mark.T, loops, mark.LengthMm * mm, doc.ModelAbsoluteTolerance, mark.VNotch || data.AutoSeams != null);
                // V-notches get no line, only the label.
                if (!mark.VNotch)
                    Add(doc, output, new PolylineCurve([new(notch[0].X, notch[0].Y, 0), new(notch[1].X, notch[1].Y, 0)]), "Notch", mark.Id);
                AddNotchText(doc, output, notch, mark, mm);
            }
        }
        // The grain line joins the two grain vertices and is drawn only when both indexes are
        // non-negative.
        if (data.GrainStart >= 0 && data.GrainEnd >= 0)
        {
            int a = data.GrainStart, b = data.GrainEnd;
            Add(doc, output, new PolylineCurve([new(xy[a, 0], xy[a, 1], 0), new(xy[b, 0], xy[b, 1], 0)]), "Grain", "grain");
        }
        if (data.GrainNeedsReview)
            RhinoApp.WriteLine("CynoVel: grain reference missing on piece {0}; assign OPLGrain before orthotropic Spring", output.Piece.Object.Id);
    }

    /// <summary>
    /// The text lies flat at the point with a Z normal and uses the document's current dimension
    /// style.
    /// </summary>
    private static void AddText(RhinoDoc doc, Output output, OutlinePoint point, string caption, double height, string role, string id)
    {
        var text = new TextEntity
        {
            DimensionStyleId = doc.DimStyles.Current.Id,
            Plane = new Plane(new(point.X, point.Y, 0), Vector3d.ZAxis),
            PlainText = caption,
            TextHeight = height
        };
        Add(doc, output, text, role, id);
    }

    /// <summary>Places the notch label beyond the outer notch point, reading left to right.</summary>
    private static void AddNotchText(RhinoDoc doc, Output output, OutlinePoint[] notch, PatternMark mark, double mm)
    {
        Point3d outer = new(notch[1].X, notch[1].Y, 0);
        // notch[0] is the point on the sewing line and notch[1] the outer one, so the seam axis points outward.
        Vector3d seamAxis = outer - new Point3d(notch[0].X, notch[0].Y, 0);
        seamAxis.Unitize();
        // The baseline is the seam axis turned a quarter turn.
        Vector3d baseline = new(-seamAxis.Y, seamAxis.X, 0);
        // Flipping to non-negative X keeps the text left to right; a seam axis of (0,1) gives
        // (-1,0), which flips to (1,0).
        if (baseline.X < 0) baseline = -baseline;
        // For a baseline of (1,0,0), Z × baseline gives an up vector of (0,1,0).
        Vector3d up = Vector3d.CrossProduct(Vector3d.ZAxis, baseline);
        double textHeight = mark.HeightMm * mm;
        var text = new TextEntity
        {
            DimensionStyleId = doc.DimStyles.Current.Id,
            Plane = Plane.WorldXY,
            PlainText = mark.Text,
            TextHeight = textHeight
        };
        // The box is measured while the text still lies on WorldXY, so its centre is in the text's
        // own plane coordinates.
        BoundingBox box = text.GetBoundingBox(true);
        // The centre sits beyond the outer point by half the text height plus half the box height,
        // or a full text height if the box is invalid.
        Point3d centre = outer + seamAxis * (textHeight * 0.5 + (box.IsValid ? box.Diagonal.Y * 0.5 : textHeight * 0.5));
        // The origin is shifted so the box centre lands on centre.
        Point3d origin = box.IsValid
            ? centre - baseline * box.Center.X - up * box.Center.Y
            : centre;
        text.Plane = new Plane(origin, baseline, up);
        Add(doc, output, text, "NotchTag", mark.Id);
    }

    /// <summary>
    /// Puts the annotation on the piece's layer, colours notch roles red and the rest green, and
    /// writes every string Check compares. Count and Member are added afterwards by Update.
    /// </summary>
    private static void Add(RhinoDoc doc, Output output, GeometryBase geometry, string role, string id)
    {
        output.Geometry.Add(geometry);
        ObjectAttributes attr = new() { Name = "CynoVel " + role + " Current", LayerIndex = output.Before.LayerIndex };
        attr.ColorSource = ObjectColorSource.ColorFromObject;
        attr.ObjectColor = role == "Notch" || role == "NotchTag"
            ? System.Drawing.Color.Firebrick : System.Drawing.Color.ForestGreen;
        attr.SetUserString(Prefix + "PatternId", output.Piece.Object.Id.ToString());
        attr.SetUserString(Prefix + "GroupId", output.Piece.Data.GroupId);
        attr.SetUserString(Prefix + "SourceId", output.Piece.Data.SourceId);
        attr.SetUserString(Prefix + "Id", id);
        attr.SetUserString(Prefix + "Role", role);
        attr.SetUserString(Prefix + "Status", "Current");
        attr.SetUserString(Prefix + "PatternFingerprint", LinkedOutline.Fingerprint(doc, output.Piece.Object.Geometry));
        attr.SetUserString(Prefix + "GeometryFingerprint", Fingerprint(doc, geometry));
        attr.SetUserString(Prefix + "GeometryData", Json(Capture(geometry)));
        attr.SetUserString(Prefix + "Definition", Definition(output.Piece.Data));
        output.Attributes.Add(attr);
    }

    /// <summary>
    /// Obsolete annotations are collected before anything is added, so the new annotations that
    /// share a PatternId are never deleted. Any locked or referenced obsolete annotation throws
    /// before the document changes.
    /// </summary>
    private static void Commit(RhinoDoc doc, List<Output> outputs)
    {
        var updated = new HashSet<string>(); var scope = new HashSet<string>();
        foreach (Output o in outputs) { updated.Add(o.Piece.Object.Id.ToString()); scope.Add(o.Piece.Data.SourceId + "/" + o.Piece.Data.GroupId); }
        var obsolete = new List<RhinoObject>();
        foreach (RhinoObject obj in Objects(doc))
        {
            ObjectAttributes attr = obj.Attributes;
            // An annotation whose pattern id parses but whose piece no longer exists is also
            // removed when it shares the source/group scope of an updated piece.
            if (updated.Contains(attr.GetUserString(Prefix + "PatternId")) ||
                (Guid.TryParse(attr.GetUserString(Prefix + "PatternId"), out _) && doc.Objects.FindId(new Guid(attr.GetUserString(Prefix + "PatternId"))) == null &&
                 scope.Contains(attr.GetUserString(Prefix + "SourceId") + "/" + attr.GetUserString(Prefix + "GroupId"))))
            {
                if (obj.IsLocked || obj.IsReference) throw new ArgumentException("An annotation is locked or referenced; no changes made");
                obsolete.Add(obj);
            }
        }
        var added = new List<Guid>(); var done = new List<Output>(); var deleted = new List<uint>();
        var originalCuts = new List<(Guid, Curve, ObjectAttributes)>();
        try
        {
            foreach (Output o in outputs)
            {
                foreach ((RhinoObject outline, PolylineCurve closed) in o.Cuts)
                {
                    Guid id = outline.Id;
                    string fingerprint = LinkedOutline.Fingerprint(doc, closed);
                    // Contours whose fingerprint is unchanged are skipped and never recorded for
                    // restore.
                    if (fingerprint == outline.Attributes.GetUserString("CynoVel.OutlineCurveFingerprint")) continue;
                    // Copies of the original curve and attributes are taken before Replace so the
                    // catch block can put them back.
                    originalCuts.Add((id, ((Curve)outline.Geometry).DuplicateCurve(), outline.Attributes.Duplicate()));
                    using ObjectAttributes attr = outline.Attributes.Duplicate();
                    attr.SetUserString("CynoVel.OutlineCurveFingerprint", fingerprint);
                    if (!doc.Objects.Replace(id, closed) || !doc.Objects.ModifyAttributes(id, attr, true))
                        throw new InvalidOperationException("Could not update the cutting contour");
                }
                for (int i = 0; i < o.Geometry.Count; i++)
                {
                    Guid id = o.Geometry[i] is TextEntity text ? doc.Objects.AddText(text, o.Attributes[i])
                        : doc.Objects.AddCurve((Curve)o.Geometry[i], o.Attributes[i]);
                    if (id == Guid.Empty) throw new InvalidOperationException("Could not add annotation geometry");
                    added.Add(id);
                }
                if (!doc.Objects.ModifyAttributes(o.Piece.Object.Id, o.After, true)) throw new InvalidOperationException("Could not save annotation definitions");
                done.Add(o);
            }
            foreach (RhinoObject obj in obsolete)
            {
                // The serial is taken before Delete because Undelete works by runtime serial
                // number.
                uint serial = obj.RuntimeSerialNumber;
                if (!doc.Objects.Delete(obj.Id, true)) throw new InvalidOperationException("Could not replace annotation");
                deleted.Add(serial);
            }
        }
        catch
        {
            // Rollback runs in reverse order: undelete, restore Before attributes, remove added
            // objects, restore contours, then rethrow.
            foreach (uint serial in deleted) doc.Objects.Undelete(serial);
            foreach (Output o in done) doc.Objects.ModifyAttributes(o.Piece.Object.Id, o.Before, true);
            foreach (Guid id in added) doc.Objects.Delete(id, true);
            foreach ((Guid id, Curve geometry, ObjectAttributes attr) in originalCuts) { doc.Objects.Replace(id, geometry); doc.Objects.ModifyAttributes(id, attr, true); }
            throw;
        }
        finally { foreach ((_, Curve geometry, ObjectAttributes attr) in originalCuts) { geometry.Dispose(); attr.Dispose(); } }
    }
}
