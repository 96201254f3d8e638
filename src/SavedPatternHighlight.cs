/*
 * Tints the selected pattern of a saved family in the model. Each pattern's faces are rebuilt as a
 * patch mesh from the shared source mesh, and the uncovered source faces form a remainder. The
 * source objects are culled while the selected patch draws blue and the rest draw muted. SetFamily
 * builds this state and binds it to one document through its runtime serial, and Clear tears it
 * down. Selection comes from the document's selected objects through SyncSelection, or from a
 * model click through a ray test. Both end in Highlight, which enables drawing only while a
 * pattern is selected.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;
using Rhino.UI;
using System.Text.Json;

namespace CynoVel;

/// <summary>Colors the saved runtime pattern under the cursor. No Rhino database, undo, or linked-state write.</summary>
internal sealed class SavedPatternHighlight : DisplayConduit
{
    /// <summary>
    /// The mouse callback routes model clicks to PickModel. It is enabled only while a family is
    /// loaded.
    /// </summary>
    private readonly SeamPreviewMouse mouse;
    private readonly Func<bool> canPick;
    /// <summary>
    /// Patch meshes are keyed by pattern object id and built from source vertices. This class owns
    /// and disposes them.
    /// </summary>
    private readonly Dictionary<Guid, Mesh> patches = [];
    /// <summary>
    /// Holds the source faces that no pattern covers. It is null when the family covers every face.
    /// </summary>
    private Mesh? remainder;
    /// <summary>
    /// The runtime serial of the bound document; 0 means nothing is loaded. Every entry point
    /// compares against it.
    /// </summary>
    private uint serial;
    private Guid selected;

    internal SavedPatternHighlight(Func<bool> canPick)
    {
        this.canPick = canPick;
        mouse = new SeamPreviewMouse(PickModel);
    }

    internal Guid Selected => selected;
    private bool IsPreviewOpen => AutoSeamDialog.IsOpenFor(serial);

    internal void SetFamily(RhinoDoc? doc, PanelFamily? family)
    {
        // Clearing first means a failed load leaves nothing half-built.
        Clear();
        if (doc is null || family?.HasPatterns != true) return;
        // Argument, JSON and format errors while reading or checking members end in Clear, leaving
        // the conduit disabled.
        try
        {
            var representative = LinkedPattern.Read(doc, family.Patterns[0]);
            var linkedId = Guid.Parse(representative.SourceId);
            using var representativeSource = CutCommand.ReadSource(doc, representative, LinkedPattern.ParentPoints(representative, doc));
            var covered = new HashSet<int>();
            foreach (var member in family.Patterns)
            {
                var data = LinkedPattern.Read(doc, member);
                LinkedCuts.RequireSameSource(representative, data);
                if (representative.GroupId != data.GroupId) throw new ArgumentException("Mixed pattern families.");
                // HashSet.Add returns false on a repeat, so a source face claimed by two members
                // rejects the whole family.
                if (!data.FaceSources.All(covered.Add)) throw new ArgumentException("Overlapping pattern mappings.");
                var patch = new Mesh();
                // The patch is registered before it is filled, so Clear disposes it if a later
                // member throws.
                patches.Add(member.Id, patch);
                patch.Vertices.UseDoublePrecisionVertices = true;
                // Patch vertex i is source vertex VertexSources[i], so the pattern's triangles
                // index the patch directly.
                foreach (var vertex in data.VertexSources) patch.Vertices.Add(representativeSource.Vertices.Point3dAt(vertex));
                foreach (var face in data.Triangles) patch.Faces.AddFace(face[0], face[1], face[2]);
                patch.Normals.ComputeNormals();
            }
            if (covered.Count < representativeSource.Faces.Count)
            {
                remainder = representativeSource.DuplicateMesh();
                // Deleting the covered face indices leaves only the faces outside every pattern.
                remainder.Faces.DeleteFaces([.. covered], true);
                remainder.Normals.ComputeNormals();
            }
            // The linked source and the family's original source, without duplicates, are the
            // objects culled and checked for visibility.
            sourceIds = new[] { linkedId, family.OriginalSource?.Id ?? linkedId }.Distinct().ToArray();
            SetObjectIdFilter(sourceIds);
            serial = doc.RuntimeSerialNumber;
            mouse.Enabled = true;
            SyncSelection(doc);
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or FormatException) { Clear(); }
    }

    internal void SyncSelection(RhinoDoc? doc)
    {
        if (doc?.RuntimeSerialNumber != serial || IsPreviewOpen) return;
        // Only a single selected pattern qualifies; outlines and marks count as their owner.
        var selected = doc.Objects.GetSelectedObjects(false, false)
            .Select(Owner)
            .Distinct()
            .Take(2)
            .ToArray();
        // Take(2) is enough to tell one owner from several. Anything other than exactly one loaded
        // pattern clears the highlight.
        Highlight(doc, selected.Length == 1 && patches.ContainsKey(selected[0]) ? selected[0] : Guid.Empty);
    }

    /// <summary>
    /// The outline id is checked before the mark id. An object with neither, or with an unparseable
    /// value, stands for itself.
    /// </summary>
    private static Guid Owner(RhinoObject obj) =>
        Guid.TryParse(
            obj.Attributes.GetUserString("CynoVel.OutlinePatternId") ?? obj.Attributes.GetUserString("CynoVel.MarkPatternId"),
            out var owner)
            ? owner
            : obj.Id;

    private Guid[] sourceIds = [];

    private bool SourceVisible(RhinoDoc doc) =>
        sourceIds.Any(id => doc.Objects.FindId(id)?.Visible == true);

    private bool PickModel(MouseCallbackEventArgs e)
    {
        var doc = e.View?.Document;
        // Clicks count only in a model view of the bound, active document, outside commands and an
        // open preview, with picking allowed and a source visible.
        if (doc?.RuntimeSerialNumber != serial
            || RhinoDoc.ActiveDoc?.RuntimeSerialNumber != serial
            || e.View is RhinoPageView
            || doc.InCommand(false) != 0
            || IsPreviewOpen
            || !canPick()
            || !SourceVisible(doc)) return false;
        var point = e.ViewportPoint;
        // The frustum line runs through the clicked pixel from the near clipping plane to the far
        // one.
        if (!e.View!.ActiveViewport.GetFrustumLine(point.X, point.Y, out var sight)) return false;
        var piece = PieceAt(doc, sight);
        if (piece == Guid.Empty) return false;
        // After a source change, Rhino can keep the triangle that opened the
        // preview selected; the stale gumball then draws over the new linkage.
        doc.Objects.UnselectAll();
        doc.Objects.Select(piece);
        Highlight(doc, piece);
        return true; // A model click is already consumed; never fall through to panel selection.
    }

    /// <summary>Nearest visible, unlocked saved patch. Any intervening surface owns the click instead.</summary>
    internal Guid PieceAt(RhinoDoc doc, Line sight)
    {
        var direction = sight.Direction;
        // A unit direction makes MeshRay's parameter a distance, comparable with sight.Length. A
        // zero-length line yields no piece.
        if (!direction.Unitize()) return Guid.Empty;
        var ray = new Ray3d(sight.From, direction);
        // Starting at the line length ignores hits beyond its far end; negative MeshRay results
        // mean a miss.
        var nearest = sight.Length;
        bool InFront(Mesh mesh)
        {
            var hit = Intersection.MeshRay(mesh, ray);
            return hit >= 0 && hit < nearest;
        }
        var owner = Guid.Empty;
        foreach (var patch in patches)
        {
            var hit = Intersection.MeshRay(patch.Value, ray);
            if (hit < 0 || hit >= nearest) continue;
            nearest = hit;
            owner = patch.Key;
        }
        // When no patch is hit, owner stays Guid.Empty, and that is what comes back either way.
        var source = doc.Objects.FindId(owner);
        if (source is null || !source.Visible || source.IsLocked || source.IsReference) return Guid.Empty;
        // A blocker must be strictly closer than the chosen patch hit. The remainder or a visible
        // document mesh of another pattern in front then takes the click.
        if (remainder is not null && InFront(remainder)) return Guid.Empty;
        foreach (var id in patches.Keys)
        {
            source = doc.Objects.FindId(id);
            if (id != owner && source?.Visible == true && source.Geometry is Mesh other && InFront(other)) return Guid.Empty;
        }
        return owner;
    }

    private void Highlight(RhinoDoc doc, Guid piece)
    {
        // Repeated calls for the same piece skip the redraw.
        if (selected == piece) return;
        selected = piece;
        Enabled = selected != Guid.Empty;
        doc.Views.Redraw();
    }

    internal void Clear()
    {
        // Visibility is read before disabling, so the old document is redrawn only if a tint was
        // actually shown.
        var wasVisible = Enabled;
        Enabled = false;
        mouse.Enabled = false;
        selected = Guid.Empty;
        sourceIds = [];
        foreach (var patch in patches.Values) patch.Dispose();
        patches.Clear();
        remainder?.Dispose();
        remainder = null;
        var previousSerial = serial;
        serial = 0;
        if (wasVisible && previousSerial != 0) RhinoDoc.FromRuntimeSerialNumber(previousSerial)?.Views.Redraw();
    }

    private bool ShouldDraw(DrawEventArgs e)
    {
        if (e.RhinoDoc?.RuntimeSerialNumber != serial || e.Viewport.ViewportType != ViewportType.StandardModelingViewport
            || e.Display.IsPrinting
            || IsPreviewOpen) return false;
        return e.RhinoDoc.Objects.FindId(selected)?.Visible == true && SourceVisible(e.RhinoDoc);
    }

    protected override void ObjectCulling(CullObjectEventArgs e)
    {
        // With the object filter set to the source ids, culling hides the sources so the patches
        // drawn later replace them.
        if (ShouldDraw(e)) e.CullObject = true;
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        if (!ShouldDraw(e) || !patches.TryGetValue(selected, out var mesh)) return;
        var select = new DisplayMaterial(System.Drawing.Color.FromArgb(70, 139, 234));
        // Other patches and the remainder draw in grey with transparency .62.
        var muted = new DisplayMaterial(System.Drawing.Color.FromArgb(169, 185, 190), .62);
        try
        {
            e.Display.DrawMeshShaded(mesh, select);
            foreach (var member in patches)
                if (member.Key != selected) e.Display.DrawMeshShaded(member.Value, muted);
            if (remainder is not null) e.Display.DrawMeshShaded(remainder, muted);
            // The selected pattern's own document mesh is then drawn over its patch.
            if (e.RhinoDoc.Objects.FindId(selected)?.Geometry is not Mesh patternMesh) return;
            var bias = e.Display.ZBiasMode;
            // With depth writing off and bias toward the camera, the coplanar pattern mesh draws
            // over the patch instead of z-fighting with it. Both settings are restored in finally.
            e.Display.PushDepthWriting(false);
            try
            {
                e.Display.ZBiasMode = ZBiasMode.TowardsCamera;
                e.Display.DrawMeshShaded(patternMesh, select);
            }
            finally
            {
                e.Display.ZBiasMode = bias;
                e.Display.PopDepthWriting();
            }
        }
        finally
        {
            muted.Dispose();
            select.Dispose();
        }
    }
}
