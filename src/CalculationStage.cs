/*
 * Runs a calculation on a headless copy of a Rhino document, then writes the result back to the
 * live document. CalculationSnapshot records the live document's serial number, units, tolerance
 * and a text fingerprint of its objects, layers and annotation styles. Its Validate method rejects
 * a result if any of these changed in the meantime. CalculationStage copies styles, layers and
 * objects into the copy under the same object IDs, keeping layer index maps in both directions,
 * and records a fingerprint of each staged object. After callers edit Document, Apply compares the
 * stage against that record and replays the differences on the live document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace CynoVel
{
    internal sealed class CalculationSnapshot
    {
        private readonly uint serial;
        private readonly UnitSystem units;
        private readonly double tolerance;
        /// <summary>
        /// The whole fingerprint from State is compared as one string, so any change in the count,
        /// order or values of its entries makes Validate fail.
        /// </summary>
        private readonly string state;
        internal double Tolerance => tolerance;

        /// <summary>
        /// Includes normal, hidden and locked objects. The snapshot and the stage both use this
        /// list, so they see the same set.
        /// </summary>
        internal static RhinoObject[] Objects(RhinoDoc doc) => doc.Objects.GetObjectList(new ObjectEnumeratorSettings
        { NormalObjects = true, HiddenObjects = true, LockedObjects = true }).ToArray();
        /// <summary>
        /// Objects are sorted by Id so the string does not depend on enumeration order, while
        /// layers and styles keep their table order. The three joined parts are concatenated with
        /// no separator, so only equality of the whole string is meaningful.
        /// </summary>
        private static string State(RhinoDoc doc) =>
            string.Join("|", Objects(doc).OrderBy(o => o.Id)
                .Select(o => $"{o.Id}:{o.RuntimeSerialNumber}:{Geometry(doc, o.Geometry)}:{Attributes(o.Attributes)}")) +
            string.Join("|", doc.Layers.Where(l => !l.IsDeleted)
                .Select(l => $"{l.Id}:{l.DataCRC(0)}:{l.IsLocked}:{l.IsVisible}")) +
            string.Join("|", doc.DimStyles.Where(s => !s.IsDeleted)
                .Select(s => $"{s.Id}:{s.DataCRC(0)}"));
        /// <summary>
        /// These values are the reference for Validate, so the snapshot has to be taken before the
        /// calculation changes anything.
        /// </summary>
        internal CalculationSnapshot(RhinoDoc doc) { serial = doc.RuntimeSerialNumber; units = doc.ModelUnitSystem; tolerance = doc.ModelAbsoluteTolerance; state = State(doc); }
        /// <summary>
        /// A mesh gives its LinkedOutline fingerprint, a colon, then its CRC. Any other geometry
        /// gives the CRC alone.
        /// </summary>
        internal static string Geometry(RhinoDoc doc, Rhino.Geometry.GeometryBase geometry) =>
            (geometry is Mesh ? LinkedOutline.Fingerprint(doc, geometry) + ":" : "") + geometry.DataCRC(0);
        /// <summary>
        /// Serializes a fixed list of attribute fields to JSON, with user strings sorted by key so
        /// their order cannot change the text. Attribute fields not listed here have no effect on
        /// the comparison.
        /// </summary>
        internal static string Attributes(Rhino.DocObjects.ObjectAttributes a) => System.Text.Json.JsonSerializer.Serialize(new
        { a.ObjectId, a.Name, a.Url, a.LayerIndex, a.Mode, a.Visible, a.MaterialIndex, a.MaterialSource, Color = a.ObjectColor.ToArgb(), a.ColorSource, PlotColor = a.PlotColor.ToArgb(), a.PlotColorSource, a.PlotWeight, a.PlotWeightSource, a.LinetypeIndex, a.LinetypeSource, a.WireDensity, a.DisplayOrder, a.CastsShadows, a.ReceivesShadows, Groups = a.GetGroupList(), Strings = a.GetUserStrings().AllKeys.OrderBy(k => k).Select(k => new[] { k, a.GetUserString(k) }).ToArray() });
        internal void Validate(RhinoDoc doc)
        {
            // Tolerance is compared with exact equality, and a null document also counts as stale.
            if (doc == null || doc.RuntimeSerialNumber != serial || doc.ModelUnitSystem != units ||
                doc.ModelAbsoluteTolerance != tolerance || State(doc) != state)
                throw new SourceCheckException("calculation.stale", "The document changed during calculation. The result was discarded; calculate again.");
        }
    }

    internal sealed class CalculationStage : IDisposable
    {
        private readonly RhinoDoc live;
        /// <summary>
        /// Maps a stage layer index to a live layer index. Entry 0 starts as the live current layer
        /// and is overwritten if a staged layer is given index 0.
        /// </summary>
        private readonly Dictionary<int, int> stageToLive = new Dictionary<int, int>();
        private readonly Dictionary<int, int> liveToStage = new Dictionary<int, int>();
        internal RhinoDoc Document { get; }
        /// <summary>
        /// Throws KeyNotFoundException for a live layer that was not staged, such as a deleted one.
        /// </summary>
        internal int StageLayer(int liveIndex) => liveToStage[liveIndex];
        /// <summary>
        /// Holds the geometry and attribute fingerprints of every staged object, keyed by ID and
        /// taken right after staging. Apply compares against this record.
        /// </summary>
        private readonly Dictionary<Guid, (string Geometry, string Attributes)> before;
        /// <summary>
        /// Optional hook, called with a step name after each Apply step. An exception thrown from
        /// it goes through the same rollback as a failed step.
        /// </summary>
        internal static System.Action<string> TestCheckpoint;

        internal CalculationStage(RhinoDoc doc)
        {
            live = doc;
            // A headless document with no template. If staging fails, the catch below disposes it;
            // otherwise Dispose does.
            Document = RhinoDoc.CreateHeadless(null);
            try
            {
                Document.ModelUnitSystem = doc.ModelUnitSystem;
                Document.ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
                foreach (var s in doc.DimStyles.Where(s => !s.IsDeleted))
                {
                    using var copy = s.Duplicate();
                    int index = Document.DimStyles.Add(copy, false);
                    if (index < 0) throw new InvalidOperationException("Could not stage an annotation style.");
                    // The style whose Id matches the live current style becomes current in the
                    // stage.
                    if (s.Id == doc.DimStyles.Current.Id)
                        Document.DimStyles.SetCurrent(index, true);
                }
                stageToLive[0] = doc.Layers.CurrentLayerIndex;
                foreach (var l in doc.Layers.Where(l => !l.IsDeleted))
                {
                    // Every layer except the one with this exact name is renamed to "OPL stage "
                    // plus its live index, so live layer 3 becomes "OPL stage 3". Only name,
                    // color, visibility and lock state are copied.
                    var copy = new Layer { Name = l.Name == "OPL 3D-сетка" ? l.Name : "OPL stage " + l.Index, Color = l.Color, IsVisible = l.IsVisible, IsLocked = l.IsLocked };
                    try
                    {
                        int index = Document.Layers.Add(copy);
                        if (index < 0) throw new InvalidOperationException("Could not stage a layer.");
                        liveToStage[l.Index] = index;
                        stageToLive[index] = l.Index;
                    }
                    finally { copy.Dispose(); }
                }
                Document.Layers.SetCurrentLayerIndex(liveToStage[doc.Layers.CurrentLayerIndex], true);
                foreach (var o in CalculationSnapshot.Objects(doc))
                {
                    using var atts = o.Attributes.Duplicate();
                    // Moves the object to its stage layer; an object on a layer that was not
                    // staged throws KeyNotFoundException here.
                    atts.LayerIndex = liveToStage[atts.LayerIndex];
                    // Add must keep the live ID, because Apply matches staged objects to live ones
                    // by ID alone.
                    if (Document.Objects.Add(o.Geometry, atts) != o.Id)
                        throw new InvalidOperationException("Could not stage an object with its original ID.");
                }
                // Fingerprints come from the staged copies, not the live objects, so Apply detects
                // only edits made inside the stage.
                before = CalculationSnapshot.Objects(Document).ToDictionary(
                    o => o.Id, o => (CalculationSnapshot.Geometry(Document, o.Geometry), CalculationSnapshot.Attributes(o.Attributes)));
            }
            catch { Document.Dispose(); throw; }
        }

        /// <summary>
        /// Only meshes, curves and text entities can be written back. Any other type throws, which
        /// inside Apply triggers the rollback.
        /// </summary>
        private static bool Replace(RhinoDoc doc, Guid id, GeometryBase geometry) => geometry switch
        {
            Mesh m => doc.Objects.Replace(id, m),
            Curve c => doc.Objects.Replace(id, c),
            TextEntity t => doc.Objects.Replace(id, t),
            _ => throw new ArgumentException("Unsupported calculated geometry"),
        };

        /// <summary>
        /// Copies the stage into the live document under the same IDs: layers the stage created,
        /// then added objects, replaced geometry, changed attributes and deletions. A failed step
        /// undoes the steps already applied and rethrows. ignoreModes deletes hidden and locked
        /// objects too, as the family edits did in the stage with Delete(obj, true, true); the
        /// calculation commit staged its deletions with the default modes and Release none.
        /// </summary>
        internal void Apply(bool ignoreModes)
        {
            // The changes are read from the stage before the live document is touched.
            var staged = CalculationSnapshot.Objects(Document);
            // An ID missing from before counts as added, and an ID in before that is no longer
            // found counts as deleted. A kept object can be both replaced and modified.
            var added = staged.Where(o => !before.ContainsKey(o.Id)).ToArray();
            var kept = staged.Where(o => before.ContainsKey(o.Id)).ToArray();
            var replaced = kept.Where(o => before[o.Id].Geometry != CalculationSnapshot.Geometry(Document, o.Geometry)).ToArray();
            var modified = kept.Where(o => before[o.Id].Attributes != CalculationSnapshot.Attributes(o.Attributes)).ToArray();
            var deleted = before.Keys.Where(id => Document.Objects.FindId(id) == null).ToArray();
            // Each list records only the steps that succeeded, so the catch reverses exactly what
            // was applied.
            var layers = new List<int>();
            var adds = new List<Guid>();
            var geometries = new List<(Guid Id, GeometryBase Geometry)>();
            var attributes = new List<(Guid Id, ObjectAttributes Attributes)>();
            var serials = new List<uint>();
            try
            {
                // A layer made in the stage (the helper layer on a first calculation) is added live.
                foreach (var l in Document.Layers.Where(l => !l.IsDeleted && !stageToLive.ContainsKey(l.Index)).ToArray())
                {
                    // A stage-only layer gets no mapping in liveToStage; only stageToLive learns
                    // its live index, in the line after Add.
                    using var copy = new Layer { Name = l.Name, Color = l.Color, IsVisible = l.IsVisible, IsLocked = l.IsLocked };
                    int index = live.Layers.Add(copy);
                    if (index < 0) throw new InvalidOperationException("Could not add a calculated layer.");
                    layers.Add(index);
                    // This mapping lets LiveAttributes place added objects on the new live layer.
                    stageToLive[l.Index] = index;
                }
                TestCheckpoint?.Invoke("layers");
                foreach (var o in added)
                {
                    using var atts = LiveAttributes(o);
                    var id = live.Objects.Add(o.Geometry, atts);
                    // The returned ID is recorded before the check, so an object added under a
                    // different ID is still deleted during rollback.
                    if (id != Guid.Empty) adds.Add(id);
                    if (id != o.Id) throw new InvalidOperationException("Could not add a calculated object with its staged ID.");
                }
                TestCheckpoint?.Invoke("add");
                foreach (var o in replaced)
                {
                    // A duplicate of the live geometry is kept for restoring, and the finally
                    // block disposes it.
                    var old = live.Objects.FindId(o.Id)?.Geometry.Duplicate();
                    if (old == null || !Replace(live, o.Id, o.Geometry)) { old?.Dispose(); throw new InvalidOperationException("Could not replace a calculated object."); }
                    geometries.Add((o.Id, old));
                }
                TestCheckpoint?.Invoke("replace");
                foreach (var o in modified)
                {
                    using var atts = LiveAttributes(o);
                    var old = live.Objects.FindId(o.Id)?.Attributes.Duplicate();
                    if (old == null || !live.Objects.ModifyAttributes(o.Id, atts, true)) { old?.Dispose(); throw new InvalidOperationException("Could not update calculated attributes."); }
                    attributes.Add((o.Id, old));
                }
                TestCheckpoint?.Invoke("attributes");
                foreach (var id in deleted)
                {
                    var old = live.Objects.FindId(id);
                    if (old == null || !live.Objects.Delete(old, true, ignoreModes)) throw new InvalidOperationException("Could not delete a removed object.");
                    // The runtime serial number is what Undelete needs to bring the object back
                    // during rollback.
                    serials.Add(old.RuntimeSerialNumber);
                }
                TestCheckpoint?.Invoke("delete");
            }
            catch
            {
                // Every undo step is tried even after one fails; additions go before their layers.
                bool undone = true;
                foreach (var serial in serials) undone &= live.Objects.Undelete(serial);
                foreach (var (id, geometry) in geometries) undone &= Replace(live, id, geometry);
                foreach (var (id, atts) in attributes) undone &= live.Objects.ModifyAttributes(id, atts, true);
                foreach (var id in adds) undone &= live.Objects.Delete(live.Objects.FindId(id), true, true);
                // Layers are deleted newest first, after the objects added to them have been
                // removed.
                foreach (var index in Enumerable.Reverse(layers)) undone &= live.Layers.Delete(index, true);
                // If the undo is only partial, this exception replaces the original one; a
                // complete undo rethrows the original.
                if (!undone) throw new InvalidOperationException("The calculated change could not be undone completely; use Undo.");
                throw;
            }
            finally
            {
                // The saved duplicates are owned here and disposed both on success and after
                // rollback.
                foreach (var g in geometries) g.Geometry.Dispose();
                foreach (var a in attributes) a.Attributes.Dispose();
            }
        }

        /// <summary>
        /// Staged attributes with the live layer; throws KeyNotFoundException for an unmapped layer.
        /// </summary>
        private ObjectAttributes LiveAttributes(RhinoObject o)
        {
            var atts = o.Attributes.Duplicate();
            // Setting ObjectId makes the live Add in Apply reuse the staged ID.
            atts.ObjectId = o.Id;
            atts.LayerIndex = stageToLive[atts.LayerIndex];
            return atts;
        }

        /// <summary>
        /// Disposes only the headless copy; the live document stays open.
        /// </summary>
        public void Dispose() => Document.Dispose();
    }
}
