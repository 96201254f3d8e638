// Stand-in for Rhino (the host program, a CAD system, not rebuilt): the document, its object table
// and the tables the plug-in reads, held in memory. Reading and writing a .3dm goes through
// Rhino3dm's File3dm.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc : IDisposable
    {
        static readonly List<RhinoDoc> open = new List<RhinoDoc>();
        static uint nextSerial = 1;
        static RhinoDoc active;
        bool undoing;
        internal readonly List<(EventHandler<CustomUndoEventArgs> Handler, object Tag)> UndoRecords = new();

        RhinoDoc(bool headless)
        {
            RuntimeSerialNumber = nextSerial++;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            DimStyles = new DimStyleTable(!headless);
            Strings = new StringTable();
            Views = new ViewTable(this);
            open.Add(this);
        }

        /// <summary>
        /// The template path is ignored here, and the document starts with a single Default layer
        /// and no dimension style. Rhino starts a headless document from the given template's
        /// layers, styles and settings.
        /// </summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc(true);

        /// <summary>Opens a new visible document and makes it the active one (the host does this).</summary>
        public static RhinoDoc Create()
        {
            var doc = new RhinoDoc(false);
            var old = active;
            active = doc;
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        public static RhinoDoc ActiveDoc => active;
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => open.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public DimStyleTable DimStyles { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public bool Modified { get; set; }
        /// <summary>
        /// The argument is ignored in this stub, which returns Command.Running either way. Rhino
        /// with it set leaves script-runner commands out of the count.
        /// </summary>
        public int InCommand(bool bIgnoreScriptRunnerCommands) => Command.Running;
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";

        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> undoEvent, object tag)
        {
            if (undoEvent == null) return false;
            // A record made while undoing is the redo step; this host keeps no redo list.
            if (!undoing) UndoRecords.Add((undoEvent, tag));
            return true;
        }

        /// <summary>Runs the newest custom undo step (what Rhino's Undo does for custom records).</summary>
        public bool Undo()
        {
            if (UndoRecords.Count == 0) return false;
            var record = UndoRecords[^1];
            UndoRecords.RemoveAt(UndoRecords.Count - 1);
            undoing = true;
            try { record.Handler(this, new CustomUndoEventArgs(this, record.Tag)); }
            finally { undoing = false; }
            return true;
        }

        public void Dispose()
        {
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            open.Remove(this);
            if (active == this) active = null;
        }

        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        internal void RaiseAdd(RhinoObject o) { Modified = true; AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseDelete(RhinoObject o) { Modified = true; DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseUndelete(RhinoObject o) { Modified = true; UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o)); }
        internal void RaiseReplace(RhinoObject newObject) { Modified = true; ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(newObject)); }
        internal void RaiseModify(RhinoObject o) { Modified = true; ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, o)); }
        internal void RaiseSelect(bool select)
        {
            var args = new RhinoObjectSelectionEventArgs(this, select);
            (select ? SelectObjects : DeselectObjects)?.Invoke(this, args);
        }
        internal void RaiseDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(this, count));
        internal void RaiseLayer(LayerTableEventArgs args) => LayerTableEvent?.Invoke(this, args);

        /// <summary>Reads a .3dm file into a new document through Rhino3dm's File3dm: objects with their attributes, layers, doc strings and units.</summary>
        public static RhinoDoc OpenFile(string path)
        {
            var doc = Create();
            doc.Path = path;
            doc.Name = System.IO.Path.GetFileNameWithoutExtension(path);
            using var file = File3dm.Read(path) ?? throw new System.IO.IOException("Cannot read " + path);
            doc.ModelUnitSystem = file.Settings.ModelUnitSystem;
            if (file.Settings.ModelAbsoluteTolerance > 0) doc.ModelAbsoluteTolerance = file.Settings.ModelAbsoluteTolerance;
            var layerMap = new Dictionary<int, int>();
            foreach (var layer in file.AllLayers)
            {
                int index = doc.Layers.FindByFullPath(layer.Name, -1);
                layerMap[layer.Index] = index >= 0 && layer.ParentLayerId == Guid.Empty ? index : doc.Layers.Add(layer);
            }
            for (int i = 0; i < file.Strings.Count; i++)
            {
                string key = file.Strings.GetKey(i);
                int split = key.IndexOf('\\');
                if (split > 0) doc.Strings.SetString(key.Substring(0, split), key.Substring(split + 1), file.Strings.GetValue(key));
                else doc.Strings.SetString(key, file.Strings.GetValue(key));
            }
            foreach (var item in file.Objects)
            {
                var attributes = item.Attributes.Duplicate();
                if (layerMap.TryGetValue(attributes.LayerIndex, out int index)) attributes.LayerIndex = index;
                else attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
                doc.Objects.AddInternal(item.Geometry.Duplicate(), attributes, item.Id);
            }
            doc.Modified = false;
            return doc;
        }

        /// <summary>Writes the document's live objects, layers, doc strings and units to a .3dm file through Rhino3dm's File3dm.</summary>
        public bool Write3dmFile(string path)
        {
            using var file = new File3dm();
            file.Settings.ModelUnitSystem = ModelUnitSystem;
            file.Settings.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
            var layerMap = new Dictionary<int, int>();
            foreach (var layer in Layers)
            {
                file.AllLayers.Add(layer);
                layerMap[layer.Index] = file.AllLayers.Count - 1;
            }
            foreach (var (section, entry, value) in Strings.All()) file.Strings.SetString(section, entry, value);
            // Texts are written from their plain text with a fixed Arial font, neither bold nor
            // italic. Rhino saves each text with its own font and formatting.
            foreach (var obj in Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true, LockedObjects = true }))
            {
                var attributes = obj.Attributes.Duplicate();
                attributes.ObjectId = obj.Id;
                attributes.LayerIndex = layerMap.TryGetValue(attributes.LayerIndex, out int index) ? index : 0;
                // File3dm's generic Add refuses annotations, so texts go through AddText.
                if (obj.Geometry is TextEntity text) file.Objects.AddText(text.PlainText, text.Plane, text.TextHeight, "Arial", false, false, text.Justification, attributes);
                else file.Objects.Add(obj.Geometry, attributes);
            }
            Modified = false;
            return file.Write(path, 8);
        }
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
        public uint DocumentSerialNumber => Document?.RuntimeSerialNumber ?? 0;
    }
}

