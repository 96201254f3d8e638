/*
 * Moves selected linked pattern meshes, together with their related objects, to a packed layout
 * using translation only in the XY plane. Each pattern is validated, and its bounds are merged
 * with those of its linked objects. These bounds go to PatternLayout.Pack, with the gap and width
 * converted from millimetres to model units. A before and after copy of geometry and attributes is
 * staged for every object, and the link fingerprints and mark data are recomputed on the moved
 * copies. All replacements are then applied, and a failure restores the applied ones in reverse
 * order.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CynoVel
{
    [Guid("138d1e93-8548-48d1-8a4e-39cf0d3aa76a")]
    public sealed class LayoutCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "OPLLayout";
        /// <summary>
        /// Any exception is reported on the command line and turned into Result.Failure.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Declared outside the try so the finally block can dispose every staged copy, even
            // when staging stops partway.
            List<Update> updates = new List<Update>();
            try
            {
                using (GetObject go = new GetObject())
                {
                    go.SetCommandPrompt("Select prepared linked patterns to arrange without rotation");
                    go.GeometryFilter = ObjectType.Mesh; go.SubObjectSelect = false;
                    // Both values are in millimetres and are scaled to model units only after
                    // selection.
                    OptionDouble width = new OptionDouble(0, 0, double.MaxValue), gapValue = new OptionDouble(20, 0, double.MaxValue);
                    go.AddOptionDouble("WidthMm", ref width); go.AddOptionDouble("GapMm", ref gapValue);
                    GetResult r;
                    // Choosing an option returns GetResult.Option, so the prompt repeats;
                    // GetMultiple(1, 0) needs at least one object and sets no upper limit.
                    do r = go.GetMultiple(1, 0); while (r == GetResult.Option);
                    if (r != GetResult.Object) return go.CommandResult();
                    if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem)) throw new System.ArgumentException("Layout requires standard document units");
                    // With centimetre model units, scale is 0.1, so the default GapMm of 20
                    // becomes a gap of 2.
                    double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem), gap = gapValue.CurrentValue * scale;
                    // With a tolerance of 0.01, the gap must be greater than 0.02.
                    if (gap <= 2 * doc.ModelAbsoluteTolerance) throw new System.ArgumentException("GapMm must exceed twice the document tolerance to keep cutting contours separate");
                    List<RhinoObject> objs = new List<RhinoObject>(); List<List<RhinoObject>> linked = new List<List<RhinoObject>>(); List<LayoutBounds> boxes = new List<LayoutBounds>();
                    // Keying by the Id string in ordinal order makes the processing order
                    // independent of the pick order, and it merges repeated picks of one object.
                    SortedDictionary<string, RhinoObject> ordered = new SortedDictionary<string, RhinoObject>(System.StringComparer.Ordinal);
                    for (int i = 0; i < go.ObjectCount; i++) { RhinoObject ro = go.Object(i).Object(); ordered[ro.Id.ToString()] = ro; }
                    foreach (RhinoObject obj in ordered.Values)
                    {
                        LinkedPatternData data = LinkedPattern.Read(doc, obj);
                        List<RhinoObject> related = LinkedExport.Validate(doc, obj, data, true, true);
                        // The box also covers every linked object, so packing keeps outlines and
                        // marks clear of neighbouring patterns; only X and Y are kept because the
                        // move is planar.
                        BoundingBox box = obj.Geometry.GetBoundingBox(true);
                        foreach (RhinoObject link in related) box.Union(link.Geometry.GetBoundingBox(true));
                        objs.Add(obj); linked.Add(related); boxes.Add(new LayoutBounds(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
                    }
                    // Placements line up by index with boxes and objs.
                    List<LayoutPlacement> placements = PatternLayout.Pack(boxes, gap, width.CurrentValue * scale);
                    for (int j = 0; j < objs.Count; j++)
                    {
                        Transform move = Transform.Translation(placements[j].Dx, placements[j].Dy, 0);
                        // The pattern and its links share one transform, so their relative
                        // positions stay unchanged.
                        Update u = Stage(objs[j], move); updates.Add(u);
                        // The fingerprint is taken from the moved pattern, so each link records
                        // the state after layout.
                        string patternFingerprint = LinkedOutline.Fingerprint(doc, u.After);
                        foreach (RhinoObject link in linked[j])
                        {
                            Update child = Stage(link, move); updates.Add(child);
                            // Objects with an outline pattern id are handled as outlines, and all
                            // other links as marks.
                            if (!string.IsNullOrEmpty(link.Attributes.GetUserString("CynoVel.OutlinePatternId")))
                            {
                                child.AfterAttributes.SetUserString("CynoVel.OutlinePatternFingerprint", patternFingerprint);
                                child.AfterAttributes.SetUserString("CynoVel.OutlineCurveFingerprint", LinkedOutline.Fingerprint(doc, child.After));
                            }
                            else
                            {
                                child.AfterAttributes.SetUserString("CynoVel.MarkPatternFingerprint", patternFingerprint);
                                child.AfterAttributes.SetUserString("CynoVel.MarkGeometryFingerprint", LinkedMarks.Fingerprint(doc, child.After));
                                child.AfterAttributes.SetUserString("CynoVel.MarkGeometryData", LinkedMarks.Json(LinkedMarks.Capture(child.After)));
                            }
                        }
                    }
                    // Only updates whose geometry was already replaced are listed here, so a
                    // rollback touches just those.
                    List<Update> replaced = new List<Update>();
                    try
                    {
                        foreach (Update u in updates)
                        {
                            if (!Replace(doc, u.Id, u.After)) throw new System.InvalidOperationException("Could not move linked geometry");
                            // The update is added before its attributes change, so a failure in
                            // ModifyAttributes still gets rolled back.
                            replaced.Add(u);
                            if (!doc.Objects.ModifyAttributes(u.Id, u.AfterAttributes, true)) throw new System.InvalidOperationException("Could not preserve layout links");
                        }
                    }
                    catch
                    {
                        // Undoing the most recent change first, then rethrowing, sends the error
                        // to the outer catch.
                        replaced.Reverse();
                        foreach (Update u in replaced) { Replace(doc, u.Id, u.Before); doc.Objects.ModifyAttributes(u.Id, u.BeforeAttributes, true); }
                        throw;
                    }
                    RhinoApp.WriteLine("CynoVel layout: {0} patterns, translation only; linked IDs, outlines and marks preserved", objs.Count);
                    doc.Views.Redraw(); return Result.Success;
                }
            }
            catch (System.Exception ex) { RhinoApp.WriteLine("CynoVel: " + ex.Message); return Result.Failure; }
            finally { foreach (Update u in updates) u.Dispose(); }
        }
        private static Update Stage(RhinoObject obj, Transform transform)
        {
            // Checked before anything is duplicated, so a locked or referenced object stops the
            // command before the document changes.
            if (obj.IsLocked || obj.IsReference) throw new System.ArgumentException("A pattern or linked object is locked/referenced; no layout was applied");
            // One copy is kept for rollback, and the other receives the move.
            GeometryBase before = obj.Geometry.Duplicate(), after = obj.Geometry.Duplicate();
            if (!after.Transform(transform)) { before.Dispose(); after.Dispose(); throw new System.ArgumentException("Could not transform linked geometry"); }
            return new Update { Id = obj.Id, Before = before, After = after, BeforeAttributes = obj.Attributes.Duplicate(), AfterAttributes = obj.Attributes.Duplicate() };
        }
        /// <summary>
        /// The replace overload is chosen by geometry type; any other type throws.
        /// </summary>
        private static bool Replace(RhinoDoc doc, System.Guid id, GeometryBase geometry)
        {
            if (geometry is Mesh mesh) return doc.Objects.Replace(id, mesh);
            if (geometry is Curve curve) return doc.Objects.Replace(id, curve);
            if (geometry is TextEntity text) return doc.Objects.Replace(id, text);
            throw new System.ArgumentException("Unsupported linked geometry type");
        }
        /// <summary>
        /// Holds one object's geometry and attributes before and after the move; Dispose frees both
        /// geometry copies.
        /// </summary>
        private sealed class Update : System.IDisposable
        {
            internal System.Guid Id; internal GeometryBase Before, After;
            internal ObjectAttributes BeforeAttributes, AfterAttributes;
            public void Dispose() { Before.Dispose(); After.Dispose(); }
        }
    }
}
