/*
 * Checks each Pro tool's options, then runs the tool against patterns or a source mesh and returns
 * a PanelOutcome. Run rejects values out of range. It sends the four mesh tools to MeshOperation,
 * which works on the family's source object. The other tools work on patterns taken from the work
 * set or from the active family. Those patterns then go to export, check, strain or layout; every
 * other supported id runs the layout branch. Runs that change the document are wrapped in an
 * ExpertOperationGuard, and its Restore is called when a command fails or throws.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.UI;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net.Http;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CynoVel;

/// <summary>
/// Options of the Pro tools that ExpertTools runs; each tool reads only its own. A null
/// DocumentUnits means the DXF units were not chosen. WorkSet is set only in work set scope.
/// </summary>
internal sealed record ExpertToolOptions
{
    /// <summary>
    /// Only the strain tool reads this, and Run accepts it only if it is one of StrainActions.
    /// </summary>
    internal string Action { get; set; } = "";
    internal double Limit { get; set; }
    internal double Width { get; set; }
    internal double Gap { get; set; }
    internal double Tolerance { get; set; }
    internal double MaxEdge { get; set; }
    internal double MaxPerimeter { get; set; }
    internal double TargetVertices { get; set; }
    internal double MaxDeviation { get; set; }
    internal bool Original { get; set; }
    internal string File { get; set; } = "";
    /// <summary>
    /// Export passes 1 for both null and true, so only an explicit false selects the other DXF unit
    /// mode.
    /// </summary>
    internal bool? DocumentUnits { get; set; }
    internal bool Rows { get; set; }
    internal bool Overwrite { get; set; }
    internal string Language { get; set; } = "auto";
    internal WorkingFamily[]? WorkSet { get; set; }

    /// <summary>
    /// Numbers come from the recipe; the hole, vertex and deviation limits are the mesh commands'
    /// own defaults.
    /// </summary>
    internal static ExpertToolOptions Defaults(string toolId, BuildRecipe recipe) => new()
    {
        Action = toolId == "strain" ? ExpertTools.StrainActions[0] : "", Limit = recipe.StrainLimitPercent,
        Width = recipe.WidthMm, Gap = recipe.GapMm, Tolerance = recipe.MeshToleranceMm, MaxEdge = recipe.MaxEdgeMm,
        MaxPerimeter = 50, TargetVertices = 1500, MaxDeviation = 0.1
    };
}

internal static class ExpertTools
{
    /// <summary>
    /// Defaults takes index 0, so Report is the strain tool's starting action.
    /// </summary>
    internal static readonly string[] StrainActions = ["Report", "Map", "Check", "Clear"];

    internal static bool Supports(string id)
    {
        return id is "check" or "strain" or "layout" or "export" or "reduce" or "prepare" or "meshCheck" or "closeHole";
    }
    /// <summary>
    /// These ids need no patterns, because Run hands them to MeshOperation before it resolves any
    /// targets.
    /// </summary>
    internal static bool MeshTool(string id) => id is "prepare" or "meshCheck" or "closeHole" or "reduce";

    internal static PanelOutcome Run(RhinoDoc doc, PanelContext ctx, ProToolSpec spec, ExpertToolOptions o)
    {
        // Bounds are inclusive, and NaN or infinity always fails because of the IsFinite check.
        static bool Valid(double value, double min, double max) => double.IsFinite(value) && value >= min && value <= max;
        // Each clause applies only to its own tool id, and tools not listed skip validation.
        // Reduce also needs a whole vertex count from 3 to 1500, so 1200.5 fails the Truncate
        // comparison.
        if (spec.Id == "strain" && (!StrainActions.Contains(o.Action) || !Valid(o.Limit, 0.001, 1000)) || spec.Id == "layout" && (!Valid(o.Width, 0, 1000000000) || !Valid(o.Gap, 0, 1000000000)) || spec.Id == "prepare" && (!Valid(o.Tolerance, .000001, 1000) || !Valid(o.MaxEdge, 0, 1000000)) || spec.Id == "closeHole" && !Valid(o.MaxPerimeter, .001, 1000000) || spec.Id == "reduce" && (!Valid(o.TargetVertices, 3, 1500) || o.TargetVertices != Math.Truncate(o.TargetVertices) || !Valid(o.MaxDeviation, 1e-9, 1000000))) return new(Result.Failure, "pro.tools.badOptions");
        PanelText text = new(o.Language);
        if (MeshTool(spec.Id)) return MeshOperation(doc, ctx, spec, o, text);
        // The work set is used only when it is set and WorkingFamilies supports this tool;
        // otherwise the code takes the active family's patterns that still exist and are not
        // deleted.
        bool unified = WorkingFamilies.Supports(spec.Id) && o.WorkSet != null;
        RhinoObject[] targets = unified ? WorkingFamilies.Resolve(doc, o.WorkSet) : [.. ctx.Family!.Patterns.Select(p => doc.Objects.FindId(p.Id)).Where(p => p != null && !p.IsDeleted)];
        if (targets.Length == 0) return new(Result.Failure, "state.needPattern");
        var ids = targets.Select(p => p.Id).ToArray();
        if (spec.Id == "export")
        {
            if (string.IsNullOrWhiteSpace(o.File)) return new(Result.Failure, "pro.tools.needFile");
            // When Rows is true the argument is 0, and when it is false the argument is 1.
            ExportCommand.Save(doc, targets, o.File, o.DocumentUnits != false ? 1 : 0, o.Rows ? 0 : 1, o.Overwrite);
            // The outcome reports the absolute path, so a relative File is resolved against the
            // current directory.
            string file = Path.GetFullPath(o.File);
            return new(Result.Success, "dxf.savedFull", null, null, null, [file], file);
        }
        if (spec.Id == "check")
        {
            // Each issue starts with the pattern name, if there is one, and the first 8 characters
            // of its Guid, as in "Back · 1a2b3c4d: detail".
            List<string> issues = [.. targets.SelectMany(p => PatternCheckCommand.Inspect(doc, p).Select(i => (string.IsNullOrWhiteSpace(p.Name) ? "" : p.Name + " · ") + p.Id.ToString()[..8] + ": " + i.Detail))];
            // Overlap between patterns is tested only in work set scope, and only when no
            // per-pattern issue was found.
            if (unified && issues.Count == 0 && ExportCommand.HasOverlap(doc, ids)) issues.Add(text.Get("export.overlap"));
            string summary = unified ? text.Get("batch.checkSummary", o.WorkSet!.Length, targets.Length) : text.Get("pro.tools.checkSummary", targets.Length);
            // The summary becomes the detail only when the check passes; a failed check lists the
            // issues instead.
            return new(issues.Count == 0 ? Result.Success : Result.Failure, issues.Count == 0 ? "pro.tools.checkPassed" : "pro.tools.checkFailed", Detail: issues.Count == 0 ? summary : string.Join("\n", issues));
        }
        if (spec.Id == "strain")
        {
            using ExpertOperationGuard? guard = o.Action is "Map" or "Clear" ? new(doc) : null;
            try
            {
                // The limit is written with "R" and the invariant culture, so 2.5 becomes
                // "_LimitPercent=2.5" with a dot in every locale.
                var outcome = PanelOperations.RunOnIds(doc, ids, "_Action=" + o.Action + " _LimitPercent=" + o.Limit.ToString("R", System.Globalization.CultureInfo.InvariantCulture), true, "OPLStrain");
                if (outcome.Result != Result.Success) { guard?.Restore(); return outcome with { Selected = null, Message = "pro.tools.mapFailed" }; }
                if (o.Action == "Report")
                {
                    // The strain figures are collected after the command has run, so they describe
                    // its result.
                    var summary = PanelOperations.AggregateStrain(doc, targets, o.Limit);
                    return outcome with { Detail = text.Get("pro.tools.strainSummary", summary.Minimum.ToString("G6", text.Culture), summary.Maximum.ToString("G6", text.Culture), summary.Above, summary.Faces, summary.Reversed) };
                }
                return outcome with { Detail = text.Get("pro.tools.strainDone", text.Get("pro.action." + o.Action)) };
            }
            catch
            {
                guard?.Restore();
                throw;
            }
        }
        // The scale turns millimetres into model units; a centimetre model gives 0.1, so a 1 mm
        // gap becomes 0.1.
        double unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        // In a millimetre model with a 0.01 tolerance, a 0.02 mm gap is rejected because it is not
        // larger than 0.02.
        if (o.Gap * unitScale <= 2 * doc.ModelAbsoluteTolerance) return new(Result.Failure, "pro.tools.gapSmall");
        // Every pattern and its linked exports are checked before anything changes, so a locked
        // object stops the run with nothing modified.
        foreach (var target in targets)
        {
            RequireEditable(doc, target);
            foreach (var export in LinkedExport.Validate(doc, target, LinkedPattern.Read(doc, target), true, true)) RequireEditable(doc, export);
        }
        // Linked traces must also be editable, and each one runs its Check action before the
        // layout moves the patterns.
        foreach (var trace in LinkedTrace.ForPatterns(doc, ids))
        {
            RequireEditable(doc, trace);
            LinkedTrace.Execute(doc, trace, "Check");
        }
        var targetIds = ids.Select(id => id.ToString()).ToHashSet();
        // Strain maps belong to a target when their CynoVel.StrainPatternId user string matches
        // the target's id text.
        var strainMaps = CalculationSnapshot.Objects(doc).Where(obj => targetIds.Contains(obj.Attributes.GetUserString("CynoVel.StrainPatternId") ?? "")).ToArray();
        foreach (var map in strainMaps) RequireEditable(doc, map);
        using var layoutGuard = new ExpertOperationGuard(doc);
        try
        {
            // Each map's own StrainLimitPercent is read before the layout, with o.Limit as the
            // fallback. The parse cannot fail, because the string matched a target id above.
            var strainLimits = strainMaps.Select(m => (Guid.Parse(m.Attributes.GetUserString("CynoVel.StrainPatternId")!), LinkedPattern.Number(m.Attributes, "StrainLimitPercent", o.Limit))).ToArray();
            // A layout boundary is given only in work set scope; family scope passes null.
            Rhino.Geometry.BoundingBox? boundary = unified ? WorkingFamilies.LayoutBoundary(doc, targets, o.WorkSet!) : null;
            PanelOperations.ApplyLayoutDirect(doc, ids, o.Width, o.Gap, ctx.Family!.Active3D?.Id ?? Guid.Empty, boundary);
            LinkedTrace.RebuildForPatterns(doc, ids);
            // After the layout, the maps are rebuilt for their patterns using the limits captured
            // earlier.
            foreach (var item in strainLimits) StrainCommand.SetMaps(doc, [doc.Objects.FindId(item.Item1)], item.Item2, true);
            // Patterns are returned as the selection only in family scope.
            return new(Result.Success, "pro.tools.layoutDone", unified ? null : ids);
        }
        catch
        {
            layoutGuard.Restore();
            throw;
        }
    }
    private static void RequireEditable(RhinoDoc doc, RhinoObject obj)
    {
        // If the layer index finds no layer, the comparison is false and the layer counts as
        // unlocked.
        if (obj.IsLocked || obj.IsReference || doc.Layers.FindIndex(obj.Attributes.LayerIndex)?.IsLocked == true) throw new SourceCheckException("state.editable", "A required object or layer is locked.");
    }
    private static PanelOutcome MeshOperation(RhinoDoc doc, PanelContext ctx, ProToolSpec spec, ExpertToolOptions o, PanelText text)
    {
        // Original forces the original source; otherwise the prepared mesh is used, falling back
        // to the original.
        RhinoObject? source = o.Original ? ctx.Family!.OriginalSource : ctx.Family!.PreparedMesh ?? ctx.Family.OriginalSource;
        if (source == null) return new(Result.Failure, "state.invalidSelection");
        SourceFreshness.RequireCurrent(doc, source);
        // Only prepare accepts a source that is not a mesh.
        if (spec.Id != "prepare" && source.Geometry is not Mesh) return new(Result.Failure, "state.needMesh");
        if (spec.Id == "meshCheck")
        {
            using Mesh input = ((Mesh)source.Geometry).DuplicateMesh();
            if (!MeshCheckCommand.ValidInput(input)) return new(Result.Failure, "source.invalid");
            MeshCheckCommand.Prepare(input);
            var inspection = MeshCheckCommand.InspectPrepared(input);
            return new(inspection.Passed ? Result.Success : Result.Failure, inspection.Passed ? "pro.tools.checkPassed" : "pro.tools.checkFailed", Detail: text.Get("pro.tools.meshSummary", inspection.Vertices, inspection.Faces, inspection.Components, inspection.Boundary, inspection.Degenerate.Length, inspection.NonManifold.Length, inspection.Closed.Length, inspection.Winding.Length, inspection.Junctions.Length));
        }
        string Num(double m) => m.ToString("R", CultureInfo.InvariantCulture);
        string options = spec.Id switch
        {
            "prepare" => "_ToleranceMm=" + Num(o.Tolerance) + " _MaxEdgeMm=" + Num(o.MaxEdge),
            "closeHole" => "_MaxPerimeterMm=" + Num(o.MaxPerimeter),
            _ => "_TargetVertices=" + Num(o.TargetVertices) + " _MaxDeviationMm=" + Num(o.MaxDeviation)
        };
        // The ids present before the command let the code tell afterwards which object is new.
        var before = CalculationSnapshot.Objects(doc).Select(p => p.Id).ToHashSet();
        Layer sourceLayer = doc.Layers.FindIndex(source.Attributes.LayerIndex);
        // A layer that cannot be found counts as visible here, so it is never toggled.
        bool hidden = sourceLayer?.IsVisible == false;
        using var guard = new ExpertOperationGuard(doc);
        try
        {
            PanelOutcome outcome;
            Guid produced = Guid.Empty;
            try
            {
                // The hidden source layer is shown only while the command runs, and the finally
                // block hides it again whether the command succeeds or throws.
                if (hidden) { sourceLayer!.IsVisible = true; doc.Layers.Modify(sourceLayer, sourceLayer.Index, true); }
                outcome = PanelOperations.RunOnIds(doc, [source.Id], options, false, spec.Command);
                if (outcome.Result == Result.Success)
                {
                    // Exactly one new object tagged as prepared from this source must appear, or
                    // the run throws and the guard restores the document.
                    var created = CalculationSnapshot.Objects(doc).Where(p => !before.Contains(p.Id) && p.Attributes.GetUserString("CynoVel.PreparedFrom") == source.Id.ToString()).ToArray();
                    if (created.Length != 1) throw new InvalidOperationException("Preparation did not produce one separate copy.");
                    var obj = created[0];
                    using var attributes = obj.Attributes.Duplicate();
                    int target = ctx.Family.OriginalSource?.Attributes.LayerIndex ?? doc.Layers.CurrentLayerIndex;
                    // If the original source sits on the hidden source layer, or the chosen layer
                    // is missing or hidden, the copy goes to the current layer so that it stays
                    // visible.
                    if ((hidden && target == sourceLayer!.Index) || doc.Layers.FindIndex(target)?.IsVisible != true) target = doc.Layers.CurrentLayerIndex;
                    attributes.LayerIndex = target;
                    if (!doc.Objects.ModifyAttributes(obj.Id, attributes, true)) throw new InvalidOperationException("Could not show the prepared copy.");
                    produced = obj.Id;
                }
            }
            finally { if (hidden) { sourceLayer!.IsVisible = false; doc.Layers.Modify(sourceLayer!, sourceLayer.Index, true); } }
            // A failed command is rolled back, and no selection is returned.
            if (outcome.Result != Result.Success) { guard.Restore(); return outcome with { Selected = null }; }
            return new(Result.Success, "pro.tools.prepared", [produced], null, null, null, null, produced);
        }
        catch { guard.Restore(); throw; }
    }
}
