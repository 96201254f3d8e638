/*
 * Runs the annotation tools (allowance, tag, notch, grain, trace, marks) on the linked patterns of
 * a panel's family. Run checks the action and numbers, resolves which pattern or trace curve the
 * action targets, and builds a macro string that PanelOperations.RunOnIds runs on those objects.
 * Items lists the tags, notches or traces the panel can address by id, and Run uses the same
 * grouping and visibility rules to map such an id back to an object or a mark index. Editing
 * actions run inside an ExpertOperationGuard that restores the document when the command throws or
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel;

internal static class ExpertMarks
{
    internal static bool Supports(string id)
    {
        // Only these six ids have an action list in Actions; any other id makes Actions throw.
        return id is "allowance" or "tag" or "notch" or "grain" or "trace" or "marks";
    }

    internal static string[] Actions(string id)
    {
        return id switch
        {
            "allowance" => new[] { "Update", "Check" },
            "tag" => new[] { "Set", "Add", "Move", "Delete" },
            "notch" => new[] { "Add", "Set", "Move", "Delete" },
            "grain" => new[] { "Set", "Delete" },
            "trace" => new[] { "Create", "Check", "Rebuild", "Delete" },
            "marks" => new[] { "Update", "Check", "List" },
            _ => throw new ArgumentException("Unsupported annotation tool")
        };
    }

    internal static ExpertMarkItem[] Items(RhinoDoc doc, PanelContext context, string tool)
    {
        if (tool == "trace")
        {
            return LinkedTrace.ForPatterns(doc, context.Family.Patterns.Select(p => p.Id))
                .GroupBy(o =>
                {
                    var trace = PatternJson.Read<TraceDefinition>(
                        o.Attributes.GetUserString("CynoVel.TraceData"));
                    // For a definition whose Version is not 1, the key is its FamilyId, so several
                    // curves of one family collapse into one item; a version 1 trace is keyed by
                    // its own object id. Run repeats this rule when it maps an ItemId back to a
                    // curve.
                    return trace.Version != 1 ? trace.FamilyId : o.Id.ToString();
                })
                .Select(g => new ExpertMarkItem(
                    g.Key, "Trace " + g.Key.Substring(0, Math.Min(8, g.Key.Length))))
                .ToArray();
        }
        // Only tag and notch have addressable marks; allowance, grain and marks get an empty list.
        if (tool is not ("tag" or "notch"))
            return Array.Empty<ExpertMarkItem>();
        // Tags are stored as marks of kind Piece and notches as kind Notch; Run uses the same
        // mapping.
        var kind = tool == "tag" ? "Piece" : "Notch";
        return context.Family.Patterns
            .SelectMany(p =>
            {
                var data = LinkedPattern.Read(doc, p);
                // A pattern without a Marks array adds nothing, and hidden marks are left out, so
                // the list matches what Run can resolve to an index.
                return (data.Marks ?? Array.Empty<PatternMark>())
                    .Where(m => m.Kind == kind && LinkedMarks.Visible(data, m));
            })
            .DistinctBy(m => m.Id)
            .Select(m => new ExpertMarkItem(
                m.Id, m.Text + " · " + m.Id.Substring(0, Math.Min(6, m.Id.Length))))
            .ToArray();
    }

    /// <summary>
    /// Resolves one target from the candidate ids. An empty set throws, and a single candidate is
    /// returned without prompting. Exactly one selected candidate is taken as the answer; otherwise
    /// the user picks. Returns null when the pick ends without an object, which Run reports as a
    /// cancel.
    /// </summary>
    internal static Guid? PickOne(RhinoDoc doc, IEnumerable<Guid> ids, string promptKey)
    {
        var allowed = ids.ToHashSet();
        if (allowed.Count == 0)
            throw new SourceCheckException(
                "state.needPattern",
                "No linked pattern is available.");
        if (allowed.Count == 1)
            return allowed.First();
        // Selection decides only when exactly one candidate is selected; with none or several
        // selected, the prompt is shown.
        var selected = doc.Objects.GetSelectedObjects(false, false)
            .Where(o => allowed.Contains(o.Id))
            .ToArray();
        if (selected.Length == 1)
            return selected[0].Id;
        using var get = new GetObject();
        get.SetCommandPrompt(
            new PanelText(
                LabPlugin.Instance?.Settings.GetString(
                    "PanelLanguage", "auto") ?? "auto").Get(promptKey));
        // Trace prompts accept curves, and every other prompt key accepts meshes; the custom
        // filter below also limits the pick to the candidate ids.
        get.GeometryFilter = promptKey == "pro.mark.pickTrace"
            ? ObjectType.Curve
            : ObjectType.Mesh;
        get.SubObjectSelect = false;
        get.EnablePreSelect(false, true);
        get.SetCustomGeometryFilter((obj, _, _) => allowed.Contains(obj.Id));
        return get.Get() == GetResult.Object ? get.Object(0).ObjectId : null;
    }

    internal static PanelOutcome Run(
        RhinoDoc doc, PanelContext context, ProToolSpec spec,
        BuildRecipe recipe, ExpertMarkOptions o)
    {
        // Builds an outcome that carries only a result and a message key, for early exits.
        static PanelOutcome Stop(Result result, string? message)
        {
            return new PanelOutcome(result, message, null, null, null, null, null, default);
        }
        // A missing value passes; a present value must be finite and lie within the inclusive
        // range.
        bool Valid(double? value, double min, double max)
        {
            return !value.HasValue ||
                   double.IsFinite(value.Value) &&
                   value.Value >= min && value.Value <= max;
        }
        // The round-trip format with the invariant culture keeps full precision and a period
        // separator, so 0.1 becomes "0.1" in every locale.
        string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        // Actions throws for an unsupported tool id, so such a spec fails here before the document
        // is touched.
        if (!Actions(spec.Id).Contains(o.Action))
            throw new SourceCheckException("pro.mark.badOptions", "Invalid action.");
        var marked = spec.Id is "tag" or "notch";
        // && binds tighter than ||, so each line is one rule: tag and notch height at least 1e-9
        // except for Delete, notch length 0 to 1e6, trace tolerance 1e-6 to 1000 for Create and
        // Rebuild, and allowance width 0 to 1e6 for Update.
        var bad =
            marked && o.Action != "Delete" && !Valid(o.HeightMm, 1e-9, 1e6) ||
            spec.Id == "notch" && o.Action != "Delete" && !Valid(o.LengthMm, 0, 1e6) ||
            spec.Id == "trace" && (o.Action is "Create" or "Rebuild") &&
                !Valid(o.ToleranceMm, 1e-6, 1000) ||
            spec.Id == "allowance" && o.Action == "Update" && !Valid(o.WidthMm, 0, 1e6);
        if (bad)
            throw new SourceCheckException("pro.mark.badOptions", "Invalid numeric settings.");
        // The caption later sits inside _Text "..." in the macro, so a quotation mark would close
        // the string early and a line break would split the command.
        if (o.Action != "Delete" && o.Caption != null &&
            o.Caption.Any(c => c == '"' || char.IsControl(c)))
            throw new SourceCheckException(
                "state.badText",
                "Use one line without quotation marks.");

        // Family pattern ids that no longer resolve, or that resolve to deleted objects, are
        // dropped.
        var patterns = context.Family.Patterns
            .Select(p => doc.Objects.FindId(p.Id))
            .Where(p => p != null && !p.IsDeleted)
            .ToArray();
        if (patterns.Length == 0)
            return Stop(Result.Failure, "state.needPattern");
        if (marked && (o.Action is "Move" or "Delete") &&
            Items(doc, context, spec.Id).Length == 0)
            return Stop(Result.Failure, "pro.mark.noItem");
        var ids = patterns.Select(p => p.Id).ToArray();

        // Allowance and marks checks run through LinkedExport.Validate instead of the command; the
        // first exception ends the loop, and its message fills the state.failedReason text.
        if (o.Action == "Check" && (spec.Id is "allowance" or "marks"))
        {
            try
            {
                foreach (var p in patterns)
                    LinkedExport.Validate(
                        doc, p, LinkedPattern.Read(doc, p),
                        spec.Id == "allowance", spec.Id == "marks");
            } catch (Exception e)
            {
                return new PanelOutcome(
                    Result.Failure, "state.failedReason", null, null, null,
                    new object[] { e.Message }, null, default);
            }
            return new PanelOutcome(
                Result.Success, "pro.mark.checkDone", ids, null, null, null, null, default);
        }

        var readOnly = o.Action is "List" or "Check";
        // Editing actions require each pattern's source object to be current; Delete skips this
        // check.
        if (!readOnly && o.Action != "Delete")
        {
            foreach (var p in patterns)
                SourceFreshness.RequireCurrent(
                    doc,
                    doc.Objects.FindId(Guid.Parse(LinkedPattern.Read(doc, p).SourceId)));
        }
        // Every editing action, Delete included, stops when any pattern is locked, is a reference
        // object, or sits on a locked layer; List and Check are exempt.
        if (!readOnly && patterns.Any(p =>
                p.IsLocked || p.IsReference ||
                (doc.Layers.FindIndex(p.Attributes.LayerIndex)?.IsLocked ?? false)))
            return Stop(Result.Failure, "state.editable");

        if (spec.Id == "trace" && o.Action != "Create")
        {
            var traces = Items(doc, context, "trace");
            if (traces.Length == 0)
                return Stop(Result.Failure, "pro.mark.noTrace");
            Guid? picked;
            if (!string.IsNullOrEmpty(o.ItemId))
            {
                if (!traces.Any(i => i.Id == o.ItemId))
                    return Stop(Result.Failure, "pro.mark.itemMissing");
                // An ItemId is mapped back with the key rule from Items, and the first curve in
                // that group becomes the single target.
                picked = LinkedTrace.ForPatterns(doc, patterns.Select(p => p.Id))
                    .First(t =>
                    {
                        var trace = PatternJson.Read<TraceDefinition>(
                            t.Attributes.GetUserString("CynoVel.TraceData"));
                        return (trace.Version == 1 ? t.Id.ToString() : trace.FamilyId) == o.ItemId;
                    }).Id;
            }
            else
            {
                // Without an ItemId, only the first curve of each group is offered, so a
                // multi-curve family is picked as one.
                var groups = LinkedTrace.ForPatterns(doc, patterns.Select(p => p.Id))
                    .GroupBy(t =>
                    {
                        var trace = PatternJson.Read<TraceDefinition>(
                            t.Attributes.GetUserString("CynoVel.TraceData"));
                        return trace.Version != 1 ? trace.FamilyId : t.Id.ToString();
                    })
                    .Select(g => g.First().Id);
                picked = PickOne(doc, groups, "pro.mark.pickTrace");
            }
            if (!picked.HasValue)
                return Stop(Result.Cancel, null);
            ids = new[] { picked.Value };
        }
        else if (spec.Id is "tag" or "notch" or "grain" or "trace")
        {
            // When a mark id is given for any action except Add, the target is a pattern that
            // holds that visible mark; a selected holder wins over the first one in order.
            if (marked && o.Action != "Add" && !string.IsNullOrEmpty(o.ItemId))
            {
                var kind = spec.Id == "tag" ? "Piece" : "Notch";
                var holders = patterns.Where(p =>
                {
                    var data = LinkedPattern.Read(doc, p);
                    return (data.Marks ?? Array.Empty<PatternMark>()).Any(m =>
                        m.Id == o.ItemId && m.Kind == kind && LinkedMarks.Visible(data, m));
                }).ToArray();
                if (holders.Length == 0)
                    return Stop(Result.Failure, "pro.mark.itemMissing");
                var holder = holders.FirstOrDefault(p => p.IsSelected(false) != 0) ?? holders[0];
                ids = new[] { holder.Id };
            }
            else
            {
                var picked = PickOne(doc, ids, "pro.mark.pickPiece");
                if (!picked.HasValue)
                    return Stop(Result.Cancel, null);
                ids = new[] { picked.Value };
            }
        }

        // Tag Set with HeightMm 5, a resolved index 2 and caption A gives _Action=Set _HeightMm=5
        // _Index=2 _Text "A", followed by spec.MacroOptions.
        var options = "_Action=" + o.Action;
        if (spec.Id == "allowance")
            options += " _WidthMm=" + Number(o.WidthMm ?? recipe.AllowanceMm);
        if (marked)
        {
            if (o.HeightMm.HasValue && o.Action != "Delete")
                options += " _HeightMm=" + Number(o.HeightMm.Value);
            if (spec.Id == "notch" && o.LengthMm.HasValue && o.Action != "Delete")
                options += " _LengthMm=" + Number(o.LengthMm.Value);
            if (!string.IsNullOrEmpty(o.ItemId) && o.Action != "Add")
            {
                var target = doc.Objects.FindId(ids[0]);
                var data = LinkedPattern.Read(doc, target);
                var kind = spec.Id == "tag" ? "Piece" : "Notch";
                // The command addresses marks by position, so the index is counted over the union
                // of marks gathered from the target, filtered by kind and visibility as in Items.
                var index = Array.FindIndex(
                    LinkedMarks.Union(LinkedMarks.Gather(doc, target).Select(p => p.Data))
                        .Where(m => m.Kind == kind && LinkedMarks.Visible(data, m))
                        .ToArray(),
                    m => m.Id == o.ItemId);
                if (index < 0)
                    return Stop(Result.Failure, "pro.mark.itemMissing");
                options += " _Index=" + index.ToString();
            }
            if (!string.IsNullOrEmpty(o.Caption) && o.Action != "Delete")
                options += " _Text \"" + o.Caption + "\"";
            if (spec.Id == "tag" && o.Center && o.Action != "Delete")
                options += " _Face=" + PanelOperations.CenterFace(
                    (Mesh)doc.Objects.FindId(ids[0]).Geometry).ToString();
        }
        if (spec.Id == "trace" && (o.Action is "Create" or "Rebuild") &&
            o.ToleranceMm.HasValue)
            options += " _ToleranceMm=" + Number(o.ToleranceMm.Value);
        options += " " + spec.MacroOptions;

        // List and Check leave the document unchanged and get no guard, so the ?. calls below do
        // nothing for them.
        using var guard = readOnly ? null : new ExpertOperationGuard(doc);
        PanelOutcome result;
        try
        {
            result = PanelOperations.RunOnIds(
                doc, ids, options,
                spec.Id is "allowance" or "marks",
                spec.Command, null);
        } catch
        {
            // The document is restored before the exception propagates; a failed result is also
            // restored and returned with Selected cleared.
            guard?.Restore();
            throw;
        }
        if (result.Result != Result.Success)
        {
            guard?.Restore();
            return result with { Selected = null };
        }
        // Success marks every live pattern of the family as selected, not only the target, and
        // sets the message to listDone for List and to null otherwise.
        return result with
        {
            Selected = patterns.Select(p => p.Id).ToArray(),
            Message = o.Action == "List" ? "pro.mark.listDone" : null
        };
    }
}

/// <summary>
/// Settings for the material tool: the defaults are the Save action for the whole family, an empty
/// name and file, and Replace off.
/// </summary>
internal sealed record ExpertMaterialOptions
{
    internal string Action { get; set; } = "Save";
    internal MaterialSettings? Material { get; set; }
    internal bool WholeFamily { get; set; } = true;
    internal string Name { get; set; } = "";
    internal string File { get; set; } = "";
    internal bool Replace { get; set; }
    /// <summary>
    /// A with-expression would share the Material reference, so Material is round-tripped through
    /// JSON to give the snapshot its own copy; later edits to the original's material do not reach
    /// it, and a null Material stays null.
    /// </summary>
    internal ExpertMaterialOptions Snapshot()
    {
        return this with
        {
            Material = Material == null
                ? null
                : PatternJson.Read<MaterialSettings>(
                    PatternJson.Write(Material))
        };
    }
}
