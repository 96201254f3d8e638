/*
 * Measures per-face strain of flat mesh patterns against their linked source geometry, then
 * reports it, draws colored strain maps, checks that maps are current, or clears them. RunCommand
 * and SetMaps both call Measure, which applies the recorded thickness offset to the source points
 * and compares each pattern triangle with its source triangle through PatternStrain. A map has one
 * colored triangle per pattern face, lifted just above World XY, and carries user strings with the
 * owning pattern id and two fingerprints. Check compares those fingerprints, and ReplaceMaps adds
 * new maps before deleting old ones, undoing both steps if either fails.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CynoVel;

[Guid("c33849eb-412b-4263-87ae-873b49bf5536")]
public sealed class StrainCommand : Command {
    /// <summary>
    /// User-string key holding the id of the pattern a map belongs to; Maps and the Clear action
    /// find maps through it.
    /// </summary>
    internal const string Owner = "CynoVel.StrainPatternId";
    /// <summary>
    /// Key for the fingerprint of the pattern outline, thickness and link data at the time the map
    /// was built.
    /// </summary>
    const string State = "CynoVel.StrainState";
    /// <summary>
    /// Key for the fingerprint of the map mesh and its vertex colors, so Check also notices a map
    /// that has been edited or recolored.
    /// </summary>
    const string Geometry = "CynoVel.StrainGeometry";
    public override string EnglishName => "OPLStrain";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode) {
        using var selection = new GetObject();
        selection.SetCommandPrompt("Select linked patterns for strain analysis");
        selection.GeometryFilter = ObjectType.Mesh;
        selection.SubObjectSelect = false;
        // The code compares action with these positions: 0 Report, 1 Map, 2 Check, 3 Clear.
        var options = new[] { "Report", "Map", "Check", "Clear" };
        var option = selection.AddOptionList("Action", options, 0);
        var action = 0;
        // Limit is a percentage, default 5 and allowed from 0.001 to 1000.
        var limit = new OptionDouble(5, .001, 1000);
        selection.AddOptionDouble("LimitPercent", ref limit);
        GetResult result;
        // Keeps prompting while an option is clicked; only the Action list changes action, and
        // LimitPercent updates limit by reference.
        while ((result = selection.GetMultiple(1, 0)) == GetResult.Option)
            if (selection.Option().Index == option) action = selection.Option().CurrentListOptionIndex;
        // Cancel or any other non-object result returns before the document is touched.
        if (result != GetResult.Object) return selection.CommandResult();
        var maps = new List<(Mesh Mesh, ObjectAttributes Attributes)>();
        var replace = new List<RhinoObject>();
        // Only a failed Check clears this, and it is the only way a run without exceptions returns
        // Failure.
        var allChecked = true;
        try {
            for (var n = 0; n < selection.ObjectCount; n++) {
                var obj = selection.Object(n).Object()!;
                // With Clear, a selected map (it has the Owner key) is queued directly, without
                // reading a pattern link.
                if (action == 3 && obj.Attributes.GetUserString(Owner) != null) {
                    replace.Add(obj);
                    continue;
                }
                var link = LinkedPattern.Read(doc, obj);
                var existing = Maps(doc, obj.Id).ToArray();
                if (action == 3) replace.AddRange(existing);
                else {
                    var parent = LinkedPattern.ParentPoints(link, doc);
                    // ReadSource runs before any measurement, so a source it cannot read throws
                    // into the catch below and the command fails with that message.
                    using var mesh = CutCommand.ReadSource(doc, link, parent);
                    var fingerprint = Fingerprint(doc, obj, link);
                    if (action == 2) {
                        // Current only when exactly one map exists and both of its fingerprints
                        // match; no map or several maps count as missing or stale.
                        var current = existing.Length == 1
                            && existing[0].Attributes.GetUserString(State) == fingerprint
                            && existing[0].Attributes.GetUserString(Geometry)
                                == MapFingerprint(doc, (Mesh)existing[0].Geometry);
                        RhinoApp.WriteLine($"{obj.Id} strain map {(current ? "Current" : "Missing or stale")}");
                        allChecked &= current;
                        continue;
                    }
                    // Returns one FaceStrain per link triangle and puts the pattern vertex
                    // positions in points.
                    var results = Measure(doc, obj, link, parent, out var points);
                    // Converts the percentage to a fraction, for example 5 becomes 0.05, which is
                    // compared with the absolute peak strain.
                    var fraction = limit.CurrentValue / 100;
                    var above = results.Count(r => Math.Abs(r.Peak) > fraction);
                    var reversed = results.Count(r => r.Reversed);
                    // Index of the face with the largest absolute peak, reported through
                    // FaceSources as the matching source face.
                    var worst = Enumerable.Range(0, results.Length)
                        .MaxBy(index => Math.Abs(results[index].Peak));
                    RhinoApp.WriteLine(FormattableString.Invariant(
                        $"{obj.Id}: principal strain {results.Min(r => r.Minimum) * 100:G6}% to {results.Max(r => r.Maximum) * 100:G6}%, area change {results.Min(r => r.AreaChange) * 100:G6}% to {results.Max(r => r.AreaChange) * 100:G6}%, {above}/{results.Length} above {limit.CurrentValue:G6}%, {reversed} reversed/collapsed, worst source face {link.FaceSources[worst]}"));
                    if (action != 1) continue;
                    // Building a map also queues every existing map of this pattern for removal.
                    replace.AddRange(existing);
                    var mapMesh = new Mesh();
                    mapMesh.Vertices.UseDoublePrecisionVertices = true;
                    // Raises the map by the model tolerance, or by 1e-8 when the tolerance is
                    // smaller, so it does not coincide with the pattern surface.
                    var lift = new Vector3d(0, 0, Math.Max(doc.ModelAbsoluteTolerance, 1e-8));
                    for (var index = 0; index < results.Length; index++) {
                        // Each face gets three vertices of its own, so a face shows one flat color
                        // instead of colors blended across shared vertices.
                        var first = mapMesh.Vertices.Count;
                        var color = ColorFor(results[index], fraction);
                        foreach (var vertex in link.Triangles[index]) {
                            mapMesh.Vertices.Add(points[vertex] + lift);
                            mapMesh.VertexColors.Add(color);
                        }
                        mapMesh.Faces.AddFace(first, first + 1, first + 2);
                    }
                    mapMesh.Normals.ComputeNormals();
                    var attributes = new ObjectAttributes {
                        Name = "OPL principal strain",
                        LayerIndex = obj.Attributes.LayerIndex
                    };
                    var shaded = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
                    if (shaded != null) attributes.SetDisplayModeOverride(shaded);
                    attributes.SetUserString(Owner, obj.Id.ToString());
                    attributes.SetUserString(State, fingerprint);
                    attributes.SetUserString(Geometry, MapFingerprint(doc, mapMesh));
                    attributes.SetUserString("CynoVel.StrainLimitPercent",
                        limit.CurrentValue.ToString("R", CultureInfo.InvariantCulture));
                    // Stores per-face results as JSON keyed by source face, alongside the limit
                    // used for the colors.
                    attributes.SetUserString("CynoVel.StrainFaces", PatternJson.Write(
                        results.Select((value, index) => new { SourceFace = link.FaceSources[index],
                            value.Minimum, value.Maximum,
                            value.AreaChange, value.Reversed }).ToArray()));
                    maps.Add((mapMesh, attributes));
                }
            }
            // Report and Check never change the document.
            if (action is 1 or 3) ReplaceMaps(doc, replace, maps);
            if (action == 1)
                RhinoApp.WriteLine("Strain colors: blue compression, white zero, red tension, magenta reversed or collapsed. Use Shaded view.");
            doc.Views.Redraw();
            return allChecked ? Result.Success : Result.Failure;
        } catch (Exception ex) {
            RhinoApp.WriteLine("CynoVel: " + ex.Message);
            return Result.Failure;
        } finally {
            // Runs whether or not ReplaceMaps was reached, so the meshes and attributes built here
            // are always disposed.
            foreach (var item in maps) {
                item.Mesh.Dispose();
                item.Attributes.Dispose();
            }
        }
    }

    /// <summary>
    /// Rebuilds or removes the maps of several patterns without prompting; limit is a percentage,
    /// and enabled false only removes existing maps.
    /// </summary>
    internal static void SetMaps(RhinoDoc doc, IEnumerable<RhinoObject> patterns, double limit, bool enabled) {
        var maps = new List<(Mesh Mesh, ObjectAttributes Attributes)>();
        var old = new List<RhinoObject>();
        try {
            foreach (var obj in patterns) {
                old.AddRange(Maps(doc, obj.Id));
                if (!enabled) continue;
                var link = LinkedPattern.Read(doc, obj);
                var results = Measure(doc, obj, link, LinkedPattern.ParentPoints(link, doc), out var points);
                var mesh = new Mesh();
                mesh.Vertices.UseDoublePrecisionVertices = true;
                var attributes = new ObjectAttributes {
                    Name = "OPL principal strain", LayerIndex = obj.Attributes.LayerIndex
                };
                // Added to the list right away so the finally block disposes it even if a later
                // step throws.
                maps.Add((mesh, attributes));
                var lift = new Vector3d(0, 0, Math.Max(doc.ModelAbsoluteTolerance, 1e-8));
                for (var i = 0; i < results.Length; i++) {
                    var first = mesh.Vertices.Count;
                    foreach (var vertex in link.Triangles[i]) {
                        mesh.Vertices.Add(points[vertex] + lift);
                        // ColorFor takes a fraction, so the percentage is divided by 100 here.
                        mesh.VertexColors.Add(ColorFor(results[i], limit / 100));
                    }
                    mesh.Faces.AddFace(first, first + 1, first + 2);
                }
                mesh.Normals.ComputeNormals();
                var shaded = DisplayModeDescription.GetDisplayMode(DisplayModeDescription.ShadedId);
                if (shaded != null) attributes.SetDisplayModeOverride(shaded);
                attributes.SetUserString(Owner, obj.Id.ToString());
                attributes.SetUserString(State, Fingerprint(doc, obj, link));
                attributes.SetUserString(Geometry, MapFingerprint(doc, mesh));
                attributes.SetUserString("CynoVel.StrainLimitPercent",
                    limit.ToString("R", CultureInfo.InvariantCulture));
                attributes.SetUserString("CynoVel.StrainFaces", PatternJson.Write(
                    results.Select((value, index) => new { SourceFace = link.FaceSources[index],
                        value.Minimum, value.Maximum,
                        value.AreaChange, value.Reversed }).ToArray()));
            }
            ReplaceMaps(doc, old, maps);
        } finally {
            foreach (var item in maps) { item.Mesh.Dispose(); item.Attributes.Dispose(); }
        }
    }

    /// <summary>
    /// Minimum and Maximum are percentages, Above counts faces whose absolute peak exceeds the
    /// limit, and Faces is the triangle count.
    /// </summary>
    internal sealed record Summary(double Minimum, double Maximum, int Above, int Faces, int Reversed);
    internal static Summary Report(RhinoDoc doc, RhinoObject obj, double limit) {
        var link = LinkedPattern.Read(doc, obj);
        var parent = LinkedPattern.ParentPoints(link, doc);
        // The source is read and disposed, so an unreadable source throws here just as it does in
        // RunCommand.
        using var source = CutCommand.ReadSource(doc, link, parent);
        var results = Measure(doc, obj, link, parent, out _);
        return new(results.Min(r => r.Minimum) * 100, results.Max(r => r.Maximum) * 100,
            results.Count(r => Math.Abs(r.Peak) > limit / 100), results.Length,
            results.Count(r => r.Reversed));
    }

    static FaceStrain[] Measure(RhinoDoc doc, RhinoObject obj, LinkedPatternData link,
        P3[] parent, out Point3d[] points) {
        // Thickness is stored in millimetres on the pattern attributes; a missing value reads as
        // 0.
        var thickness = LinkedPattern.Number(obj.Attributes, "ThicknessMm", 0);
        // Negative or non-finite thickness is rejected; a positive one also needs a standard unit
        // system so millimetres can be converted.
        if (thickness < 0 || !double.IsFinite(thickness) || (thickness > 0
                && !LinkedPattern.StandardUnits(doc.ModelUnitSystem)))
            throw new ArgumentException("Invalid recorded thickness or document units.");
        // For example, 2 mm in a centimetre document gives an offset of 0.2.
        var offset = thickness == 0 ? 0
            : thickness * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        var original = ThicknessOffset.Apply(parent, new(link.SourceFaces), offset);
        var mesh = (Mesh)obj.Geometry;
        points = mesh.Vertices.ToPoint3dArray();
        // Every vertex must be valid and lie in World XY within tolerance, because Z is dropped on
        // the next line.
        if (points.Any(p => !p.IsValid || Math.Abs(p.Z) > doc.ModelAbsoluteTolerance))
            throw new ArgumentException("Strain analysis requires a pattern in World XY.");
        var current = points.Select(p => new P3(p.X, p.Y, 0)).ToArray();
        var output = new FaceStrain[link.Triangles.Length];
        for (var i = 0; i < output.Length; i++) {
            var face = link.Triangles[i];
            // Source corners are found through VertexSources, which maps each pattern vertex to a
            // source vertex; pattern corners use the pattern vertices directly.
            output[i] = PatternStrain.Measure(original[link.VertexSources[face[0]]],
                original[link.VertexSources[face[1]]], original[link.VertexSources[face[2]]],
                current[face[0]], current[face[1]], current[face[2]]);
        }
        return output;
    }

    /// <summary>
    /// Hidden and locked maps are included so Check and replacement see them; ReplaceMaps then
    /// refuses to change locked ones.
    /// </summary>
    static IEnumerable<RhinoObject> Maps(RhinoDoc doc, Guid owner) =>
        doc.Objects.GetObjectList(new ObjectEnumeratorSettings {
            NormalObjects = true, HiddenObjects = true, LockedObjects = true
        }).Where(obj => obj.Geometry is Mesh && obj.Attributes.GetUserString(Owner) == owner.ToString());

    /// <summary>
    /// Joins the outline fingerprint, the raw thickness string and a SHA-256 digest of the link
    /// data, so a change to any of them changes the result.
    /// </summary>
    static string Fingerprint(RhinoDoc doc, RhinoObject obj, LinkedPatternData data) =>
        LinkedOutline.Fingerprint(doc, obj.Geometry) + "|" +
        obj.Attributes.GetUserString("CynoVel.ThicknessMm") + "|" +
        Digest(PatternJson.Write(new { data.SourceId, Units = data.Units, data.SourceVertices,
            data.SourceFaces, data.VertexSources }));

    /// <summary>
    /// Vertex colors are included because a new limit changes only the colors, not the mesh shape.
    /// </summary>
    static string MapFingerprint(RhinoDoc doc, Mesh map) =>
        LinkedOutline.Fingerprint(doc, map) + "|" +
        Digest(PatternJson.Write(map.VertexColors.Select(c => c.ToArgb()).ToArray()));

    /// <summary>
    /// SHA-256 of the UTF-8 text as uppercase hexadecimal.
    /// </summary>
    static string Digest(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    static Color ColorFor(FaceStrain value, double limit) {
        if (value.Reversed) return Color.Magenta;
        // Level is 255 at zero peak and 0 at or beyond the limit; a peak of 0.025 with limit 0.05
        // gives 127.5, which rounds to 128.
        var level = (int)Math.Round(255 * (1 - Math.Min(1, Math.Abs(value.Peak) / limit)));
        // Compression fades from white toward blue and tension from white toward red.
        return value.Peak < 0 ? Color.FromArgb(level, level, 255) : Color.FromArgb(255, level, level);
    }

    static void ReplaceMaps(RhinoDoc doc, List<RhinoObject> previous,
        List<(Mesh Mesh, ObjectAttributes Attributes)> outputs) {
        // The same map can be queued twice, for example when Clear selects both a map and its
        // pattern, so duplicates are removed first.
        var old = previous.DistinctBy(obj => obj.Id).ToArray();
        // Checked before any change, so a locked or reference map leaves the document untouched.
        if (old.Any(obj => obj.IsLocked || obj.IsReference)) throw new ArgumentException(
            "Unlock the strain maps before replacing or clearing them.");
        var added = new List<Guid>();
        var serials = new List<uint>();
        try {
            foreach (var item in outputs) {
                // New maps are added first, so a failure here leaves every old map in place.
                var id = doc.Objects.AddMesh(item.Mesh, item.Attributes);
                if (id == Guid.Empty) throw new InvalidOperationException("Could not add strain map.");
                added.Add(id);
            }
            foreach (var obj in old) {
                var serial = obj.RuntimeSerialNumber;
                if (!doc.Objects.Delete(obj.Id, true))
                    throw new InvalidOperationException("Could not remove strain map.");
                serials.Add(serial);
            }
        } catch {
            foreach (var serial in serials) doc.Objects.Undelete(serial);
            foreach (var id in added) doc.Objects.Delete(id, true);
            throw;
        }
    }
}
