/*
 * Finds the document objects that belong with a set of seed objects, then frames, hides or shows
 * them. Resolve sorts every live object into patterns, prepared-mesh children, traces and marks by
 * reading its user strings. It then maps each seed to pattern groups, can walk prepared
 * descendants of seed sources, adds ancestor sources, and returns entries sorted by kind. Run
 * filters those entries by kind and drops objects that are locked, are references or sit on
 * blocked layers. It then applies the action and undoes a partial visibility change if a step
 * fails.
 */
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;

namespace CynoVel;

internal static class RelatedObjects
{
    // Expand a selection conservatively. Explicit panel requests may widen it.
    internal static Entry[] Resolve(RhinoDoc doc, IEnumerable<RhinoObject> seeds, bool expandSources)
    {
        // Deleted objects are dropped here, so every later lookup into this dictionary treats
        // their ids as absent.
        Dictionary<Guid, RhinoObject> objects = CalculationSnapshot.Objects(doc).Where(o => !o.IsDeleted).ToDictionary(o => o.Id);
        // Maps a pattern id to its (source, group) pair. Patterns match on the whole pair, so two
        // patterns with the same group but different sources stay apart.
        Dictionary<Guid, (Guid Source, Guid Group)> patternGroups = [];
        Dictionary<Guid, TraceDefinition> traces = [];
        Dictionary<Guid, (Guid Pattern, RelatedKind Kind)> marks = [];
        Dictionary<Guid, List<Guid>> childrenBySource = [];
        foreach (var obj in objects.Values)
        {
            var attributes = obj.Attributes;
            if (PanelContext.IsPattern(obj))
            {
                try
                {
                    // Unreadable JSON is ignored below, so such a pattern is left out of
                    // patternGroups. Both ids must parse to non-empty Guids.
                    LinkedPatternData? pattern = PatternJson.Read<LinkedPatternData>(attributes.GetUserString("CynoVel.PatternData"));
                    if (pattern is not null && ReadId(pattern.SourceId, out Guid source) && ReadId(pattern.GroupId, out Guid group))
                    {
                        patternGroups.Add(obj.Id, (source, group));
                    }
                }
                catch (JsonException)
                {
                }
            }
            else if (PanelContext.IsSourceMesh(obj) && ReadId(attributes.GetUserString("CynoVel.PreparedFrom"), out Guid prepared))
            {
                // Keyed by the PreparedFrom parent id, so the later walk can go from a source down
                // to the meshes prepared from it.
                if (!childrenBySource.TryGetValue(prepared, out List<Guid>? children))
                {
                    childrenBySource.Add(prepared, children = []);
                }
                children.Add(obj.Id);
            }
            else
            {
                // Because this is an else-if chain, each object falls into one category at most.
                // Trace data wins over outline, mark and strain ids.
                string? json = attributes.GetUserString("CynoVel.TraceData");
                if (json is not null)
                {
                    try
                    {
                        TraceDefinition? trace = PatternJson.Read<TraceDefinition>(json);
                        if (trace is not null) traces.Add(obj.Id, trace);
                    }
                    catch (JsonException)
                    {
                    }
                }
                else if (ReadId(attributes.GetUserString("CynoVel.OutlinePatternId"), out Guid outline))
                {
                    string? role = attributes.GetUserString("CynoVel.OutlineRole");
                    // Any role other than Cut or Sew leaves the object out of marks.
                    if (role == "Cut" || role == "Sew") marks.Add(obj.Id, (outline, role == "Cut" ? RelatedKind.CutOutline : RelatedKind.SewingOutline));
                }
                else if (ReadId(attributes.GetUserString("CynoVel.MarkPatternId"), out Guid mark))
                {
                    // RelatedKind.All stands for an unknown role here and is skipped on the next
                    // line.
                    RelatedKind kind = attributes.GetUserString("CynoVel.MarkRole") switch
                    {
                        "PieceTag" => RelatedKind.PieceTag,
                        "Notch" => RelatedKind.Notch,
                        "NotchTag" => RelatedKind.NotchTag,
                        "Grain" => RelatedKind.Grain,
                        _ => RelatedKind.All
                    };
                    if (kind != RelatedKind.All) marks.Add(obj.Id, (mark, kind));
                }
                else if (ReadId(attributes.GetUserString("CynoVel.StrainPatternId"), out Guid strain))
                {
                    marks.Add(obj.Id, (strain, RelatedKind.Strain));
                }
            }
        }

        HashSet<(Guid Source, Guid Group)> groups = [];
        var included = new HashSet<Guid>();
        var queued = new Queue<Guid>();
        void AddPatternGroup(Guid id)
        {
            if (patternGroups.TryGetValue(id, out var sourceGroup)) groups.Add(sourceGroup);
        }
        // Each seed counts through its first matching role. A pattern adds its own group, a mark
        // adds its pattern's group, a trace adds its targets' groups, and a guide adds the groups
        // of every trace it guides. Only when none of these apply is a source seed queued.
        foreach (RhinoObject? seed in seeds)
        {
            if (seed is null || !objects.ContainsKey(seed.Id)) continue;
            if (patternGroups.TryGetValue(seed.Id, out var seedGroup))
            {
                groups.Add(seedGroup);
                continue;
            }
            if (marks.TryGetValue(seed.Id, out var seedMarks))
            {
                AddPatternGroup(seedMarks.Pattern);
                continue;
            }
            if (traces.TryGetValue(seed.Id, out TraceDefinition? seedTrace))
            {
                foreach (Guid target in Targets(seedTrace)) AddPatternGroup(target);
                continue;
            }
            bool usedByTrace = false;
            foreach (TraceDefinition trace in traces.Values.Where(t => ReadId(t.GuideId, out Guid guide) && guide == seed.Id))
            {
                usedByTrace = true;
                foreach (Guid target in Targets(trace)) AddPatternGroup(target);
            }
            // included.Add also removes duplicates, so a source that is seeded twice is queued
            // once.
            if (!usedByTrace && PanelContext.IsSource(seed) && included.Add(seed.Id)) queued.Enqueue(seed.Id);
        }

        // Walks breadth-first down PreparedFrom links. Because included stops revisits, a cycle
        // ends the walk. Without expandSources, seed sources stay in included but are not walked.
        while (expandSources && queued.TryDequeue(out Guid sourceId))
        {
            if (!childrenBySource.TryGetValue(sourceId, out List<Guid>? children)) continue;
            foreach (Guid child in children)
            {
                if (included.Add(child)) queued.Enqueue(child);
            }
        }

        // A pattern whose source the walk reached brings in its whole group. For example, seed S
        // has prepared child P, and pattern X has source P and group g, so the pair (P, g) is
        // added.
        if (expandSources)
        {
            foreach (var pair in patternGroups.Values)
            {
                if (included.Contains(pair.Source)) groups.Add(pair);
            }
        }

        // Built before ancestors are added, so the ancestor walk below cannot pull in more
        // patterns.
        HashSet<Guid> includedPatterns = [.. patternGroups.Where(p => groups.Contains(p.Value)).Select(p => p.Key)];
        // Group sources are included so they appear as Source or Prepared entries.
        foreach (var group in groups) included.Add(group.Source);
        // ToArray takes a snapshot because the loop adds to included. Each chain climbs
        // PreparedFrom links until an id is missing from objects, has no link, or is already
        // included.
        foreach (Guid source in included.ToArray())
        {
            Guid current = source;
            while (objects.TryGetValue(current, out RhinoObject? currentObject) &&
                ReadId(currentObject.Attributes.GetUserString("CynoVel.PreparedFrom"), out Guid ancestor) &&
                included.Add(ancestor))
            {
                current = ancestor;
            }
        }

        var result = new Dictionary<Guid, Entry>();
        // TryAdd keeps the first kind given to an id, so the order of the loops below decides an
        // object's kind when it qualifies twice.
        void Add(Guid id, RelatedKind kind)
        {
            if (objects.TryGetValue(id, out RhinoObject? obj)) result.TryAdd(id, new Entry(obj, kind));
        }
        foreach (Guid id in included)
        {
            // included can hold ids that are not sources, such as ancestors that are missing or
            // deleted, and these are skipped. A source with a PreparedFrom link is reported as
            // Prepared.
            if (!objects.TryGetValue(id, out RhinoObject? obj) || !PanelContext.IsSource(obj)) continue;
            Add(id, ReadId(obj.Attributes.GetUserString("CynoVel.PreparedFrom"), out _) ? RelatedKind.Prepared : RelatedKind.Source);
        }
        foreach (Guid id in includedPatterns) Add(id, RelatedKind.Pattern);
        foreach (var mark in marks)
        {
            if (includedPatterns.Contains(mark.Value.Pattern)) Add(mark.Key, mark.Value.Kind);
        }
        foreach (var trace in traces)
        {
            // A trace is kept when any of its targets is an included pattern, and its guide then
            // comes in as Guide.
            if (!Targets(trace.Value).Any(includedPatterns.Contains)) continue;
            Add(trace.Key, RelatedKind.Trace);
            if (ReadId(trace.Value.GuideId, out Guid guide)) Add(guide, RelatedKind.Guide);
        }
        // Sorting by kind and then id gives a deterministic order.
        return result.Values.OrderBy(entry => entry.Kind).ThenBy(entry => entry.Object.Id).ToArray();
    }

