/*
 * Runs the panel's pattern operations, either by scripting plug-in commands on explicit object ids
 * or by editing the Rhino document directly. RunOnIds builds a command macro with the options,
 * `_SelID` entries and an optional `_Enter`, runs it, and reads the result from the matching
 * `EndCommand` event. Building or updating a pattern happens in three phases.
 * PrepareCalculationInput reads the document on the main thread into a CalculationJob.
 * SolveCalculationJob reads only that job and produces flattened UVs. CommitCalculationJob writes
 * into a staging document, regenerates outlines, marks, layout, traces and strain maps, then
 * applies the result. Objects are looked up again by id after each change, because instances held
 * from before a Replace go stale.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel;

/// <summary>Deterministic, localized command runs hidden behind the one panel workflow.</summary>
internal static partial class PanelOperations
{
    // Test-only seams for the cancellation / connection-loss gates; never set in production.
    internal static Action<CancellationToken> TestSolveCheckpoint;
    /// <summary>
    /// The returned text is added at the very end of the macro, after any `_SelID` list and
    /// `_Enter`. A null or whitespace result adds nothing.
    /// </summary>
    internal static Func<string, string> TestProInput;               // extra _Pro responses per command

    /// <summary>
    /// Used both as a full layer path in EnsureHelperLayer and as a plain layer name in
    /// ResolveVisibleLayerIndex. Helper meshes go on this layer, and patterns are kept off it.
    /// </summary>
    const string HelperLayerName = "OPL 3D-сетка";

    /// <summary>
    /// Sends every object in the panel's selection and passes the request's StillActive check, so a
    /// panel that is no longer active cancels the operation before the script starts.
    /// </summary>
    internal static PanelOutcome Run(PanelRequest request, string options, bool multiple, string command)
        => RunOnIds(request.Document, request.Context.Selected.Select(o => o.Id).ToArray(),
            options, multiple, command, request.StillActive);

    /// <summary>Internal (non-panel) version: runs an operation on an explicit id list without the panel.</summary>
    internal static PanelOutcome RunOnIds(RhinoDoc doc, Guid[] ids, string options, bool multiple, string command, Func<bool> stillActive = null)
    {
        // The macro is built up as "_Command options ids". For example, command OPLTag with
        // options `_Text "A" _Face=3` and one id gives `_OPLTag _Text "A" _Face=3 _SelID <guid>`.
        string script = "_" + command;
        if (!string.IsNullOrWhiteSpace(options)) script += " " + options;
        // Ids are sent only when the command takes several objects or exactly one id was given.
        // With two ids and multiple false, no `_SelID` is written and the command prompts on its
        // own.
        if (ids.Length > 0 && (multiple || ids.Length == 1))
            script += " " + string.Join(" ", ids.Select(id => "_SelID " + id));
        // A multi-object selection stays open until `_Enter`, so it is added only after at least
        // one `_SelID`.
        if (multiple && ids.Length > 0) script += " _Enter";
        var testPro = TestProInput?.Invoke(command);
        if (!string.IsNullOrWhiteSpace(testPro)) script += " " + testPro;
        // Stays null if no matching EndCommand fires, and is then reported as Failure.
        Result? completed = null;
        // Clears the current selection so that previously selected objects do not join the ones
        // named by `_SelID`.
        doc.Objects.UnselectAll();
        // Only the end of this command in this document counts. Nested commands and commands in
        // other documents cannot overwrite the captured result.
        EventHandler<CommandEventArgs> watch = (_, e) =>
        {
            if (e.DocumentRuntimeSerialNumber == doc.RuntimeSerialNumber && e.CommandEnglishName == command)
                completed = e.CommandResult;
        };
        // Subscribes before the script runs. The finally block always unsubscribes, including when
        // the early cancel return is taken.
        Command.EndCommand += watch;
        try
        {
            // The activity check runs after subscribing but before anything is changed. A panel
            // that has closed gets Cancel with no selection.
            if (stillActive != null && !stillActive()) return new PanelOutcome(Result.Cancel, null, null, null);
            // The result is read right after RunScript returns, so only an EndCommand raised
            // during this call is captured.
            RhinoApp.RunScript(doc.RuntimeSerialNumber, script, false);
            // The given ids become the outcome's selection, or null when no ids were given.
            return new PanelOutcome(completed ?? Result.Failure, null, ids.Length > 0 ? ids : null, null);
        }
        finally { Command.EndCommand -= watch; }
    }

    /// <summary>
    /// Re-reads the objects by id, because held instances go stale after Replace. Missing and
    /// deleted objects are skipped.
    /// </summary>
    internal static RhinoObject[] FreshObjects(RhinoDoc doc, IEnumerable<Guid> ids) =>
        ids.Select(id => doc.Objects.FindId(id)).Where(o => o != null && !o.IsDeleted).ToArray();

    /// <summary>
    /// Runs one Pro tool. Mark, material and ExpertTools options go to their own runner; the
    /// other tools (the cuts) run their command on the family's live pieces with the cut options.
    /// </summary>
    internal static PanelOutcome RunPro(RhinoDoc doc, PanelContext ctx, ProToolSpec spec, BuildRecipe recipe,
        ExpertCutOptions cut, ExpertMarkOptions mark, ExpertMaterialOptions material, ExpertToolOptions tools)
    {
        // Option objects are checked in a fixed order: mark, material, tools. The first non-null
        // one decides the runner, and the cut options are only used when all three are null.
        if (mark != null) return ExpertMarks.Run(doc, ctx, spec, recipe, mark);
        if (material != null) return ExpertMaterials.Run(doc, ctx, spec, material);
        if (tools != null) return ExpertTools.Run(doc, ctx, spec, tools);
        // Only family pieces that still exist and are not deleted are passed to the command.
        var ids = FreshObjects(doc, ctx.Family.Patterns.Select(p => p.Id)).Select(p => p.Id).ToArray();
        // A spec without a command, or a family with no live pieces, fails with the needPattern
        // message key.
        if (string.IsNullOrEmpty(spec.Command) || ids.Length == 0) return new PanelOutcome(Result.Failure, "state.needPattern");
        // Only the commands that have a Space or Subdivide option are given one.
        var options = spec.MacroOptions;
        // For example, empty MacroOptions with SourceSpace set and command OPLCut gives "
        // _Space=Source". The Trim below then removes the leading space.
        if (cut.SourceSpace && spec.Command is "OPLCut" or "OPLCurveCut" or "OPLSplitPoint") options += " _Space=Source";
        if (cut.Subdivide && spec.Command is "OPLPlaneCut" or "OPLCurveCut") options += " _Subdivide=Yes";
        // The cut's own Multiple flag decides whether all ids are sent followed by `_Enter`.
        return RunOnIds(doc, ids, options.Trim(), spec.Multiple, spec.Command);
    }

    /// <summary>
    /// Runs a command that creates one new mesh, and finds that mesh by a user string (`link`) on
    /// its attributes that holds the source id. The command's own return value is not used to
    /// locate the output.
    /// </summary>
    static PanelOutcome Created(PanelRequest request, string command, string options, string link, bool multiple)
    {
        // One is the single object in the panel context. Its id is the value the new mesh must
        // carry under `link`.
        var source = request.Context.One.Id;
        // Records the meshes already linked to this source, so that meshes from earlier runs are
        // not taken as this run's output.
        var old = request.Document.Objects.GetObjectList(ObjectType.Mesh)
            .Where(o => o.Attributes.GetUserString(link) == source.ToString()).Select(o => o.Id).ToHashSet();
        var result = Run(request, options, multiple, command);
        // A failed command, or a panel that closed during the command, returns the command outcome
        // unchanged.
        if (result.Result != Result.Success || !request.StillActive()) return result;
        // New meshes are those linked to the source that were not in the earlier set.
        var created = request.Document.Objects.GetObjectList(ObjectType.Mesh)
            .Where(o => o.Attributes.GetUserString(link) == source.ToString() && !old.Contains(o.Id))
            .Select(o => o.Id).ToArray();
        // Exactly one new linked mesh counts as success and becomes the selection. Zero or several
        // give Failure, even when the command reported success.
        return created.Length == 1
            ? new PanelOutcome(Result.Success, null, created, null)
            : new PanelOutcome(Result.Failure, null, null, null);
    }

    /// <summary>
    /// Passes the panel's tolerance and maximum-edge fields as millimetre options, and finds the
    /// output through its PreparedFrom link.
    /// </summary>
    internal static PanelOutcome Prepare(PanelRequest r) =>
        Created(r, "OPLMeshPrepare", "_ToleranceMm=" + r.Number(PanelCatalog.Tolerance) + " _MaxEdgeMm=" +
            r.Number(PanelCatalog.MaxEdge), "CynoVel.PreparedFrom", false);

    /// <summary>
    /// Passes the first field of the closeHole catalog entry as the maximum hole perimeter. The
    /// output is linked by PreparedFrom, like a prepared mesh.
    /// </summary>
    internal static PanelOutcome CloseHole(PanelRequest r) =>
        Created(r, "OPLMeshCloseHole", "_MaxPerimeterMm=" + r.Number(PanelCatalog.Get("closeHole").Fields[0]),
            "CynoVel.PreparedFrom", false);

    /// <summary>
    /// Flattens the single source. For the cotton choice, it also saves on the new pattern the same
    /// material values that were passed to the command.
    /// </summary>
    internal static PanelOutcome Flatten(PanelRequest r)
    {
        // The cotton flag selects an isotropic spring solve with fixed values. Otherwise a
        // conformal flattening is requested, with no material.
        var cotton = r.Cotton;
        string options = cotton
            ? "_Method=IsotropicSpring _Poisson=0.196 _YoungNPerM=3170 _ThicknessMm=0 _PreserveBoundaries=Yes"
            : "_Method=Conformal";
        // Multiple is true, so the source id is followed by `_Enter`. The new pattern is found by
        // its SourceId link.
        var created = Created(r, "OPLFlatten", options, "CynoVel.SourceId", true);
        // A material is saved only after a successful cotton flatten while the panel is still
        // active.
        if (created.Result != Result.Success || !cotton || !r.StillActive()) return created;
        var pattern = r.Document.Objects.FindId(created.Selected[0]);
        // These values repeat the macro options above, so the saved material describes the solve
        // that was actually run.
        var material = new MaterialSettings { Label = "Cotton 1", Poisson = 0.196,
            YoungNPerM = 3170, ThicknessMm = 0, PreserveBoundaries = true };
        // Keeps the new pattern as the selection but reports the result of saving the material.
        return created with { Result = MaterialCommand.Save(r.Document, pattern, material) };
    }

    /// <summary>
    /// Lets the user pick one source object interactively and returns its id as the selection.
    /// </summary>
    internal static PanelOutcome Pick(PanelRequest r)
    {
        using var get = new GetObject();
        get.SetCommandPrompt(r.Text.Get("state.pick"));
        // The type filter lets surfaces, breps, polysurfaces and meshes through, and the custom
        // filter below narrows them to what PanelContext accepts as a source.
        get.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Mesh;
        get.SubObjectSelect = false;
        // Preselected objects are not taken, so the user always picks in this prompt.
        get.EnablePreSelect(false, true);
        get.SetCustomGeometryFilter((obj, _, _) => PanelContext.IsSource(obj));
        // Escape or any other non-object result returns the getter's command result, with no
        // selection.
        if (get.Get() != GetResult.Object) return new PanelOutcome(get.CommandResult());
        // Returns only the id. The caller looks the object up again whenever it needs it.
        return new PanelOutcome(Result.Success, null, new[] { get.Object(0).ObjectId });
    }

    /// <summary>
    /// Places a text tag on the selected pattern through the OPLTag command, at the face nearest
    /// the centre of its bounding box.
    /// </summary>
    internal static PanelOutcome Tag(PanelRequest r)
    {
        var pattern = r.Context.One;
        var data = LinkedPattern.Read(r.Document, pattern);
        // CenterFace is computed on the flattened pattern mesh, and its index is sent as `_Face`.
        var mesh = (Mesh)pattern.Geometry; int face = CenterFace(mesh);
        // The linked data must have one face-source entry for each mesh face. Otherwise the
        // pattern is reported as invalid before any command runs.
        if (data.FaceSources.Length != mesh.Faces.Count)
            return new PanelOutcome(Result.Failure, "pattern.invalid");
        // The tag is put inside double quotes in the macro, so a quote, line break or NUL would
        // end or split the argument. Such text is rejected.
        if (r.Tag != null && r.Tag.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0)
            return new PanelOutcome(Result.Failure, "state.badText");
        // The face index is written with the invariant culture, so the macro text does not depend
        // on the user's number format.
        return Run(r, "_Text \"" + r.Tag + "\" _Face=" + face.ToString(CultureInfo.InvariantCulture), false, "OPLTag");
    }

    /// <summary>
    /// Computes a strain report for the one selected pattern with the panel's limit. No command is
    /// run, and the report travels as the outcome's fourth value.
    /// </summary>
    internal static PanelOutcome Strain(PanelRequest r) =>
        new(Result.Success, null, null, StrainCommand.Report(r.Document, r.Context.One, r.Value(PanelCatalog.StrainLimit)));

    internal static PanelOutcome Export(PanelRequest r)
    {
        try
        {
            // A locked family operates on every confirmed piece, but only on those pieces.
            var objects = r.Context.Family.Patterns.Length > 0
                ? FreshObjects(r.Document, r.Context.Family.Patterns.Select(p => p.Id))
                : r.Context.Selected;
            // When the DocumentUnits flag is set the first flag is 1, and when Rows is set the
            // second flag is 0, so row mode turns into 0 and its absence into 1.
            ExportCommand.Save(r.Document, objects, r.Path,
                r.DocumentUnits ? 1 : 0, !r.Rows ? 1 : 0, r.Overwrite);
            // The message arguments hold only the file name, not the full path. In the catch
            // below, only the overlap code becomes a handled failure, and other
            // SourceCheckException codes propagate.
            return new PanelOutcome(Result.Success, "dxf.saved", null, null,
                r.Rows ? "dxf.modeRows" : "state.done", new object[] { Path.GetFileName(r.Path) });
        }
        catch (SourceCheckException ex) when (ex.Code == "export.overlap")
        { return new PanelOutcome(Result.Failure, ex.Code, null, null, "state.overlap"); }
    }

    /// <summary>
    /// Combines the strain reports of several pieces. For example, piece ranges -1.2..3.0 and
    /// -0.5..4.1 give -1.2..4.1, and the counts of faces above the limit, all faces and reversed
    /// faces are summed.
    /// </summary>
    internal static StrainCommand.Summary AggregateStrain(RhinoDoc doc,
        IReadOnlyList<RhinoObject> patterns, double limitPercent)
    {
        // No pieces means no summary (null), rather than a summary made of infinities.
        if (patterns == null || patterns.Count == 0) return null;
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        int above = 0, faces = 0, reversed = 0;
        foreach (var source in patterns)
        {
            // Pieces are looked up again by id, and missing or deleted ones are skipped instead of
            // failing the whole summary.
            var fresh = doc.Objects.FindId(source.Id);
            if (fresh == null || fresh.IsDeleted) continue;
            var result = StrainCommand.Report(doc, fresh, limitPercent);
            min = Math.Min(min, result.Minimum); max = Math.Max(max, result.Maximum);
            above += result.Above; faces += result.Faces; reversed += result.Reversed;
        }
        // If every piece was skipped, or had no faces, null is returned. Callers then show zeros.
        if (faces <= 0) return null;
        return new StrainCommand.Summary(min, max, above, faces, reversed);
    }

    /// <summary>Toggle the per-face visualization for an already-built family without re-solving.</summary>
    internal static PanelOutcome ToggleStrainMap(RhinoDoc doc,
        IReadOnlyList<RhinoObject> patterns, double limitPercent, bool enable)
    {
        // A list with no pieces fails with needPattern before any command runs.
        if (patterns == null || patterns.Count == 0)
            return new PanelOutcome(Result.Failure, "state.needPattern");
        var ids = patterns.Select(p => p.Id).ToArray();
        // The "R" format keeps the limit exact in the macro text, for example 2.5 stays "2.5"
        // whatever the user's culture.
        var option = enable
            ? "_Action=Map _LimitPercent=" + limitPercent.ToString("R", CultureInfo.InvariantCulture)
            : "_Action=Clear";
        // Sent as a multi-object run, so every piece id is listed and then `_Enter`.
        var result = RunOnIds(doc, ids, option, true, "OPLStrain");
        doc.Views.Redraw();
        // The outcome's selection is all the given ids, whatever the command reported.
        return result with { Selected = ids };
    }

    /// <summary>Reduce the panel's prepared mesh once, then keep it by saving a separate source snapshot.</summary>
    internal static PanelOutcome ReducePreparedMesh(RhinoDoc doc, PanelFamily family)
    {
        // Uses the family's prepared mesh. When there is none, it uses the original source, but
        // only if that source is itself a mesh.
        var prepared = family.PreparedMesh
            ?? (family.OriginalSource?.Geometry is Mesh ? family.OriginalSource : null);
        if (prepared == null) return new PanelOutcome(Result.Failure, "state.needMesh");
        // Rhino needs a selectable display for manual reduction. Show it transiently, then leave the
        // helper layer as it was.
        var layer = doc.Layers.FindIndex(prepared.Attributes.LayerIndex);
        // A mesh on a hidden layer cannot be picked, so its layer is shown for the duration of the
        // command and hidden again afterwards.
        bool hidden = layer != null && !layer.IsVisible;
        if (hidden) { layer.IsVisible = true; doc.Views.Redraw(); }
        // The ids of all meshes before the command, used to recognise the snapshot that the
        // reduction adds.
        var before = doc.Objects.GetObjectList(ObjectType.Mesh).Select(o => o.Id).ToHashSet();
        // The 1500-vertex target matches the vertex limit that PrepareCalculationInput enforces
        // before a solve.
        var result = RunOnIds(doc, new[] { prepared.Id }, "_TargetVertices=1500", false, "OPLMeshReduce");
        // Restores only the visibility that this method changed. A layer that was already visible
        // is left alone.
        if (hidden) layer.IsVisible = false;
        // The snapshot is a mesh that did not exist before and carries a PreparedFrom link. The
        // first such mesh found is taken.
        var snapshot = doc.Objects.GetObjectList(ObjectType.Mesh)
            .FirstOrDefault(o => !before.Contains(o.Id) && o.Attributes.GetUserString("CynoVel.PreparedFrom") != null);
        if (snapshot != null)
        {
            // The snapshot's helper layer is hidden when the family still has its original source,
            // and visible otherwise.
            MoveObjectToHelperLayer(doc, snapshot, family.OriginalSource != null);
            return new PanelOutcome(Result.Success, null, new[] { snapshot.Id });
        }
        // Without a new snapshot, the command's own outcome is returned unchanged.
        return result;
    }

    /// <summary>
    /// Runs the three phases one after another on the calling thread, and discards the metrics.
    /// </summary>
    internal static PanelOutcome BuildOrUpdatePattern(RhinoDoc doc,
        PanelContext context, BuildRecipe recipe)
    {
        var prepared = PrepareCalculationInput(doc, context, recipe);
        var solved = SolveCalculationJob(prepared);
        return CommitCalculationJob(doc, prepared, solved, out _);
    }

    /// <summary>Main-thread read-only phase. Heavy meshing stays here because Rhino's mesher is host-owned.</summary>
    internal static CalculationJob PrepareCalculationInput(RhinoDoc doc,
        PanelContext context, BuildRecipe recipe)
    {
        // Only the length units accepted by StandardUnits are allowed, since all millimetre values
        // below are scaled with the document's unit scale.
        if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem))
            throw new SourceCheckException("units.invalid", "Standard length units are required.");
        // Accepted ranges: allowance, width and maximum edge zero or more, gap strictly positive,
        // and mesh tolerance at least 1e-6 mm. A maximum edge of 0 later switches the mesher to
        // simple planes.
        if (recipe.AllowanceMm < 0 || recipe.GapMm <= 0 || recipe.WidthMm < 0 || recipe.MeshToleranceMm < 0.000001 || recipe.MaxEdgeMm < 0)
            throw new ArgumentException("Invalid numeric recipe parameters.");
        // Material() is called here only so that invalid custom values throw early. Its return
        // value is discarded.
        if (recipe.MaterialMode != CalculationMaterialMode.Saved &&
            recipe.Method != "Conformal")
            recipe.Material(); // validates custom bounds without mutating a saved material
        var family = context.Family;
        // Without active work, the family has no locked source to calculate from.
        if (!family.HasActiveWork)
            throw new SourceCheckException("state.invalidSelection", "Locked 3D surface is missing or unavailable.");
        // When the family is not pinned, every raw selected object that counts as a source must
        // match its recorded geometry stamp.
        if (!family.IsPinned)
            foreach (var raw in context.RawSelected.Where(PanelContext.IsSource))
                SourceFreshness.RequireCurrent(doc, raw);
        // Read now, so the commit knows whether to clear and redraw strain maps around the change.
        bool hadStrainMap = family.HasStrainMap;
        // Only live patterns are kept. Null and deleted entries do not take part in the update or
        // the rebuild.
        var patternIds = family.Patterns.Where(p => p != null && !p.IsDeleted).Select(p => p.Id).ToArray();
        if (recipe.MaterialMode == CalculationMaterialMode.Saved)
        {
            // Default Saved mode is a repair/update path, not a promotion of the proposed recipe.
            if (patternIds.Length == 0 || patternIds.Any(id =>
                MaterialSettings.Read(doc.Objects.FindId(id).Attributes) == null))
                throw new SourceCheckException("state.needSaved",
                    "Every piece needs an assigned material.");
        }
        // The pattern title falls back from the original source's name, to the prepared mesh's
        // name, to "Pattern".
        string fallbackTitle = family.OriginalSource?.Name ?? family.PreparedMesh?.Name ?? "Pattern";
        // The 3D anchor is the original source, or else the prepared mesh. When both are missing,
        // the first pattern's stored SourceId is tried.
        var anchor3d = family.OriginalSource ?? family.PreparedMesh;
        if (anchor3d == null && family.Patterns.Length > 0 &&
            Guid.TryParse(LinkedPattern.Read(doc, family.Patterns[0]).SourceId, out var sourceLink))
            anchor3d = doc.Objects.FindId(sourceLink);
        // The target layer is chosen from the original source when there is one, and otherwise
        // from the anchor.
        int visibleLayerIndex = ResolveVisibleLayerIndex(doc, family.OriginalSource ?? anchor3d);
        // The anchor must exist, not be deleted, and be of a type PanelContext accepts as a
        // source.
        if (anchor3d == null || anchor3d.IsDeleted || !PanelContext.IsSource(anchor3d))
            throw new SourceCheckException("source.missing", "The original 3D source is missing or unsupported.");
        // The anchor's geometry must still match its stamp, so a changed 3D model stops the
        // calculation here.
        SourceFreshness.RequireCurrent(doc, anchor3d);
        var prepared = family.PreparedMesh;
        bool preparedPreferred = family.PreparedPreferred;
        // A preferred prepared mesh is reused as input, so it must be current too, unless a
        // rebuild from 3D is forced.
        if (preparedPreferred && !recipe.ForceRebuildFrom3D)
            SourceFreshness.RequireCurrent(doc, prepared);
        // A prepared mesh that records PreparedFrom needs its original source still present.
        // Otherwise the calculation stops as source.missing.
        if (!string.IsNullOrEmpty(prepared?.Attributes.GetUserString("CynoVel.PreparedFrom")) &&
            (family.OriginalSource == null || family.OriginalSource.IsDeleted))
            throw new SourceCheckException("source.missing", "The original 3D source is missing.");
        // A forced rebuild, or a family with no patterns, always flattens from 3D instead of
        // updating existing pieces.
        bool rebuild = recipe.ForceRebuildFrom3D || !family.HasPatterns;
        bool geometryChanged = false;
        var prepObjId = prepared?.Id ?? Guid.Empty;
        // Remeshing is the default. The existing prepared mesh is kept only when rebuild is not
        // forced, patterns exist or the prepared mesh is preferred, and that mesh is still
        // current. Even then, a Brep anchor is remeshed when its stored tolerance or edge length
        // differs, for example stored 0.5 mm against a requested 0.2 mm.
        bool remesh = true;
        if (!recipe.ForceRebuildFrom3D && (family.HasPatterns || family.PreparedPreferred)
            && prepared != null && SourceFreshness.Current(doc, prepared))
            remesh = !family.PreparedPreferred && !(anchor3d.Geometry is Mesh)
                && ToleranceChanged(prepared, recipe.MeshToleranceMm, recipe.MaxEdgeMm);
        // Both values are in millimetres. PrepareSourceMesh scales them to model units.
        double tol = recipe.MeshToleranceMm, maxEdge = recipe.MaxEdgeMm;
        using Mesh triMesh = remesh
            ? PrepareSourceMesh(doc, anchor3d, tol, maxEdge)
            : ((Mesh)prepared.Geometry).DuplicateMesh();
        // A new triangulation always means a full rebuild, since existing pieces refer to the old
        // mesh's vertices and faces.
        if (remesh)
        {
            rebuild = true;
            // A Brep anchor always counts as changed. A mesh anchor counts as changed only when
            // its CRC differs from the prepared copy.
            geometryChanged = !(anchor3d.Geometry is Mesh base3d) || base3d.DataCRC(0) != triMesh.DataCRC(0);
            // Changed geometry gets a new id, which AddPreparedSnapshot later uses for the
            // snapshot. Unchanged geometry makes the anchor itself serve as the prepared object.
            prepObjId = geometryChanged ? Guid.NewGuid() : anchor3d.Id;
        }
        var sourceId = anchor3d.Id;
        int verts, faces;
        // The checks run on a duplicate, so Prepare's changes never reach triMesh, whose points
        // and faces go into the job.
        using (var copy = triMesh.DuplicateMesh())
        {
            if (!MeshCheckCommand.ValidInput(copy))
                throw new SourceCheckException("source.invalid", "Source mesh contains invalid coordinates or indices.");
            MeshCheckCommand.Prepare(copy);
            var inspection = MeshCheckCommand.InspectPrepared(copy);
            // One of three messages is chosen: too many vertices (limit 1500), a closed surface
            // with no open boundary, or any other topology error.
            if (!inspection.Passed) throw new InvalidOperationException(inspection.Vertices > 1500
                ? $"В 3D-сетке {inspection.Vertices} вершин (предел — 1 500). Упростите её перед развёрткой."
                : inspection.Closed.Length > 0 ? "Замкнутая 3D-поверхность без открытых границ — добавьте шов или срез."
                : "3D-сетка содержит топологические ошибки (неманифолдные рёбра или вырожденные грани).");
            verts = inspection.Vertices; faces = inspection.Faces;
        }

        // On the update path, every piece must still be able to read its source mesh. The first
        // piece that cannot switches the run to a rebuild.
        if (!rebuild && patternIds.Length > 0)
        {
            var children = FreshObjects(doc, patternIds);
            foreach (var p in children)
            {
                try
                {
                    // Only whether the read succeeds matters. The source read here is disposed
                    // right away.
                    var data = LinkedPattern.Read(doc, p);
                    using var src = CutCommand.ReadSource(doc, data, LinkedPattern.ParentPoints(data, doc));
                }
                catch { rebuild = true; break; }
            }
        }

        // The source box is taken from the document's current anchor object. A missing or deleted
        // anchor gives an empty box, and the layout then starts at the origin.
        var anchorObject = doc.Objects.FindId(sourceId);
        var sourceBox = anchorObject != null && !anchorObject.IsDeleted ? anchorObject.Geometry.GetBoundingBox(true) : BoundingBox.Empty;
        // Millimetres to model units. For example, a document in metres gives 0.001 and one in
        // centimetres gives 0.1.
        double mmScale = Rhino.RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        if (rebuild)
        {
            // A rebuild replaces the old pieces, so it is refused when they carry cuts, marks,
            // traces, orthotropic material, or when there are several of them.
            RequireSafeRebuild(doc, patternIds);
            MaterialSettings[] rebuildSavedMaterials = null;
            // In Saved mode, a rebuild turns the shared saved material into the recipe, so every
            // piece must have the same isotropic material.
            if (recipe.MaterialMode == CalculationMaterialMode.Saved)
            {
                // A rebuild archives the patterns, so each of them must agree.
                rebuildSavedMaterials = patternIds
                    .Select(id => MaterialSettings.Read(doc.Objects.FindId(id).Attributes))
                    .ToArray();
                // Each material is compared with the first piece's material. A single orthotropic
                // material also fails.
                if (rebuildSavedMaterials.Any(m => m.IsOrthotropic || !MaterialSettings.Equivalent(m, rebuildSavedMaterials[0])))
                    throw new SourceCheckException("pro.material.rebuildMixed",
                        "A source rebuild requires one common isotropic material.");
                // The recipe is rewritten to an isotropic spring with the saved values, so the
                // solve and the written attributes use that material.
                var saved = rebuildSavedMaterials[0];
                recipe = recipe with { Method = "IsotropicSpring", Label = saved.Label,
                    YoungNPerM = saved.YoungNPerM, Poisson = saved.Poisson,
                    ThicknessMm = saved.ThicknessMm, PreserveBoundaries = saved.PreserveBoundaries,
                    CatalogMaterial = saved };
            }
            // The vertices are copied into plain P3 values, so the solve phase does not need to
            // touch Rhino geometry.
            var points = new P3[triMesh.Vertices.Count];
            for (int i = 0; i < points.Length; i++)
            {
                var point = triMesh.Vertices.Point3dAt(i);
                points[i] = new P3(point.X, point.Y, point.Z);
            }
            var faceIndices = LinkedPattern.GetFaces(triMesh);
            // The rebuild job carries the flatten points and triangles and no per-piece inputs.
            // The document snapshot is recorded here for the later checks in the commit.
            return new CalculationJob(recipe, prepObjId, sourceId,
                patternIds, visibleLayerIndex, sourceBox,
                mmScale, true, hadStrainMap, patternIds.Length > 0, fallbackTitle,
                verts, faces, points, faceIndices, Array.Empty<CalculationPieceInput>(),
                new CalculationSnapshot(doc), geometryChanged);
        }

        // Update path: one input per live piece, each with its current flattened pose and its
        // material decision.
        var pieces = new List<CalculationPieceInput>(patternIds.Length);
        foreach (var patternObject in FreshObjects(doc, patternIds))
        {
            // Locked or referenced pieces cannot be replaced, so the whole update is refused
            // before anything is solved.
            if (patternObject.IsLocked || patternObject.IsReference)
                throw new SourceCheckException("state.editable", "Locked or referenced piece cannot be edited.");
            bool alreadyMatches = MaterialAlreadyMatches(patternObject.Attributes, recipe);
            var data = LinkedPattern.Read(doc, patternObject);
            var parentPoints = LinkedPattern.ParentPoints(data, doc);
            var mesh = (Mesh)patternObject.Geometry;
            // The current 2D pose is kept so the new solve can be moved back onto it by
            // AlignToInitial.
            var initial = new double[mesh.Vertices.Count, 2];
            for (int i = 0; i < initial.GetLength(0); i++)
            {
                var p = mesh.Vertices.Point3dAt(i);
                // Each vertex must lie within the absolute tolerance of z = 0. A piece lifted off
                // the World XY plane is rejected.
                if (Math.Abs(p.Z) > doc.ModelAbsoluteTolerance) throw new ArgumentException("Выкройка должна лежать в плоскости World XY.");
                initial[i, 0] = p.X; initial[i, 1] = p.Y;
            }
            // Whether the piece was last solved as orthotropic is read from its stored method.
            bool orthotropic = patternObject.Attributes.GetUserString("CynoVel.Method") == "OrthotropicSpring";
            // An orthotropic piece whose grain reference needs review cannot be re-solved with a
            // non-conformal method, unless its material already matches the recipe.
            if (!alreadyMatches && recipe.Method != "Conformal" && orthotropic && data.GrainNeedsReview)
                throw new SourceCheckException("grain.required", "Assign a grain edge before recalculating orthotropic fabric.");
            // Material choice per mode. Recipe mode uses recipe values, or a copy of an
            // orthotropic catalog material. Auto mode keeps an orthotropic saved material, or an
            // isotropic one that already matches, and otherwise uses the recipe. Saved mode keeps
            // the piece's own material.
            var saved = MaterialSettings.Read(patternObject.Attributes);
            if (recipe.MaterialMode == CalculationMaterialMode.Recipe ||
                (recipe.MaterialMode == CalculationMaterialMode.Auto && saved is { IsOrthotropic: false }
                 && !MaterialAlreadyMatches(patternObject.Attributes, recipe)))
                saved = null;
            if (recipe.MaterialMode == CalculationMaterialMode.Recipe)
            {
                if (recipe.CatalogMaterial is { IsOrthotropic: true })
                    saved = recipe.Material();
            }
            // An orthotropic material needs a valid grain reference, whichever mode chose it.
            if (saved is { IsOrthotropic: true } && data.GrainNeedsReview)
                throw new SourceCheckException("grain.required", "Assign or remove the lost grain reference before calculation.");
            // A non-null saved material here makes the solve use it instead of the recipe values.
            pieces.Add(new CalculationPieceInput(patternObject.Id, data, parentPoints,
                initial, orthotropic, alreadyMatches, saved));
        }
        // The update job carries no flatten geometry, only the piece inputs, and passes false for
        // the last value.
        return new CalculationJob(recipe, prepObjId, sourceId,
            patternIds, visibleLayerIndex, sourceBox,
            mmScale, false, hadStrainMap, patternIds.Length > 0, fallbackTitle,
            verts, faces, Array.Empty<P3>(), Array.Empty<int[]>(), pieces.ToArray(), new CalculationSnapshot(doc), false);
    }

    /// <summary>Solve phase. Safe on the worker; it reads only the input job.</summary>
    internal static SolvedCalculationJob SolveCalculationJob(CalculationJob job,
        CancellationToken cancellation = default(CancellationToken))
    {
        // Cancellation is checked before authorization, then before each piece, and again after
        // the solve.
        cancellation.ThrowIfCancellationRequested();
        // Disposed when the method returns, after every piece has been solved.
        using var remoteCalculation = new RemoteCalculation(cancellation);
        // The asynchronous authorization is waited on synchronously, so this phase blocks its
        // thread until it finishes or is cancelled.
        RemoteConnection.Authorize(cancellation).GetAwaiter().GetResult();
        // Test-only deterministic seam before the solve (cancel / connection-loss gates).
        TestSolveCheckpoint?.Invoke(cancellation);
        // The timer starts after authorization, so the reported seconds cover only the flattening.
        var timer = Stopwatch.StartNew();
        var recipe = job.Recipe;
        // Rebuild: the whole prepared mesh is flattened as one piece.
        if (job.NeedRebuildFrom3D)
        {
            // Only the isotropic spring method is treated as a shell with thickness and a
            // convergence check.
            bool shell = recipe.Method == "IsotropicSpring";
            // The thickness is converted from millimetres to model units, for example 0.5 mm in a
            // centimetre document gives 0.05. It is 0 for any other method.
            double thickness = shell && recipe.ThicknessMm > 0 ? recipe.ThicknessMm * job.MmScale : 0;
            var proMaterial = recipe.CatalogMaterial is { IsOrthotropic: true } ? recipe.Material() : null;
            // An orthotropic catalog material uses the orthotropic flattener with no grain anchors
            // (-1, -1). Every other case uses Flatten with the recipe method.
            var core = proMaterial == null
                ? PatternCore.Flatten(job.FlattenPoints, job.FlattenTriangles, recipe.Method,
                    recipe.Poisson, thickness, recipe.PreserveBoundaries)
                : PatternCore.FlattenOrthotropic(job.FlattenPoints, job.FlattenTriangles,
                    new OrthotropicMaterial(proMaterial.YoungNPerM, proMaterial.WeftNPerM.Value,
                        proMaterial.ShearNPerM.Value, proMaterial.Poisson),
                    thickness, -1, -1, recipe.PreserveBoundaries);
            // Convergence is enforced only for the shell method. Flipped triangles are rejected
            // for every method.
            if (shell && !core.Converged) throw new InvalidOperationException("Решатель материала не сошёлся. Попробуйте мягче материал или добавьте разрез.");
            if (core.FlippedTriangles > 0) throw new InvalidOperationException("В развёртке получились перевёрнутые треугольники — деталь слишком выпуклая без разреза.");
            cancellation.ThrowIfCancellationRequested();
            timer.Stop();
            // A single solved piece with an empty id. The commit reads it as solved.Pieces[0].
            return new SolvedCalculationJob(job, new[] { new SolvedPiece(Guid.Empty, core.UV, core.EnergyPerYoung,
                core.BoundaryMaximumError, core.QuadraticSteps, core.QuadraticResidualImprovements, false) },
                timer.Elapsed.TotalSeconds);
        }
        // Solved pieces are added in the same order as job.Pieces, and the commit pairs them by
        // index.
        var solvedPieces = new List<SolvedPiece>(job.Pieces.Length);
        using var solveBatch = RemoteMembrane.BeginCalculationPieceBatch(job, cancellation);
        foreach (var input in job.Pieces)
        {
            cancellation.ThrowIfCancellationRequested();
            // A piece whose material already matches is marked as skipped with no UVs, and its
            // geometry is left as it is.
            if (input.AlreadyMatchesMaterial)
            {
                solvedPieces.Add(new SolvedPiece(input.PatternId, null, 0, 0, 0, 0, true));
                continue;
            }
            var data = input.Data;
            // Copied into a list because the anchor chooser and the membrane solver take a List of
            // triangles.
            var triangles = new List<int[]>(data.Triangles);
            double[,] uv; double energy = 0, boundary = 0; int steps = 0, improvements = 0;
            // The conformal method with no saved material is solved locally from the parent
            // points, without material values.
            if (recipe.Method == "Conformal" && input.SavedMaterial == null)
            {
                var points = new P3[data.VertexSources.Length];
                // VertexSources maps each pattern vertex to its parent vertex, so a seam vertex
                // can share one 3D point.
                for (int i = 0; i < points.Length; i++) points[i] = input.ParentPoints[data.VertexSources[i]];
                var core = PatternCore.Flatten(points, data.Triangles, "Conformal");
                if (core.FlippedTriangles > 0) throw new InvalidOperationException("Конформная развёртка дала перевёрнутые треугольники.");
                // Rotated by the best-fit angle, since a conformal solve has no grain.
                uv = core.UV; AlignToInitial(uv, input.InitialUv, false, -1, -1);
            }
            else
            {
                var saved = input.SavedMaterial;
                // The saved material overrides the recipe's thickness, Poisson ratio and boundary
                // setting, each taken separately.
                double thickness = saved?.ThicknessMm ?? recipe.ThicknessMm;
                double poisson = saved?.Poisson ?? recipe.Poisson;
                bool preserve = saved?.PreserveBoundaries ?? recipe.PreserveBoundaries;
                var orthotropicMaterial = saved is { IsOrthotropic: true }
                    ? new OrthotropicMaterial(saved.YoungNPerM, saved.WeftNPerM.Value, saved.ShearNPerM.Value, saved.Poisson)
                    : null;
                // A positive thickness offsets the 3D surface by that many millimetres, in model
                // units, before flattening.
                double offset = thickness > 0 ? thickness * job.MmScale : 0;
                // The offset is applied to the parent mesh with its source faces, and the
                // pattern's vertices are then looked up through VertexSources.
                var offsetPoints = ThicknessOffset.Apply(input.ParentPoints, new List<int[]>(data.SourceFaces), offset);
                var input3d = new P3[data.VertexSources.Length];
                for (int i = 0; i < input3d.Length; i++) input3d[i] = offsetPoints[data.VertexSources[i]];
                int grainStart = data.GrainStart, grainEnd = data.GrainEnd;
                // An orthotropic piece uses its stored grain edge when both ends are set, and has
                // anchors chosen otherwise. An isotropic piece always has anchors chosen.
                if (orthotropicMaterial != null && (grainStart < 0 || grainEnd < 0))
                    PatternCore.ChooseReferenceAnchors(triangles, out grainStart, out grainEnd);
                if (orthotropicMaterial == null)
                    PatternCore.ChooseReferenceAnchors(triangles, out grainStart, out grainEnd);
                // The flag before the boundary setting is true only for an orthotropic material
                // whose grain edge is stored on the piece.
                var solver = RemoteMembrane.Solve(input3d, triangles, poisson, orthotropicMaterial,
                    grainStart, grainEnd,
                    orthotropicMaterial != null && data.GrainStart >= 0 && data.GrainEnd >= 0, preserve, cancellation);
                if (!solver.Converged)
                    throw new InvalidOperationException("Решатель материала не сошёлся.");
                // An orthotropic piece is aligned along its grain edge. An isotropic piece gets
                // the best-fit rotation.
                AlignToInitial(solver.UV, input.InitialUv, orthotropicMaterial != null, grainStart, grainEnd);
                foreach (var tri in triangles)
                {
                    // Twice the signed area of the triangle in UV space.
                    double signed = (solver.UV[tri[1], 0] - solver.UV[tri[0], 0]) * (solver.UV[tri[2], 1] - solver.UV[tri[0], 1])
                        - (solver.UV[tri[2], 0] - solver.UV[tri[0], 0]) * (solver.UV[tri[1], 1] - solver.UV[tri[0], 1]);
                    // Every triangle must stay counter-clockwise with positive area. The negated
                    // test also rejects NaN areas.
                    if (!(signed > 0)) throw new InvalidOperationException("Расчёт привёл к вырожденному треугольнику.");
                }
                uv = solver.UV;
                energy = solver.AverageEnergyPerYoung;
                boundary = solver.BoundaryMaximumError;
                // The solver's quadratic flags are stored as counts of 0 or 1.
                steps = solver.QuadraticCommitted ? 1 : 0;
                improvements = solver.QuadraticResidualImproved ? 1 : 0;
            }
            solvedPieces.Add(new SolvedPiece(input.PatternId, uv, energy, boundary, steps, improvements, false));
        }
        cancellation.ThrowIfCancellationRequested();
        timer.Stop();
        return new SolvedCalculationJob(job, solvedPieces.ToArray(), timer.Elapsed.TotalSeconds);
    }

    /// <summary>Main-thread continuation: stage, commit atomically, then Apply.</summary>
    internal static PanelOutcome CommitCalculationJob(RhinoDoc doc, CalculationJob job,
        SolvedCalculationJob solved, out CalculationMetrics metrics)
    {
        // Metrics stay null unless the commit reaches the end.
        metrics = null;
        // The document must still match the snapshot taken when the job was prepared.
        job.Snapshot.Validate(doc);
        // A solved job must come from this exact job instance, not from an equal copy.
        if (!ReferenceEquals(solved.Job, job)) throw new ArgumentException("Result belongs to another job.");
        using var staging = new CalculationStage(doc);
        // All writes go to the staging document. The layer index is mapped into that staging
        // document first.
        var outcome = CommitStaged(staging.Document, job with
        {
            VisibleLayerIndex = staging.StageLayer(job.VisibleLayerIndex)
        }, solved, out var committedMetrics);
        // Checked again just before Apply, so a change to the real document made while staging ran
        // stops the commit before anything is applied.
        job.Snapshot.Validate(doc);
        staging.Apply(false);
        // Metrics are handed out only after the staged changes are applied.
        metrics = committedMetrics;
        // Selection and framing are redone on the committed document.
        doc.Objects.UnselectAll();
        // The selection ids come from the staged commit and are reselected in the real document.
        doc.Objects.Select(outcome.Selected);
        FrameCalculatedPatterns(doc, outcome.Selected, job.Anchor3dId);
        doc.Views.Redraw();
        return outcome;
    }

    /// <summary>
    /// Writes the solved geometry and every derived object in a fixed order, and returns the
    /// message and selection for the panel.
    /// </summary>
    static PanelOutcome CommitStaged(RhinoDoc doc, CalculationJob job,
        SolvedCalculationJob solved, out CalculationMetrics metrics)
    {
        metrics = null;
        var recipe = job.Recipe;
        bool hadStrainMap = job.HadStrainMap;
        var initialPatternIds = job.InitialPatternIds;
        Guid[] patternIds;

        // Existing strain maps are turned off before the pieces change. They are turned on again
        // at the end only if they were on before.
        if (hadStrainMap && initialPatternIds.Length > 0)
            StrainCommand.SetMaps(doc, FreshObjects(doc, initialPatternIds), recipe.StrainLimitPercent, false);
        if (job.NeedRebuildFrom3D)
        {
            // A rebuild first removes the old pieces together with their outlines and marks.
            DeletePatternFamilyObjects(doc, FreshObjects(doc, initialPatternIds));
            // Only a job created with the prepared-snapshot flag adds a new prepared mesh, whose
            // id is the PrepObjId chosen in the prepare phase.
            if (job.CreatePrepared) AddPreparedSnapshot(doc, job);
            // Resolves either the snapshot just added or the anchor itself, when the geometry did
            // not change.
            var triObj = doc.Objects.FindId(job.PrepObjId) ?? throw new SourceCheckException("source.missing", "3D source mesh could not be resolved.");
            patternIds = new[] { CommitNewPatternFromSolved(doc, triObj, job, solved.Pieces[0]).Id };
        }
        else
        {
            // Job pieces and solved pieces are paired by index, in the order the solve produced
            // them.
            var ids = new List<Guid>(job.Pieces.Length);
            for (int i = 0; i < job.Pieces.Length; i++)
                ids.Add(CommitUpdatedPatternFromSolved(doc, job.Pieces[i], solved.Pieces[i], recipe));
            patternIds = ids.ToArray();
        }
        // The order matters: outlines and marks must exist before the layout step moves them
        // together with each pattern, and traces are rebuilt after the final placement.
        ApplyAllowanceDirect(doc, patternIds, recipe.AllowanceMm);
        ApplyTagAndMarksDirect(doc, patternIds, recipe.Tag);
        ApplyLayoutDirect(doc, patternIds, recipe.WidthMm, recipe.GapMm, job.Anchor3dId);
        LinkedTrace.RebuildForPatterns(doc, patternIds);
        // Prepared meshes that no pattern or source refers to any longer are removed, only after a
        // rebuild.
        if (job.NeedRebuildFrom3D) RemoveUnusedHelpers(doc, job.Anchor3dId, job.PrepObjId);
        var patterns = FreshObjects(doc, patternIds);
        RemoveOrphanDerivatives(doc, patterns);
        // Strain is summarised after layout, on the re-read pieces.
        var strain = AggregateStrain(doc, patterns, recipe.StrainLimitPercent);
        // Metrics are calculation facts. A visualization refresh below must never erase them.
        metrics = BuildMetricsFromPatterns(doc, patterns, strain, recipe.StrainLimitPercent, solved.ElapsedSeconds);
        if (hadStrainMap) StrainCommand.SetMaps(doc, patterns, recipe.StrainLimitPercent, true);
        var selectionIds = FreshObjects(doc, patternIds).Select(p => p.Id).ToArray();
        doc.Objects.UnselectAll();
        doc.Objects.Select(selectionIds);
        FrameCalculatedPatterns(doc, selectionIds, job.Anchor3dId);
        doc.Views.Redraw();
        // The trimmed tag is used as the piece name, or else the fallback title.
        string piece = string.IsNullOrWhiteSpace(recipe.Tag) ? job.FallbackTitle : recipe.Tag.Trim();
        // Strain bounds are formatted with one decimal in the current culture. Without a summary,
        // "0.0" is shown for both.
        return strain != null
            ? new PanelOutcome(Result.Success, "state.buildDone", selectionIds, strain, null,
                new object[] { piece, strain.Minimum.ToString("0.0"), strain.Maximum.ToString("0.0") })
            : new PanelOutcome(Result.Success, "state.buildDone", selectionIds, null, null,
                new object[] { piece, "0.0", "0.0" });
    }

    /// <summary>
    /// Returns null when the document or family is missing, or when the family has no live
    /// patterns.
    /// </summary>
    internal static CalculationMetrics ComputeMetrics(RhinoDoc doc,
        PanelFamily family, double limitPercent, double elapsedSeconds)
    {
        if (doc == null || family == null || !family.HasPatterns) return null;
        var objects = FreshObjects(doc, family.Patterns.Select(p => p.Id));
        if (objects.Length == 0) return null;
        var strain = AggregateStrain(doc, objects, limitPercent);
        return BuildMetricsFromPatterns(doc, objects, strain, limitPercent, elapsedSeconds);
    }

    /// <summary>
    /// Deletes outlines and marks that belong to this family (same source and group ids) but whose
    /// pattern id no longer resolves to an object.
    /// </summary>
    static void RemoveOrphanDerivatives(RhinoDoc doc, RhinoObject[] patterns)
    {
        var data = patterns.Select(p => LinkedPattern.Read(doc, p)).ToArray();
        var identities = data.Select(d => (d.SourceId, d.GroupId)).ToHashSet();
        foreach (var item in LinkedOutline.Objects(doc).Concat(LinkedMarks.Objects(doc)))
        {
            // The presence of an outline pattern id tells an outline from a mark. The same prefix
            // then picks the source, group and pattern keys.
            string prefix = item.Attributes.GetUserString("CynoVel.OutlinePatternId") != null
                ? "CynoVel.Outline" : "CynoVel.Mark";
            var identity = (item.Attributes.GetUserString(prefix + "SourceId"), item.Attributes.GetUserString(prefix + "GroupId"));
            // Items whose pattern id cannot be parsed are kept. A deletion that Rhino refuses
            // stops the commit with an exception.
            if (identities.Contains(identity) && Guid.TryParse(item.Attributes.GetUserString(prefix + "PatternId"), out var patternId) &&
                doc.Objects.FindId(patternId) == null && !doc.Objects.Delete(item.Id, true))
                throw new InvalidOperationException("Could not remove an orphaned family derivative.");
        }
    }

    /// <summary>
    /// Counts vertices and faces, measures the combined XY size in millimetres, and takes the
    /// strain values when there is a summary.
    /// </summary>
    static CalculationMetrics BuildMetricsFromPatterns(RhinoDoc doc, RhinoObject[] patterns,
        StrainCommand.Summary strain, double limitPercent, double elapsedSeconds)
    {
        if (patterns == null || patterns.Length == 0) return null;
        int vertices = 0; int faces = 0;
        var bounds = BoundingBox.Empty;
        foreach (var p in patterns)
        {
            if (p?.Geometry is Mesh m) { vertices += m.Vertices.Count; faces += m.Faces.Count; }
            if (p?.Geometry != null) bounds.Union(p.Geometry.GetBoundingBox(true));
        }
        // Model units to millimetres, the inverse of mmScale. For example, metres give 1000.
        double scale = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
        // Widths come from the XY extent of the union of all piece boxes. Without a valid box they
        // are 0.
        double widthMm = bounds.IsValid ? (bounds.Max.X - bounds.Min.X) * scale : 0;
        double heightMm = bounds.IsValid ? (bounds.Max.Y - bounds.Min.Y) * scale : 0;
        // Without a strain summary, strain values are 0 and the face count falls back to the
        // counted mesh faces.
        return new CalculationMetrics(strain?.Minimum ?? 0, strain?.Maximum ?? 0, strain?.Above ?? 0,
            strain?.Faces ?? faces, vertices, strain?.Reversed ?? 0, widthMm, heightMm,
            elapsedSeconds, limitPercent);
    }

    /// <summary>
    /// Compares the meshing settings stored on the prepared mesh with the requested ones, in
    /// millimetres.
    /// </summary>
    static bool ToleranceChanged(RhinoObject prepared, double tolMm, double maxEdgeMm)
    {
        var a = prepared.Attributes; string t = a.GetUserString("CynoVel.PrepToleranceMm"),
            m = a.GetUserString("CynoVel.PrepMaxEdgeMm");
        // A mesh with no stored tolerance is treated as unchanged, so it is never remeshed for
        // this reason.
        if (string.IsNullOrEmpty(t)) return false;
        double pt, pm;
        // An unparsable value leaves 0, which then usually counts as a change.
        double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out pt);
        double.TryParse(m, NumberStyles.Float, CultureInfo.InvariantCulture, out pm);
        // Differences of 1e-6 mm or less count as the same setting.
        return Math.Abs(pt - tolMm) > 1e-6 || Math.Abs(pm - maxEdgeMm) > 1e-6;
    }

    /// <summary>
    /// Produces a caller-owned triangulated copy of the source: meshes are duplicated, other
    /// surfaces are meshed by Rhino.
    /// </summary>
    static Mesh PrepareSourceMesh(RhinoDoc doc, RhinoObject source, double tolMm, double maxEdgeMm)
    {
        Mesh triangulated;
        if (source.Geometry is Mesh m) triangulated = m.DuplicateMesh();
        else
        {
            using Brep sourceBrep = source.Geometry is Extrusion ext ? ext.ToBrep() : (source.Geometry as Surface)?.ToBrep();
            // A Brep is used as it is. Extrusions and surfaces use the converted Brep, which the
            // using statement disposes.
            var brep = source.Geometry as Brep ?? sourceBrep;
            if (brep == null || !brep.IsValid) throw new SourceCheckException("source.invalid", "Invalid 3D source.");
            // The millimetre settings are converted to model units before meshing.
            double scale = Rhino.RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            var parameters = new MeshingParameters
            {
                Tolerance = tolMm * scale,
                MaximumEdgeLength = maxEdgeMm * scale,
                JaggedSeams = false,
                SimplePlanes = maxEdgeMm == 0
            };
            // Rhino returns one mesh per Brep face. Null or empty output is treated as a meshing
            // failure.
            var meshes = Mesh.CreateFromBrep(brep, parameters);
            if (meshes == null || meshes.Length == 0) throw new ArgumentException("Rhino could not mesh the 3D source.");
            // The face meshes are appended into one mesh, and the per-face meshes are always
            // disposed.
            triangulated = new Mesh();
            try { foreach (var child in meshes) triangulated.Append(child); }
            finally { foreach (var child in meshes) child.Dispose(); }
        }
        // On any failure the new mesh is disposed before rethrowing. On success, ownership passes
        // to the caller.
        try
        {
            if (!MeshCheckCommand.ValidInput(triangulated)) throw new SourceCheckException("source.invalid", "Invalid source mesh.");
            MeshCheckCommand.Prepare(triangulated);
            // Normals are unified across faces and then recomputed.
            triangulated.UnifyNormals();
            triangulated.Normals.ComputeNormals();
            return triangulated;
        }
        catch { triangulated.Dispose(); throw; }
    }

    /// <summary>
    /// Throws for any live piece unless it is the only piece and has no auto seams, cut paths,
    /// marks, orthotropic material or linked traces.
    /// </summary>
    static void RequireSafeRebuild(RhinoDoc doc, Guid[] patternIds)
    {
        foreach (var patternObject in FreshObjects(doc, patternIds))
        {
            var data = LinkedPattern.Read(doc, patternObject);
            // The null-conditional length checks make a missing array count as no cut paths or
            // marks.
            bool markedDeliverables = data.AutoSeams != null || data.CutPaths?.Length > 0 || data.Marks?.Length > 0;
            // A single non-orthotropic pattern has no downstream trace work yet — a rebuild is the
            // very operation the user asks for. Orthotropic grain, multiple pieces and any existing
            // trace still require a deliberate manual decision.
            if (patternIds.Length <= 1 && !markedDeliverables &&
                !(MaterialSettings.Read(patternObject.Attributes)?.IsOrthotropic ?? false) &&
                !LinkedTrace.HasPatterns(doc, patternIds))
                continue;
            // The rebuild is refused as a whole, and no piece is deleted.
            throw new SourceCheckException("calculation.manual",
                "Full 3D rebuild would replace cuts, marks, traces or orthotropic material. Preserve this work in a copy and create a fresh family from 3D.");
        }
    }

    /// <summary>
    /// Adds the job's triangulation as a hidden helper mesh with the id picked in the prepare
    /// phase, stamped so it can be checked and reused later.
    /// </summary>
    static void AddPreparedSnapshot(RhinoDoc doc, CalculationJob job)
    {
        using var prepared = new Mesh();
        // Double-precision vertices keep the coordinates exactly as they were flattened.
        prepared.Vertices.UseDoublePrecisionVertices = true;
            foreach (var p in job.FlattenPoints) prepared.Vertices.Add(p.X, p.Y, p.Z);
        foreach (var t in job.FlattenTriangles) prepared.Faces.AddFace(t[0], t[1], t[2]);
        prepared.Normals.ComputeNormals();
        // The fixed ObjectId lets CommitStaged find the snapshot by job.PrepObjId.
        using var attrs = new ObjectAttributes
        {
            ObjectId = job.PrepObjId,
            LayerIndex = EnsureHelperLayer(doc, true), // a working copy, not a deliverable: hidden
            Name = job.FallbackTitle + " (OPL prepared)"
        };
        attrs.SetUserString("CynoVel.PreparedFrom", job.Anchor3dId.ToString());
        // The stamp records the anchor's current geometry, so SourceFreshness can tell later
        // whether the snapshot is still current.
        attrs.SetUserString("CynoVel.SourceGeometryStamp", SourceFreshness.Stamp(doc, doc.Objects.FindId(job.Anchor3dId)));
        // The "R" strings are what ToleranceChanged parses back to decide on remeshing.
        attrs.SetUserString("CynoVel.PrepToleranceMm", job.Recipe.MeshToleranceMm.ToString("R", CultureInfo.InvariantCulture));
        attrs.SetUserString("CynoVel.PrepMaxEdgeMm", job.Recipe.MaxEdgeMm.ToString("R", CultureInfo.InvariantCulture));
        // Rhino must give back exactly the requested id. Anything else stops the commit.
        if (doc.Objects.AddMesh(prepared, attrs) != job.PrepObjId)
            throw new InvalidOperationException("Could not add prepared snapshot.");
    }

    /// <summary>
    /// Deletes helper meshes made from this anchor, except keep, that no pattern or source refers
    /// to any longer.
    /// </summary>
    static void RemoveUnusedHelpers(RhinoDoc doc, Guid anchor, Guid keep)
    {
        var objects = CalculationSnapshot.Objects(doc);
        // Referenced ids are the source ids of patterns plus the PreparedFrom values of source
        // objects.
        var referenced = objects.Where(PanelContext.IsPattern).Select(p => PanelContext.PatternSourceId(doc, p))
            .Concat(objects.Where(PanelContext.IsSource).Select(p => p.Attributes.GetUserString("CynoVel.PreparedFrom")))
            .ToHashSet();
        // Candidates are meshes whose PreparedFrom equals the anchor id. A deletion that Rhino
        // refuses throws.
        foreach (var old in objects.Where(o => o.Id != keep && o.Attributes.GetUserString("CynoVel.PreparedFrom") == anchor.ToString()))
            if (!referenced.Contains(old.Id.ToString()) && !doc.Objects.Delete(old.Id, true))
                throw new InvalidOperationException("Could not remove superseded helper mesh.");
    }

    /// <summary>A named layer for OPL working copies. Visible when hideLayer is false.</summary>
    internal static int EnsureHelperLayer(RhinoDoc doc, bool hideLayer)
    {
        // An existing layer is returned as it is. hideLayer only applies when the layer is first
        // created.
        int current = doc.Layers.FindByFullPath(HelperLayerName, -1);
        if (current >= 0) return current;
        var layer = new Layer { Name = HelperLayerName, Color = System.Drawing.Color.SlateGray, IsVisible = !hideLayer };
        // If the layer cannot be added, the current layer is used instead.
        int index = doc.Layers.Add(layer);
        return index >= 0 ? index : doc.Layers.CurrentLayerIndex;
    }

    static void MoveObjectToHelperLayer(RhinoDoc doc, RhinoObject obj, bool hideLayer)
    {
        // The helper layer's visibility is set only if this call creates the layer.
        int layer = EnsureHelperLayer(doc, hideLayer);
        using var attrs = obj.Attributes.Duplicate();
        attrs.LayerIndex = layer;
        // Only the layer index changes. All other attributes, including user strings, are copied
        // over.
        doc.Objects.ModifyAttributes(obj.Id, attrs, true);
    }

    /// <summary>Layer on which the pattern should land. If the source lives on the helper layer or on a
    /// hidden layer, the pattern goes on the current layer instead.</summary>
    internal static int ResolveVisibleLayerIndex(RhinoDoc doc, RhinoObject anchor)
    {
        // The anchor's layer is used only when it exists, is not the helper layer, and is visible.
        if (anchor != null && anchor.Attributes.LayerIndex >= 0)
        {
            var layerHere = doc.Layers.FindIndex(anchor.Attributes.LayerIndex);
            if (layerHere != null && layerHere.Name != HelperLayerName && layerHere.IsVisible)
                return layerHere.Index;
        }
        return doc.Layers.CurrentLayerIndex;
    }

    /// <summary>Replacing a family intentionally archives all outline/mark objects auxiliary to the
    /// superseded patterns before the pattern is deleted; there must be no orphaned manual leftovers.</summary>
    internal static void DeletePatternFamilyObjects(RhinoDoc doc, RhinoObject[] patterns)
    {
        // An empty list changes nothing.
        if (patterns.Length == 0) return;
        // Outlines and marks are matched by the pattern id strings they store. Objects without one
        // are compared as an empty string and never match.
        var ids = patterns.Select(p => p.Id.ToString()).ToHashSet();
        foreach (var outline in LinkedOutline.Objects(doc))
            if (ids.Contains(outline.Attributes.GetUserString("CynoVel.OutlinePatternId") ?? ""))
                doc.Objects.Delete(outline.Id, true);
        foreach (var mark in LinkedMarks.Objects(doc))
            if (ids.Contains(mark.Attributes.GetUserString("CynoVel.MarkPatternId") ?? ""))
                doc.Objects.Delete(mark.Id, true);
        // The pieces are deleted last, after their derived objects.
        foreach (var pattern in patterns) doc.Objects.Delete(pattern.Id, true);
    }

    /// <summary>
    /// Creates the new pattern mesh for a rebuild, links it to the prepared object, and writes its
    /// material attributes.
    /// </summary>
    static RhinoObject CommitNewPatternFromSolved(RhinoDoc doc, RhinoObject preparedObj,
        CalculationJob job, SolvedPiece solved)
    {
        // The mesh is built from the solved UVs and the prepared mesh's triangles.
        using var pat = LinkedPattern.MakeMesh(solved.Uv, job.FlattenTriangles);
        var bounds = pat.GetBoundingBox(true);
        if (job.SourceBox.IsValid && bounds.IsValid)
        {
            // The pattern is placed right of the source with at least a 35 mm gap. For example,
            // source maximum X 100, gap 20 mm, scale 1 and pattern minimum X 5 give dx = 100 + 35
            // - 5 = 130.
            double dx = job.SourceBox.Max.X + Math.Max(job.Recipe.GapMm, 35) * job.MmScale - bounds.Min.X;
            // The pattern's bottom is lined up with the source's lowest Y.
            double dy = job.SourceBox.Min.Y - bounds.Min.Y;
            pat.Translate(dx, dy, 0);
        }
        pat.Normals.ComputeNormals();
        // Compact removes unused vertices and faces.
        pat.Compact();
        using var attrs = new ObjectAttributes
        {
            Name = "CynoVel " + job.Recipe.Method,
            LayerIndex = job.VisibleLayerIndex
        };
        // The link data records the 3D points, triangles, prepared object id and model units.
        var preparedData = LinkedPattern.Create(job.FlattenPoints, job.FlattenTriangles, preparedObj.Id, doc.ModelUnitSystem);
        // An orthotropic catalog material gets grain anchors chosen on the prepared triangles and
        // stored with the link data.
        if (job.Recipe.CatalogMaterial is { IsOrthotropic: true })
            PatternCore.ChooseReferenceAnchors(new List<int[]>(job.FlattenTriangles), out preparedData.GrainStart,
                out preparedData.GrainEnd);
        LinkedPattern.Write(attrs, preparedData);
        attrs.SetUserString("CynoVel.SourceId", preparedObj.Id.ToString());
        WriteMaterialAttributes(attrs, job.Recipe, solved.EnergyPerYoung, solved.BoundaryMaximumError,
            solved.QuadraticSteps, solved.QuadraticResidualImprovements);
        var id = doc.Objects.AddMesh(pat, attrs);
        // An empty id means Rhino did not add the mesh, and the commit stops.
        if (id == Guid.Empty) throw new InvalidOperationException("Не удалось добавить выкройку в документ.");
        return doc.Objects.FindId(id);
    }

    /// <summary>
    /// Replaces one existing piece's geometry with its solved UVs and rewrites its material
    /// attributes.
    /// </summary>
    static Guid CommitUpdatedPatternFromSolved(RhinoDoc doc, CalculationPieceInput piece,
        SolvedPiece solved, BuildRecipe recipe)
    {
        // A skipped piece keeps its geometry and attributes, and its id is returned so it stays in
        // the family.
        if (solved.Skipped) return piece.PatternId;
        // Fresh input is resolved again so a changed GUID/undo becomes a clean operation failure.
        var patternObject = doc.Objects.FindId(piece.PatternId) ?? throw new SourceCheckException("source.missing", "Pattern piece is no longer present.");
        using var mesh = LinkedPattern.MakeMesh(solved.Uv, piece.Data.Triangles);
        // Works on a copy of the attributes, so unrelated user strings survive.
        using var attrs = patternObject.Attributes.Duplicate();
        LinkedPattern.Write(attrs, piece.Data);
        if (!string.IsNullOrEmpty(piece.Data.SourceId)) attrs.SetUserString("CynoVel.SourceId", piece.Data.SourceId);
        // With no saved material, the piece takes the recipe's material.
        if (piece.SavedMaterial == null) WriteMaterialAttributes(attrs, recipe, solved.EnergyPerYoung,
            solved.BoundaryMaximumError, solved.QuadraticSteps, solved.QuadraticResidualImprovements);
        else
        {
            var saved = piece.SavedMaterial;
            // A saved material is written as an isotropic spring. WriteMaterialAttributes then
            // switches the method to orthotropic when the material is orthotropic.
            WriteMaterialAttributes(attrs, recipe with { Method = "IsotropicSpring",
                Label = saved.Label, YoungNPerM = saved.YoungNPerM, Poisson = saved.Poisson,
                ThicknessMm = saved.ThicknessMm, PreserveBoundaries = saved.PreserveBoundaries,
                CatalogMaterial = saved }, solved.EnergyPerYoung, solved.BoundaryMaximumError,
                solved.QuadraticSteps, solved.QuadraticResidualImprovements);
        }
        // The geometry is replaced before the attributes are saved. Either failure stops the
        // commit.
        if (!doc.Objects.Replace(piece.PatternId, mesh))
            throw new InvalidOperationException("Could not update pattern mesh.");
        if (!doc.Objects.ModifyAttributes(piece.PatternId, attrs, true))
            throw new InvalidOperationException("Could not save material metadata.");
        return piece.PatternId;
    }

    /// <summary>
    /// True when the stored method and isotropic values equal the recipe within 1e-6. The material
    /// label is not compared.
    /// </summary>
    static bool MaterialAlreadyMatches(ObjectAttributes attrs, BuildRecipe recipe)
    {
        if (attrs.GetUserString("CynoVel.Method") != recipe.Method) return false;
        // The conformal method has no material values, so a matching method is enough.
        if (recipe.Method == "Conformal") return true;
        var saved = MaterialSettings.Read(attrs);
        // Orthotropic versus its isotropic equivalent is a rebuild-level change, never a no-op.
        if (saved == null || saved.IsOrthotropic) return false;
        return Math.Abs(saved.YoungNPerM - recipe.YoungNPerM) < 1e-6 &&
               Math.Abs(saved.Poisson - recipe.Poisson) < 1e-6 &&
               Math.Abs(saved.ThicknessMm - recipe.ThicknessMm) < 1e-6 &&
               saved.PreserveBoundaries == recipe.PreserveBoundaries;
    }

    /// <summary>
    /// Writes the method and the material values for spring solves, or removes all material keys
    /// for other methods.
    /// </summary>
    static void WriteMaterialAttributes(ObjectAttributes attrs, BuildRecipe recipe,
        double energyPerYoung, double boundaryError, int quadSteps, int quadImprovements)
    {
        // Written first, and may be overwritten below with OrthotropicSpring.
        attrs.SetUserString("CynoVel.Method", recipe.Method);
        // Clear stale orthotropic values; they are written again below only for an orthotropic material.
        attrs.DeleteUserString("CynoVel.WeftNPerM");
        attrs.DeleteUserString("CynoVel.ShearNPerM");
        attrs.SetUserString("CynoVel.Validation", "CynoVel UI 0.39");
        // Only this method writes material values. An orthotropic material arrives here under this
        // method name too.
        if (recipe.Method == "IsotropicSpring")
        {
                // Material() builds the material from the recipe, including any orthotropic
                // catalog values.
                var material = recipe.Material();
                if (material.IsOrthotropic)
                {
                    attrs.SetUserString("CynoVel.Method", "OrthotropicSpring");
                    attrs.SetUserString("CynoVel.WeftNPerM", material.WeftNPerM.Value.ToString("R", CultureInfo.InvariantCulture));
                    attrs.SetUserString("CynoVel.ShearNPerM", material.ShearNPerM.Value.ToString("R", CultureInfo.InvariantCulture));
                }
                // The whole material is also stored as JSON in the preset key.
                attrs.SetUserString("CynoVel.MaterialPreset", PatternJson.Write(material));
                attrs.SetUserString("CynoVel.Poisson", recipe.Poisson.ToString("R", CultureInfo.InvariantCulture));
                attrs.SetUserString("CynoVel.YoungNPerM", recipe.YoungNPerM.ToString("R", CultureInfo.InvariantCulture));
                // Write the same mm value under both spellings.
                string thickness = recipe.ThicknessMm.ToString("R", CultureInfo.InvariantCulture);
                attrs.SetUserString("CynoVel.Thickness", thickness);
                attrs.SetUserString("CynoVel.ThicknessMm", thickness);
                attrs.SetUserString("CynoVel.PreserveBoundaries", recipe.PreserveBoundaries ? "Yes" : "No");
                // The solver reports energy per unit of Young's modulus, so it is multiplied by
                // the recipe's modulus. For example, 0.002 with 3170 N/m gives 6.34.
                attrs.SetUserString("CynoVel.AverageEnergyNPerM", (recipe.YoungNPerM * energyPerYoung).ToString("R", CultureInfo.InvariantCulture));
                attrs.SetUserString("CynoVel.BoundaryMaximumError", boundaryError.ToString("R", CultureInfo.InvariantCulture));
                attrs.SetUserString("CynoVel.QuadraticSteps", quadSteps.ToString(CultureInfo.InvariantCulture));
                attrs.SetUserString("CynoVel.QuadraticResidualImprovements", quadImprovements.ToString(CultureInfo.InvariantCulture));
            return;
        }
        // Every other method removes all material keys, so no stale values stay on the piece.
        attrs.DeleteUserString("CynoVel.MaterialPreset");
        attrs.DeleteUserString("CynoVel.PreserveBoundaries");
            foreach (var key in new[] { "Poisson", "YoungNPerM", "Thickness", "ThicknessMm", "AverageEnergyNPerM", "BoundaryMaximumError", "QuadraticSteps", "QuadraticResidualImprovements" })
                attrs.DeleteUserString("CynoVel." + key);
    }

    /// <summary>
    /// Replaces each piece's outlines with new sewing and cutting loops for the given allowance
    /// width, and stores that width on the piece.
    /// </summary>
    internal static void ApplyAllowanceDirect(RhinoDoc doc, Guid[] patternIds, double widthMm)
    {
        var ids = patternIds.ToHashSet();
        // Existing outlines of these pieces are deleted first. The ToArray call keeps the
        // enumeration apart from the deletions.
        foreach (var stale in LinkedOutline.Objects(doc).Where(o =>
            Guid.TryParse(o.Attributes.GetUserString("CynoVel.OutlinePatternId"), out var id) && ids.Contains(id)).ToArray())
            doc.Objects.Delete(stale.Id, true);
            // Missing or deleted pieces are skipped.
            foreach (var id in patternIds)
        {
            var pattern = doc.Objects.FindId(id);
            if (pattern == null || pattern.IsDeleted) continue;
            var data = LinkedPattern.Read(doc, pattern); int layer = pattern.Attributes.LayerIndex;
            var mesh = (Mesh)pattern.Geometry;
                // The loops are built from the mesh's XY positions and the piece's link data.
                var xy = LinkedMarks.XY(doc, mesh);
                using var attrs = pattern.Attributes.Duplicate();
                // The width is stored with the full-width flag before the loops are built, and
                // written back to the piece.
                data.AllowanceWidthMm = widthMm;
                data.FullWidthAllowance = true;
                var loops = RhinoPatternOutline.ForCutting(doc, xy, data);
                LinkedPattern.Write(attrs, data);
                if (!doc.Objects.ModifyAttributes(id, attrs, true)) throw new InvalidOperationException("Could not save seam allowance settings.");
                // Each curve also records the pattern's fingerprint, so it can later be checked
                // against the pattern it was made from.
                string fingerprint = LinkedOutline.Fingerprint(doc, mesh);
                // Two curves per loop. For example, two loops (outline and one hole) give a count
                // of 4.
                int count = loops.Count * 2;
                for (int i = 0; i < loops.Count; i++)
                {
                    // The sewing and cutting curves of one loop share its index and hole flag.
                    AddOutlineCurve(doc, id, layer, data, loops[i].Sew, "Sew", loops[i].Hole, i, count, fingerprint, widthMm);
                    AddOutlineCurve(doc, id, layer, data, loops[i].Cut, "Cut", loops[i].Hole, i, count, fingerprint, widthMm);
                }
        }
    }

    /// <summary>
    /// Adds one closed polyline on z = 0 with the user strings that link it to its pattern, family,
    /// role and loop.
    /// </summary>
    static void AddOutlineCurve(RhinoDoc doc, Guid patternId, int layerIndex,
        LinkedPatternData data, OutlinePoint[] points, string role, bool hole, int loop, int count,
        string fingerprint, double widthMm)
    {
        var poly = new Polyline();
        foreach (var point in points) poly.Add(point.X, point.Y, 0);
        // The first point is repeated at the end, so the polyline is closed.
        poly.Add(poly[0]);
        using var curve = new PolylineCurve(poly);
        // Cutting curves are red and sewing curves steel blue, set on the object itself rather
        // than its layer.
        using var attrs = new ObjectAttributes
        {
            Name = "CynoVel " + role + " Current", LayerIndex = layerIndex,
            ColorSource = ObjectColorSource.ColorFromObject,
            ObjectColor = role == "Cut" ? System.Drawing.Color.Red : System.Drawing.Color.SteelBlue
        };
        // These keys are what RemoveOrphanDerivatives, DeletePatternFamilyObjects and the framing
        // code search for.
        string prefix = "CynoVel.Outline";
        attrs.SetUserString(prefix + "PatternId", patternId.ToString()); attrs.SetUserString(prefix + "SourceId", data.SourceId);
        attrs.SetUserString(prefix + "GroupId", data.GroupId); attrs.SetUserString(prefix + "Role", role);
        attrs.SetUserString(prefix + "Hole", hole ? "Yes" : "No"); attrs.SetUserString(prefix + "Loop", loop.ToString(CultureInfo.InvariantCulture));
        attrs.SetUserString(prefix + "Count", count.ToString(CultureInfo.InvariantCulture));
        attrs.SetUserString(prefix + "WidthMm", widthMm.ToString("R", CultureInfo.InvariantCulture));
        attrs.SetUserString(prefix + "PatternFingerprint", fingerprint);
        // A second fingerprint covers the curve itself. ApplyLayoutDirect refreshes both after
        // moving the curve.
        attrs.SetUserString(prefix + "CurveFingerprint", LinkedOutline.Fingerprint(doc, curve));
        attrs.SetUserString(prefix + "Status", "Current");
        // Each outline is required, so a failed add stops the commit.
        if (doc.Objects.AddCurve(curve, attrs) == Guid.Empty) throw new InvalidOperationException("Could not add a required outline.");
    }

    /// <summary>
    /// Merges the family's marks, sets or numbers the piece labels from the tag, and writes the
    /// same sorted mark list to every piece.
    /// </summary>
    static void ApplyTagAndMarksDirect(RhinoDoc doc, Guid[] patternIds, string rawTag)
    {
        if (patternIds.Length == 0) return;
        // The family is gathered from the first piece. An empty list or a missing first piece
        // changes nothing.
        var anchor = doc.Objects.FindId(patternIds[0]);
        if (anchor == null || anchor.IsDeleted) return;
        var pieces = LinkedMarks.Gather(doc, anchor);
        var marks = new List<PatternMark>(LinkedMarks.Union(pieces.Select(p => p.Data)));
        // The tag is trimmed, and whitespace counts as no tag, in which case existing marks are
        // only re-sorted and written back.
        string tag = string.IsNullOrWhiteSpace(rawTag) ? "" : rawTag.Trim();
        if (!string.IsNullOrEmpty(tag))
        {
            // Rejected for the same reasons as in Tag, since the text ends up in a quoted command
            // argument.
            if (tag.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0)
                throw new SourceCheckException("state.badText", "Piece label cannot contain quotes or line breaks.");
            var pieceMarks = marks.Where(m => m.Kind == "Piece").ToList();
            // One piece with one label mark simply gets the new text.
            if (pieces.Count == 1 && pieceMarks.Count == 1) pieceMarks[0].Text = tag;
            else
            {
                // Numbers go up for every piece, including pieces that already have a visible
                // label. For example, three pieces where only the middle one has a label give new
                // labels "A-1" and "A-3".
                int number = 1;
                foreach (var piece in pieces)
                {
                    var known = pieceMarks.FirstOrDefault(m => LinkedMarks.Visible(piece.Data, m));
                    // An existing label is renamed only when there is a single piece or a single
                    // label mark. Otherwise it keeps its text.
                    if (known != null) { if (pieces.Count == 1 || pieceMarks.Count == 1) known.Text = tag; }
                    else
                    {
                        int centerFace = CenterFace((Mesh)piece.Object.Geometry);
                        // A new label goes at the centroid (1/3, 1/3) of the source face under the
                        // piece's centre face, 3 mm high.
                        marks.Add(new PatternMark { Id = Guid.NewGuid().ToString(), Kind = "Piece",
                            Text = pieces.Count == 1 ? tag : tag + "-" + number, Face = piece.Data.FaceSources[centerFace], U = 1.0 / 3, V = 1.0 / 3, HeightMm = 3 });
                    }
                    number++;
                }
            }
        }
        // Sorted ordinally by id, so every piece stores the marks in the same order.
        marks.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        foreach (var piece in pieces) piece.Data.Marks = marks.ToArray();
        LinkedMarks.Update(doc, pieces);
    }

    /// <summary>
    /// Packs the pieces into rows and moves each piece together with its outlines and marks as one
    /// rigid group, to the right of the source or of the given boundary.
    /// </summary>
    internal static void ApplyLayoutDirect(RhinoDoc doc, Guid[] patternIds, double widthMm, double gapMm, Guid anchor3dId,
        BoundingBox? layoutBoundary = null)
    {
        if (patternIds.Length == 0) return;
        double scale = Rhino.RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        // A gap no larger than twice the tolerance is replaced by max(20 mm, 4 × tolerance). For
        // example, in a millimetre document with tolerance 0.01, a 0.01 gap becomes 20.
        if (gapMm * scale <= 2 * doc.ModelAbsoluteTolerance) gapMm = Math.Max(20, doc.ModelAbsoluteTolerance * 4 / scale);
        // Sorted by id string, so the same pieces always get the same placement.
        var selected = FreshObjects(doc, patternIds).OrderBy(p => p.Id.ToString(), StringComparer.Ordinal).ToList();
        if (selected.Count == 0) return;
        // Every M+T component is one packing rigid.
        var groups = new List<List<Guid>>(); var bounds = new List<LayoutBounds>();
        foreach (var pattern in selected)
        {
            // Validate returns the piece's derived objects, and their boxes widen the piece's
            // packing box.
            var data = LinkedPattern.Read(doc, pattern); var components = LinkedExport.Validate(doc, pattern, data, true, true);
            var box = pattern.Geometry.GetBoundingBox(true);
            foreach (var derived in components) box.Union(derived.Geometry.GetBoundingBox(true));
            groups.Add(components.Select(c => c.Id).ToList());
            bounds.Add(new LayoutBounds(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y));
        }
        // The gap and width are converted to model units. The placement list follows the order of
        // the pieces.
        var placement = PatternLayout.Pack(bounds, gapMm * scale, widthMm * scale);
        var anchor = anchor3dId != Guid.Empty ? doc.Objects.FindId(anchor3dId) : null;
        var sourceBox = layoutBoundary ?? (anchor != null && !anchor.IsDeleted ? anchor.Geometry.GetBoundingBox(true) : BoundingBox.Empty);
        // Same start as for a new pattern: at least 35 mm right of the source box and level with
        // its lowest Y. Without a box, packing starts at the origin.
        double startX = sourceBox.IsValid ? sourceBox.Max.X + Math.Max(gapMm, 35) * scale : 0;
        double startY = sourceBox.IsValid ? sourceBox.Min.Y : 0;
        for (int i = 0; i < selected.Count; i++)
        {
            var xform = Rhino.Geometry.Transform.Translation(placement[i].Dx + startX, placement[i].Dy + startY, 0);
            var id = selected[i].Id;
            var current = doc.Objects.FindId(id);
            if (current == null || current.IsDeleted) continue;
            // Each piece is moved as a transformed duplicate that then replaces the original.
            using var movedPattern = current.Geometry.Duplicate();
            movedPattern.Transform(xform);
            if (!ReplaceObject(doc, id, movedPattern))
                throw new InvalidOperationException("Could not place pattern.");
            // The moved piece's fingerprint is taken after the move, so the fingerprints stored on
            // its derived objects match its new position.
            string fingerprint = LinkedOutline.Fingerprint(doc, movedPattern);
            foreach (var derivedId in groups[i])
            {
                var derived = doc.Objects.FindId(derivedId);
                if (derived == null || derived.IsDeleted) continue;
                using var movedDerived = derived.Geometry.Duplicate();
                using var attrs = derived.Attributes.Duplicate(); movedDerived.Transform(xform);
                if (!ReplaceObject(doc, derivedId, movedDerived))
                    throw new InvalidOperationException("Could not place derivative.");
                // Outlines get new pattern and curve fingerprints. Marks also get their captured
                // geometry data stored again.
                if (!string.IsNullOrEmpty(attrs.GetUserString("CynoVel.OutlinePatternId")))
                {
                    attrs.SetUserString("CynoVel.OutlinePatternFingerprint", fingerprint);
                    attrs.SetUserString("CynoVel.OutlineCurveFingerprint", LinkedOutline.Fingerprint(doc, movedDerived));
                }
                else
                {
                    attrs.SetUserString("CynoVel.MarkPatternFingerprint", fingerprint);
                    attrs.SetUserString("CynoVel.MarkGeometryFingerprint", LinkedOutline.Fingerprint(doc, movedDerived));
                    attrs.SetUserString("CynoVel.MarkGeometryData", LinkedMarks.Json(LinkedMarks.Capture(movedDerived)));
                }
                // Placement is all-or-nothing per object. A failed replace or attribute save stops
                // the commit.
                if (!doc.Objects.ModifyAttributes(derivedId, attrs, true)) throw new InvalidOperationException("Could not save derivative placement.");
            }
        }
    }

    /// <summary>
    /// Only meshes, curves and text are handled, since only these are moved by the layout. Any
    /// other type throws.
    /// </summary>
    static bool ReplaceObject(RhinoDoc doc, Guid id, GeometryBase geometry) => geometry switch
    {
        Mesh mesh => doc.Objects.Replace(id, mesh),
        Curve curve => doc.Objects.Replace(id, curve),
        TextEntity text => doc.Objects.Replace(id, text),
        _ => throw new ArgumentException("Unsupported geometry type")
    };

    /// <summary>Rigidly moves a fresh solve back to the pose of the previous pattern: its centroid, and
    /// either the grain direction or the best-fit rotation.</summary>
    static void AlignToInitial(double[,] uv, double[,] initial, bool grain, int a, int b)
    {
        // The centroids of both poses are computed, and the rotation is found about the solved
        // centroid.
        double cx = 0, cy = 0, ix = 0, iy = 0; int n = uv.GetLength(0);
        for (int i = 0; i < n; i++) { cx += uv[i, 0]; cy += uv[i, 1]; ix += initial[i, 0]; iy += initial[i, 1]; }
        cx /= n; cy /= n; ix /= n; iy /= n;
        // Summing the dot and cross products of centred point pairs gives the least-squares
        // rotation angle. For example, the single pair (1,0) and (0,1) gives dot 0, cross 1, so
        // the angle is π/2.
        double dot = 0, cross = 0;
        for (int i = 0; i < n; i++)
        {
            double x = uv[i, 0] - cx, y = uv[i, 1] - cy, px = initial[i, 0] - ix, py = initial[i, 1] - iy;
            dot += x * px + y * py; cross += x * py - y * px;
        }
        // With grain, the angle is the absolute direction of the grain segment a to b in the
        // previous pose, rather than a best-fit difference.
        double angle = grain
            ? Math.Atan2(initial[b, 1] - initial[a, 1], initial[b, 0] - initial[a, 0])
            : Math.Atan2(cross, dot);
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        // Rotates each point about the solved centroid, then moves it onto the previous centroid.
        for (int i = 0; i < n; i++)
        {
            double x = uv[i, 0] - cx, y = uv[i, 1] - cy;
            uv[i, 0] = cos * x - sin * y + ix;
            uv[i, 1] = sin * x + cos * y + iy;
        }
    }

    /// <summary>
    /// The face whose centre is nearest the centre of the mesh's bounding box.
    /// </summary>
    internal static int CenterFace(Mesh mesh)
    {
        var center = mesh.GetBoundingBox(true).Center;
        return Enumerable.Range(0, mesh.Faces.Count).MinBy(i => mesh.Faces.GetFaceCenter(i).DistanceToSquared(center));
    }

    /// <summary>
    /// Grows the box on every side by ratio times its diagonal. For example, a diagonal of 100 and
    /// 0.08 adds 8 units per side. An invalid box is returned unchanged.
    /// </summary>
    static BoundingBox Inflated(BoundingBox box, double ratio)
    {
        if (!box.IsValid) return box;
        var result = box; result.Inflate(result.Diagonal.Length * ratio); return result;
    }

    /// <summary>
    /// XY extent only. Z is ignored, so a flat layout next to a raised source is compared on the
    /// plan.
    /// </summary>
    static double BoxXyDiagonal(BoundingBox box)
    {
        if (!box.IsValid) return 0;
        double x = box.Max.X - box.Min.X, y = box.Max.Y - box.Min.Y;
        return Math.Sqrt(x * x + y * y);
    }

    /// <summary>
    /// A parallel view looking mostly straight up or down (|Z| above 0.9 after unitizing) counts as
    /// a top view, so bottom views count too.
    /// </summary>
    static bool IsTopParallelProjection(Rhino.Display.RhinoViewport vp)
    {
        if (vp == null || !vp.IsParallelProjection) return false;
        var dir = vp.CameraDirection;
        return dir.Unitize() && Math.Abs(dir.Z) > 0.9;
    }

    /// <summary>A pattern is not complete until it is visible. Frame every produced M+T object and the
    /// 3D source context. ZoomBoundingBox is applied to the tracked object boxes synchronously.</summary>
    internal static void FrameCalculatedPatterns(RhinoDoc doc, Guid[] patternIds, Guid anchor3dId)
    {
        // Builds the frame from the pieces, their outlines and marks, and the source. Without any
        // valid box, no view is changed.
        if (doc == null || patternIds == null || patternIds.Length == 0) return;
        var patterns = patternIds.Select(id => id.ToString()).ToHashSet();
        var box = BoundingBox.Empty;
        foreach (var pattern in FreshObjects(doc, patternIds)) box.Union(pattern.Geometry.GetBoundingBox(true));
        foreach (var outline in LinkedOutline.Objects(doc))
            if (patterns.Contains(outline.Attributes.GetUserString("CynoVel.OutlinePatternId") ?? "")) box.Union(outline.Geometry.GetBoundingBox(true));
        foreach (var mark in LinkedMarks.Objects(doc))
            if (patterns.Contains(mark.Attributes.GetUserString("CynoVel.MarkPatternId") ?? "")) box.Union(mark.Geometry.GetBoundingBox(true));
        if (!box.IsValid) return;
        var anchor = anchor3dId != Guid.Empty ? doc.Objects.FindId(anchor3dId) : null;
        var source = anchor != null && !anchor.IsDeleted ? anchor.Geometry.GetBoundingBox(true) : BoundingBox.Empty;
        var context = box; if (source.IsValid) context.Union(source);
        // The layout's size, kept at least as large as the absolute tolerance.
        double localSpan = Math.Max(box.Diagonal.Length, doc.ModelAbsoluteTolerance);
        // A tiny layout has no meaningful top-plan frame, and a coplanar source may be several metres
        // away. Top view keeps X/Y context; perspective uses a real 3D diagonal; any other parallel view
        // frames the source, or the pattern envelope when there is no source.
        var flat = BoxXyDiagonal(context) > 4 * localSpan ? box : context;
        var topFrame = Inflated(flat, 0.08);
        // The perspective frame leaves out a source whose centre lies more than one layout span
        // away in Z, and otherwise covers both.
        var perspectiveFrame = Inflated(source.IsValid && Math.Abs(source.Center.Z - box.Center.Z) > localSpan ? box : context, 0.10);
        // Other parallel views frame the source when there is one, and otherwise the layout.
        var parallelFrame = source.IsValid ? Inflated(source, 0.08) : Inflated(box, 0.08);
        // Each view is zoomed according to its projection: top views, perspective views, then
        // every other parallel view.
        foreach (var view in doc.Views)
        {
            var vp = view?.ActiveViewport; if (vp == null) continue;
            if (IsTopParallelProjection(vp)) vp.ZoomBoundingBox(topFrame);
            else if (!vp.IsParallelProjection) vp.ZoomBoundingBox(perspectiveFrame);
            else vp.ZoomBoundingBox(parallelFrame);
        }
    }

    /// <summary>Exact-object framing for a Rhino mesher commit. Keeping the whole 3D source in view is
    /// for document operations; project Initialize must focus the one 3D piece that just became a set.</summary>
    internal static void FrameObjects(RhinoDoc doc, System.Collections.Generic.IEnumerable<RhinoObject> objects)
    {
        // Frames exactly the given live objects with a 6 % margin, leaving out any wider source
        // context.
        if (doc == null || objects == null) return;
        var box = BoundingBox.Empty;
        foreach (var obj in objects) if (obj != null && !obj.IsDeleted) box.Union(obj.Geometry.GetBoundingBox(true));
        if (box.IsValid)
        {
            var frame = Inflated(box, 0.06);
            // With an active view, that view and every top view are zoomed. Without one, every
            // perspective and top view is zoomed.
            var active = doc.Views.ActiveView;
            if (active != null)
            {
                // Apply the frame to the active view and to every top parallel viewport.
                active.ActiveViewport.ZoomBoundingBox(frame);
                foreach (var view in doc.Views)
                    if (view != active && IsTopParallelProjection(view.ActiveViewport)) view.ActiveViewport.ZoomBoundingBox(frame);
            }
            else
            {
                foreach (var view in doc.Views)
                {
                    var vp = view?.ActiveViewport; if (vp == null) continue;
                    if (!vp.IsParallelProjection || IsTopParallelProjection(vp)) vp.ZoomBoundingBox(frame);
                }
            }
        }
        // Redraws even when no valid box was found and no view was zoomed.
        doc.Views.Redraw();
    }
}