namespace Rhino.DocObjects
{
    /// <summary>An object of the document: geometry with attributes and selection state.</summary>
    public class RhinoObject
    {
        static uint nextSerial = 1;
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes, Guid id)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes;
            Id = id;
            attributes.ObjectId = id;
            RuntimeSerialNumber = nextSerial++;
        }
        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        public bool IsDeleted { get; internal set; }
        /// <summary>Objects of worksessions and linked blocks; this host has neither.</summary>
        public bool IsReference => false;
        public bool IsHidden => Attributes.Mode == ObjectMode.Hidden;
        public bool IsLocked => Attributes.Mode == ObjectMode.Locked;
        public bool Visible => !IsDeleted && !IsHidden && (Document.Layers.FindIndex(Attributes.LayerIndex)?.IsVisible ?? true);
        public string Name => Attributes.Name;
        public ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
        internal int Selection;
        public bool IsSelectable() => !IsDeleted && !IsHidden && !IsLocked;
        public int IsSelected(bool checkSubObjects) => IsDeleted ? 0 : Selection;
        public int Select(bool on) => Select(on, true);
        public int Select(bool on, bool syncHighlight)
        {
            if (on && !IsSelectable()) return 0;
            bool changed = (Selection != 0) != on;
            Selection = on ? 2 : 0;
            if (changed) Document.RaiseSelect(on);
            return Selection;
        }
        public override string ToString() => $"{ObjectType} {Id}";
    }

    public sealed class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
        /// <summary>
        /// GetObjectList never reads this setting here, so normal objects are always listed. Rhino
        /// leaves them out when it is false.
        /// </summary>
        public bool NormalObjects { get; set; } = true;
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc;
        readonly List<RhinoObject> objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }
        public RhinoDoc Document => doc;
        /// <summary>The ids added since the last command started, for the command line's _SelLast.</summary>
        internal readonly List<Guid> AddedSinceMark = new List<Guid>();

        internal RhinoObject AddInternal(GeometryBase geometry, ObjectAttributes attributes, Guid id)
        {
            if (geometry == null) return null;
            var copy = attributes?.Duplicate() ?? new ObjectAttributes();
            if (copy.LayerIndex < 0 || copy.LayerIndex >= doc.Layers.Count) copy.LayerIndex = doc.Layers.CurrentLayerIndex;
            if (id == Guid.Empty || objects.Any(o => o.Id == id)) id = Guid.NewGuid();
            var obj = new RhinoObject(doc, geometry, copy, id);
            objects.Add(obj);
            AddedSinceMark.Add(id);
            doc.RaiseAdd(obj);
            return obj;
        }

        Guid AddOwned(GeometryBase geometry, ObjectAttributes attributes) => AddInternal(geometry, attributes, attributes?.ObjectId ?? Guid.Empty)?.Id ?? Guid.Empty;
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => AddInternal(geometry?.Duplicate(), attributes, attributes?.ObjectId ?? Guid.Empty)?.Id ?? Guid.Empty;
        public Guid AddMesh(Mesh mesh) => AddOwned(mesh?.DuplicateMesh(), null);
        public Guid AddCurve(Curve curve) => AddOwned(curve?.DuplicateCurve(), null);
        public Guid AddLine(Point3d from, Point3d to) => AddOwned(new LineCurve(from, to), null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => AddOwned(brep?.DuplicateBrep(), attributes);
        public Guid AddSurface(Surface surface) => AddOwned(surface?.ToBrep(), null);
        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => AddOwned(mesh?.DuplicateMesh(), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => AddOwned(curve?.DuplicateCurve(), attributes);
        public Guid AddPolyline(IEnumerable<Point3d> points, ObjectAttributes attributes) => AddOwned(new PolylineCurve(points), attributes);
        public Guid AddLine(Point3d from, Point3d to, ObjectAttributes attributes) => AddOwned(new LineCurve(from, to), attributes);
        public Guid AddText(TextEntity text, ObjectAttributes attributes) => AddOwned(text?.Duplicate(), attributes);

        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id && !o.IsDeleted);
        public int Count => objects.Count(o => !o.IsDeleted);

        public bool Replace(Guid objectId, GeometryBase geometry)
        {
            var old = FindId(objectId);
            if (old == null || geometry == null) return false;
            var replacement = new RhinoObject(doc, geometry.Duplicate(), old.Attributes.Duplicate(), objectId);
            int at = objects.IndexOf(old);
            old.IsDeleted = true;
            objects.RemoveAt(at);
            objects.Insert(at, replacement);
            replacement.Selection = old.Selection;
            // Rhino keeps the old object in its undo list; here it stays findable by serial for Undelete.
            retired.Add(old);
            // Only ReplaceRhinoObject is raised here. Rhino follows it with DeleteRhinoObject for
            // the old object and AddRhinoObject for the new one, so handlers that track adds and
            // deletes see neither in this stub.
            doc.RaiseReplace(replacement);
            return true;
        }
        public bool Replace(Guid objectId, Mesh mesh) => Replace(objectId, (GeometryBase)mesh);
        public bool Replace(Guid objectId, Curve curve) => Replace(objectId, (GeometryBase)curve);
        public bool Replace(Guid objectId, TextEntity text) => Replace(objectId, (GeometryBase)text);
        readonly List<RhinoObject> retired = new List<RhinoObject>();

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || newAttributes == null) return false;
            obj.Attributes = newAttributes.Duplicate();
            obj.Attributes.ObjectId = objectId;
            doc.RaiseModify(obj);
            return true;
        }

        public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);
        /// <summary>Locked objects are only deleted with ignoreModes, as in Rhino.</summary>
        public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes = false)
        {
            if (obj == null || obj.IsDeleted || (obj.IsLocked && !ignoreModes)) return false;
            if (obj.Selection != 0) { obj.Selection = 0; doc.RaiseSelect(false); }
            obj.IsDeleted = true;
            doc.RaiseDelete(obj);
            return true;
        }

        public bool Undelete(uint runtimeSerialNumber)
        {
            var obj = objects.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber)
                ?? retired.FirstOrDefault(o => o.RuntimeSerialNumber == runtimeSerialNumber);
            if (obj == null || !obj.IsDeleted || FindId(obj.Id) != null) return false;
            obj.IsDeleted = false;
            if (!objects.Contains(obj)) { retired.Remove(obj); objects.Add(obj); }
            doc.RaiseUndelete(obj);
            return true;
        }

        public bool Select(Guid objectId) => Select(objectId, true);
        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(id => Select(id, true));
        public bool Select(Guid objectId, bool select) => FindId(objectId) is RhinoObject o && o.Select(select) != 0 == select;
        public int UnselectAll() => UnselectAll(false);
        /// <summary>
        /// The argument is ignored in this stub, and every selected object is unselected. Rhino
        /// with it set leaves persistently selected objects selected, and every selection this stub
        /// makes is persistent (state 2).
        /// </summary>
        public int UnselectAll(bool ignorePersistentSelections)
        {
            var selected = objects.Where(o => o.Selection != 0).ToArray();
            foreach (var o in selected) o.Selection = 0;
            doc.RaiseDeselectAll(selected.Length);
            return selected.Length;
        }

        public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);
        public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);
        bool SetMode(Guid id, ObjectMode mode)
        {
            var obj = FindId(id);
            if (obj == null) return false;
            if (mode != ObjectMode.Normal && obj.Selection != 0) { obj.Selection = 0; doc.RaiseSelect(false); }
            var attributes = obj.Attributes.Duplicate();
            attributes.Mode = mode;
            return ModifyAttributes(id, attributes, true);
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
            GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });
        public IEnumerable<RhinoObject> GetObjectList(Type typeFilter) =>
            objects.Where(o => !o.IsDeleted && !o.IsHidden && (typeFilter == null || typeFilter.IsInstanceOfType(o) || typeFilter.IsInstanceOfType(o.Geometry))).ToArray();
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            objects.Where(o =>
                !o.IsDeleted &&
                (settings.HiddenObjects || !o.IsHidden) &&
                (settings.LockedObjects || !o.IsLocked) &&
                (settings.ObjectTypeFilter == ObjectType.AnyObject || (settings.ObjectTypeFilter & o.ObjectType) != 0)).ToArray();
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            objects.Where(o => !o.IsDeleted && o.Selection != 0).ToArray();

        public IEnumerator<RhinoObject> GetEnumerator() => objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc doc;
        readonly List<Layer> layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc)
        {
            this.doc = doc;
            var first = new Layer { Name = "Default", Id = Guid.NewGuid() };
            Attach(first);
        }
        void Attach(Layer layer)
        {
            if (layer.Id == Guid.Empty) layer.Id = Guid.NewGuid();
            layers.Add(layer);
            layer.Index = layers.Count - 1;
        }

        public int Count => layers.Count;
        public Layer this[int index] => index >= 0 && index < layers.Count ? layers[index] : null;
        public int CurrentLayerIndex { get; private set; }
        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (layerIndex < 0 || layerIndex >= layers.Count) return false;
            CurrentLayerIndex = layerIndex;
            doc.RaiseLayer(new LayerTableEventArgs(doc, LayerTableEventType.Current, layerIndex));
            return true;
        }

        public int Add(Layer layer)
        {
            if (layer == null || string.IsNullOrEmpty(layer.Name)) return -1;
            if (layers.Any(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase) && l.ParentLayerId == layer.ParentLayerId)) return -1;
            // The table keeps its own copy: callers dispose the layer they pass.
            var copy = new Layer();
            copy.CopyAttributesFrom(layer);
            copy.Name = layer.Name;
            copy.Id = layer.Id == Guid.Empty || layers.Any(l => l.Id == layer.Id) ? Guid.NewGuid() : layer.Id;
            Attach(copy);
            doc.RaiseLayer(new LayerTableEventArgs(doc, LayerTableEventType.Added, copy.Index));
            return copy.Index;
        }
        /// <summary>Removes a layer no object uses; only the last layer can go, so other indices stay valid.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            if (layerIndex != layers.Count - 1 || layerIndex == CurrentLayerIndex || doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
            var layer = layers[layerIndex];
            layers.RemoveAt(layerIndex);
            doc.RaiseLayer(new LayerTableEventArgs(doc, LayerTableEventType.Deleted, layerIndex));
            return true;
        }
        public int Add(string layerName, System.Drawing.Color layerColor)
        {
            using var layer = new Layer { Name = layerName, Color = layerColor };
            return Add(layer);
        }
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || newSettings == null) return false;
            // Only name, colour, visibility, lock state and parent are copied here. Rhino's Modify
            // takes over all of the new settings, such as linetype and print colour.
            if (!ReferenceEquals(layer, newSettings))
            {
                layer.Name = newSettings.Name;
                layer.Color = newSettings.Color;
                layer.IsVisible = newSettings.IsVisible;
                layer.IsLocked = newSettings.IsLocked;
                layer.ParentLayerId = newSettings.ParentLayerId;
            }
            doc.RaiseLayer(new LayerTableEventArgs(doc, LayerTableEventType.Modified, layerIndex));
            return true;
        }
        public Layer FindId(Guid layerId) => layers.FirstOrDefault(l => l.Id == layerId);
        public Layer FindIndex(int index) => this[index];
        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            for (int i = 0; i < layers.Count; i++)
                if (string.Equals(FullPath(layers[i]), layerPath, StringComparison.OrdinalIgnoreCase)) return i;
            return notFoundReturnValue;
        }
        internal string FullPath(Layer layer)
        {
            var parent = layer.ParentLayerId == Guid.Empty ? null : FindId(layer.ParentLayerId);
            return parent == null ? layer.Name : FullPath(parent) + "::" + layer.Name;
        }
        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public sealed class DimStyleTable : IEnumerable<DimensionStyle>
    {
        readonly List<DimensionStyle> styles = new List<DimensionStyle>();
        int current;
        /// <summary>A headless document starts with no style, so a caller can copy in styles of any name.</summary>
        internal DimStyleTable(bool withDefault) { if (withDefault) styles.Add(new DimensionStyle { Name = "Default", TextHeight = 1, Id = Guid.NewGuid() }); }
        // A headless document asked for its current style before any was copied in gets Rhino's default.
        public DimensionStyle Current { get { if (styles.Count == 0) styles.Add(new DimensionStyle { Name = "Default", TextHeight = 1, Id = Guid.NewGuid() }); return styles[current]; } }
        public int Add(DimensionStyle dimstyle, bool reference)
        {
            // Style names are compared case-sensitively here, so a name that differs only in case
            // is added. Rhino treats table names without regard to case.
            if (dimstyle == null || styles.Any(s => s.Name == dimstyle.Name)) return -1;
            // The table keeps its own copy: callers dispose the style they pass.
            var copy = dimstyle.Duplicate();
            if (copy.Id == Guid.Empty) copy.Id = Guid.NewGuid();
            styles.Add(copy);
            return styles.Count - 1;
        }
        public bool SetCurrent(int index, bool quiet)
        {
            if (index < 0 || index >= styles.Count) return false;
            current = index;
            return true;
        }
        public IEnumerator<DimensionStyle> GetEnumerator() => styles.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The document's string table: section/entry keyed values, saved with the model.</summary>
    public sealed class StringTable
    {
        readonly SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        static string Key(string section, string entry) => section + "\\" + entry;
        public int Count => values.Count;
        public string GetValue(string section, string entry) => values.TryGetValue(Key(section, entry), out var v) ? v : null;
        public string GetValue(string key) => values.TryGetValue(key, out var v) ? v : null;
        public string SetString(string section, string entry, string value)
        {
            values.TryGetValue(Key(section, entry), out var old);
            if (value == null) values.Remove(Key(section, entry)); else values[Key(section, entry)] = value;
            return old;
        }
        public string SetString(string key, string value)
        {
            values.TryGetValue(key, out var old);
            if (value == null) values.Remove(key); else values[key] = value;
            return old;
        }
        internal IEnumerable<(string Section, string Entry, string Value)> All()
        {
            foreach (var pair in values)
            {
                int split = pair.Key.IndexOf('\\');
                yield return split < 0 ? ("", pair.Key, pair.Value) : (pair.Key.Substring(0, split), pair.Key.Substring(split + 1), pair.Value);
            }
        }
    }

    /// <summary>The document's views: one top parallel viewport. Nothing is drawn.</summary>
    public sealed class ViewTable : IEnumerable<RhinoView>
    {
        readonly RhinoView top;
        internal ViewTable(RhinoDoc doc) { top = new RhinoView(doc); }
        /// <summary>
        /// The setter ignores its value in this stub, so the single top view stays active. In
        /// Rhino, setting ActiveView switches to the given view.
        /// </summary>
        public RhinoView ActiveView { get => top; set { } }
        /// <summary>
        /// The body is empty in this stub, while Rhino redraws all of the document's views.
        /// </summary>
        public void Redraw() { }
        public IEnumerator<RhinoView> GetEnumerator() => ((IEnumerable<RhinoView>)new[] { top }).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