    /// <summary>
    /// Guid.Empty is rejected, so an unset id never links two objects.
    /// </summary>
    private static bool ReadId(string? value, out Guid id)
        => Guid.TryParse(value, out id) && id != Guid.Empty;

    private static IEnumerable<Guid> Targets(TraceDefinition trace)
    {
        // TargetId comes first and then TargetIds. Duplicates are not removed.
        if (ReadId(trace.TargetId, out Guid preferred)) yield return preferred;
        foreach (string value in trace.TargetIds ?? [])
        {
            if (ReadId(value, out Guid id)) yield return id;
        }
    }

    /// <summary>
    /// Climbs from the object's layer through its parents. A deleted, hidden or locked layer
    /// anywhere in the chain blocks the object. A missing layer or a parent cycle, caught by seen,
    /// returns false.
    /// </summary>
    internal static bool LayerAllows(RhinoDoc doc, RhinoObject obj)
    {
        Layer? layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
        var seen = new HashSet<Guid>();
        while (layer is not null && seen.Add(layer.Id))
        {
            if (layer.IsDeleted || !layer.IsVisible || layer.IsLocked) return false;
            if (layer.ParentLayerId == Guid.Empty) return true;
            layer = doc.Layers.FindId(layer.ParentLayerId);
        }
        return false;
    }

    internal sealed record Entry(RhinoObject Object, RelatedKind Kind);

    internal static PanelOutcome Run(RhinoDoc doc, IEnumerable<RhinoObject> seeds, bool expandSources, RelatedKind kind, RelatedAction action, PanelText text)
    {
        // RelatedKind.All means no kind filter.
        Entry[] targets = [.. Resolve(doc, seeds, expandSources).Where(o => kind == RelatedKind.All || o.Kind == kind)];
        if (targets.Length == 0)
            return new PanelOutcome(Rhino.Commands.Result.Failure, "related.empty", null, null, null, null, null, default);
        // Objects that are locked, are references or sit on blocked layers are left out of
        // affected, while targets still counts them.
        RhinoObject[] affected = [.. targets
            .Where(entry => LayerAllows(doc, entry.Object) && !entry.Object.IsLocked && !entry.Object.IsReference)
            .Select(e => e.Object)];
        // Find only frames objects that are already visible; it changes no visibility.
        if (action == RelatedAction.Find)
        {
            RhinoObject[] visible = [.. affected.Where(obj => !obj.IsHidden && obj.Visible)];
            if (visible.Length == 0) return new PanelOutcome(Rhino.Commands.Result.Failure, "related.noVisible", null, null, null, [targets.Length], null, default);
            PanelOperations.FrameObjects(doc, visible);
            return new PanelOutcome(Rhino.Commands.Result.Success, "related.found", [.. visible.Select(o => o.Id)], null, null, [visible.Length, targets.Length], Kinds(), default);
        }
        bool hide = action == RelatedAction.Hide;
        // Only objects whose hidden state differs from the requested one are changed, so objects
        // already in that state are not counted.
        Guid[] changeable = [.. affected.Where(obj => (obj.IsHidden != hide)).Select(obj => obj.Id)];
        if (affected.Length == 0) return new PanelOutcome(Rhino.Commands.Result.Failure, "related.blocked", null, null, null, [targets.Length], null, default);
        // The modified flag and selection are saved so the rollback below can restore them.
        bool originalModified = doc.Modified;
        Guid[] originalSelection = [.. doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id)];
        var changed = new List<Guid>();
        try
        {
            // A failed Hide or Show call throws, which starts the rollback.
            foreach (Guid id in changeable)
            {
                if ((hide ? !doc.Objects.Hide(id, false) : !doc.Objects.Show(id, false)))
                    throw new InvalidOperationException("Could not change object visibility.");
                changed.Add(id);
            }
        }
        catch
        {
            // Reverses each change made so far, restores the selection and modified flag, and
            // rethrows. If a reversal fails, a new exception replaces the original one.
            foreach (Guid id in changed)
            {
                if (hide ? !doc.Objects.Show(id, false) : !doc.Objects.Hide(id, false))
                    throw new InvalidOperationException("Visibility could not be restored. Use Undo.");
            }
            doc.Objects.UnselectAll();
            doc.Objects.Select(originalSelection);
            doc.Modified = originalModified;
            throw;
        }
        // Reports how many objects changed and how many targets were skipped as blocked.
        return new PanelOutcome(Rhino.Commands.Result.Success, hide ? "related.hidden" : "related.shown",
            null, null, null, [changeable.Length, targets.Length - affected.Length], Kinds(), default);

        // Counts targets per kind and joins the localized kind labels with " · ", so two patterns
        // and four notches give the Pattern label with 2 and the Notch label with 4.
        string Kinds() => string.Join(" · ", targets.GroupBy(e => e.Kind).Select(g => text.Get($"related.kind.{g.Key}") + " " + g.Count()));
    }

}
