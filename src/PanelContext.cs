/*
 * Builds the side panel's view of the current selection by resolving it to a whole family of
 * linked objects (original source, prepared mesh, patterns, strain maps) and running pattern and
 * mesh checks on that family. The links are user strings (PreparedFrom, SourceId, the
 * pattern-parent ids) plus the LinkedPattern record, followed across every live normal, hidden and
 * locked object. ResolveFamily does the shared resolution, and Read, ReadPinned and ReadSession
 * differ only in what they feed it. ReadSession takes the family from a session's locked object
 * and writes the resolved ids back into the session. ReadPinned keeps a family alive across
 * selection changes through a caller-held anchor id.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace CynoVel;

/// <summary>
/// Computes what the CynoVel side panel needs to show for the current selection —
/// the same family of values the toolbar Check buttons report, recomputed here so the
/// panel can live-refresh on selection changes.
/// </summary>
internal sealed class PanelContext
{
    /// <summary>
    /// The document every lookup and check in this context ran against.
    /// </summary>
    internal RhinoDoc Document { get; }
    /// <summary>
    /// The selection exactly as read from the document, before family resolution; the session and
    /// pinned readers keep it even when the family comes from elsewhere.
    /// </summary>
    internal RhinoObject[] RawSelected { get; }
    internal CynoVel.PanelFamily Family { get; }
    /// <summary>
    /// The family's effective targets rather than the raw click, so clicking a strain map or a
    /// fragment still shows the whole family.
    /// </summary>
    internal RhinoObject[] Selected { get; }

    /// <summary>
    /// Non-null only when exactly one effective target exists; two or more give null, and so does
    /// an empty selection.
    /// </summary>
    internal RhinoObject? One => Selected.Length == 1 ? Selected[0] : null;
    internal bool Mesh => IsSourceMesh(One);
    /// <summary>
    /// False on an empty selection, because of the length check; All alone would return true there.
    /// </summary>
    internal bool Patterns => Selected.Length > 0 && Selected.All(IsPattern);
    /// <summary>
    /// All returns true on an empty sequence, so an empty selection counts as editable.
    /// </summary>
    internal bool CanEdit => Selected.All(o => !o.IsLocked && !o.IsReference);
    internal Dictionary<Guid, List<PatternCheckCommand.Issue>> Checks { get; }
    /// <summary>
    /// True only when there is at least one target, every target is a pattern, and no inspected
    /// pattern reported an issue.
    /// </summary>
    internal bool Ready => Patterns && Checks.Values.All(i => i.Count == 0);

    /// <summary>
    /// The public constructor always resolves from the selection itself, with no pinned id and no
    /// fallback flag.
    /// </summary>
    internal PanelContext(RhinoDoc doc, RhinoObject[] selection)
        : this(doc, selection, ResolveFamily(doc, selection, Guid.Empty, false)) { }

    private PanelContext(RhinoDoc doc, RhinoObject[] rawSelection, CynoVel.PanelFamily family)
    {
        Document = doc;
        RawSelected = rawSelection;
        Family = family;
        // Every later property (One, Mesh, Patterns, CanEdit) reads this resolved array.
        Selected = family.EffectiveTargets;
        // Only pattern targets are inspected, keyed by object id, so a source or strain map never
        // appears in Checks.
        Checks = Selected.Where(IsPattern).ToDictionary(o => o.Id, o => Inspect(doc, o));
    }

    private static List<PatternCheckCommand.Issue> Inspect(RhinoDoc doc, RhinoObject obj)
    {
        // The probe is disposed when the method returns, so it spans just the Inspect call.
        using var probe = PanelDiagnostics.Measure("PatternInspect");
        return PatternCheckCommand.Inspect(doc, obj);
    }

    /// <summary>
    /// A pattern is a mesh carrying a non-empty PatternData user string; the geometry test runs
    /// first, so a null object yields false.
    /// </summary>
    internal static bool IsPattern(RhinoObject? obj) =>
        obj?.Geometry is Rhino.Geometry.Mesh &&
        !string.IsNullOrEmpty(obj.Attributes.GetUserString("CynoVel.PatternData"));

    /// <summary>
    /// A source mesh is any mesh that is not a pattern, not a strain map and not an inflation
    /// result; GetUserString returns null when a key is absent.
    /// </summary>
    internal static bool IsSourceMesh(RhinoObject? obj)
    {
        return obj?.Geometry is Rhino.Geometry.Mesh &&
            !IsPattern(obj) &&
            obj.Attributes.GetUserString("CynoVel.StrainPatternId") == null &&
            obj.Attributes.GetUserString("CynoVel.Inflation.Result") == null;
    }

    /// <summary>
    /// Breps and surfaces count as sources too, but only meshes go through the stricter
    /// IsSourceMesh filter.
    /// </summary>
    internal static bool IsSource(RhinoObject? obj) =>
        IsSourceMesh(obj) || obj?.Geometry is Brep or Surface;

    internal static bool HasSaved(RhinoObject obj)
    {
        // Only argument and JSON errors from reading the settings count as "not saved"; any other
        // exception still propagates.
        try { return MaterialSettings.Read(obj.Attributes) is not null; }
        catch (ArgumentException) { return false; }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>Reads using the shared family resolver — sees the whole body even when
    /// only a fragment of it is selected. Callers that need the raw click should use
    /// <see cref="RawSelected"/>.</summary>
    internal static PanelContext Read(RhinoDoc doc) =>
        new(doc, doc.Objects.GetSelectedObjects(false, false).ToArray());

    /// <summary>Any single source or work pattern owns a dialog. Multi-select stays
    /// ambiguous until the user narrows it.</summary>
    internal static RhinoObject? FindSingleStartCandidate(RhinoDoc? doc, out int totalSelected)
    {
        // Set before the null check so the out value is defined on every path.
        totalSelected = 0;
        if (doc is null)
            return null;

        var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
        totalSelected = selected.Length;
        // Zero or two or more selected objects give null; totalSelected still reports the count so
        // callers can tell the cases apart.
        if (selected.Length != 1)
            return null;

        var only = selected[0];
        // Strain maps, inflation results and other objects return null even when they are the only
        // selection.
        return IsSource(only) || IsPattern(only) ? only : null;
    }

    /// <summary>Reading while a session is live resolves the family from the session's locked
    /// object rather than the selection, and records the resolved mesh and patterns back
    /// into the session.</summary>
    internal static PanelContext ReadSession(RhinoDoc? doc, CynoVel.WorkSession? session)
    {
        // Without a document, a session or a locked id, an empty family is returned and the
        // selection is not read.
        if (doc is null || session is null || session.LockedSurfaceId == Guid.Empty)
            return new PanelContext(doc!, Array.Empty<RhinoObject>(), new CynoVel.PanelFamily());

        var selection = doc.Objects.GetSelectedObjects(false, false).ToArray();
        var locked = doc.Objects.FindId(session.LockedSurfaceId);
        // A locked object that is gone or deleted gives an empty family but keeps the current
        // selection as RawSelected.
        if (locked is null || locked.IsDeleted)
            return new PanelContext(doc, selection, new CynoVel.PanelFamily());

        // The locked object replaces the selection as the seed, and the locked id becomes the
        // fallback anchor with IsPinned set.
        var family = ResolveFamily(doc, new[] { locked }, session.LockedSurfaceId, true);
        if (session.PreferredMeshId != Guid.Empty)
        {
            var preferred = doc.Objects.FindId(session.PreferredMeshId);
            // A preferred mesh replaces the family only when it is still live; ResolvePreferred
            // then returns the root family unchanged unless the object is a source mesh.
            if (preferred is not null && !preferred.IsDeleted)
                family = ResolvePreferred(doc, family, preferred);
        }
        // Writes the resolved mesh and pattern ids back into the session, so the session reflects
        // the last read, not the last selection.
        session.PreparedMeshId = family.PreparedMesh?.Id ?? Guid.Empty;
        session.PatternIds = family.Patterns.Select(p => p.Id).ToArray();
        return new PanelContext(doc, selection, family);
    }

    /// <summary>Editing a mesh created by a lower layer must not silently bind to a newer sibling.
    /// Keep that exact mesh selected, but use its most downstream unchanged ancestor for source,
    /// TPU, friction, lock state, and pattern output.</summary>
    private static CynoVel.PanelFamily ResolvePreferred(RhinoDoc doc,
                                                                CynoVel.PanelFamily root,
                                                                RhinoObject preferred)
    {
        // Only a source mesh can be a preferred target; anything else leaves the locked-object
        // family as it was.
        if (!IsSourceMesh(preferred))
            return root;

        var objects = doc.Objects.GetObjectList(new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            HiddenObjects = true,
            LockedObjects = true,
        }).Where(o => !o.IsDeleted).ToArray();
        // Ids are stored as strings because they are compared with PreparedFrom user strings.
        var ids = new HashSet<string> { preferred.Id.ToString() };
        bool grew;
        // Repeats until a full pass adds nothing, collecting the preferred mesh and every mesh
        // prepared from it at any depth; for P, then A from P, then B from A, passes add A, then
        // B, then stop.
        do
        {
            grew = false;
            foreach (var candidate in objects.Where(IsSourceMesh))
                if (ids.Contains(candidate.Attributes.GetUserString("CynoVel.PreparedFrom") ?? ""))
                    if (ids.Add(candidate.Id.ToString()))
                        grew = true;
        } while (grew);

        // Patterns are matched by their resolved source id, so only patterns built on the
        // preferred mesh or its descendants qualify.
        var patterns = objects.Where(o => IsPattern(o) &&
            ids.Contains(PatternSourceId(doc, o) ?? "")).ToArray();
        var activePatterns = Array.Empty<RhinoObject>();
        // With no matching patterns, the preferred mesh itself is the source and no patterns are
        // active.
        RhinoObject inheritedSource = preferred;
        bool hasAutomaticLayout = false;
        if (patterns.Length > 0)
        {
            // The highest runtime serial number is taken as the newest pattern, and its group
            // decides which patterns stay active.
            var newest = patterns.MaxBy(p => p.RuntimeSerialNumber)!;
            var data = LinkedPattern.Read(doc, newest);
            activePatterns = patterns.Where(p => LinkedPattern.Read(doc, p).GroupId == data.GroupId)
                .OrderBy(p => p.RuntimeSerialNumber).ToArray();
            // The newest pattern's recorded source replaces the preferred mesh as the inherited
            // source for the family.
            inheritedSource = doc.Objects.FindId(Guid.Parse(data.SourceId))!;
            hasAutomaticLayout = data.AutoSeams is not null;
        }

        // Checks run on a copy of the inherited source's mesh, so Prepare does not alter the
        // document object.
        using var prepared = ((Mesh)inheritedSource.Geometry).DuplicateMesh();
        MeshCheckCommand.Prepare(prepared!);
        var patternIds = activePatterns.Select(p => p.Id.ToString()).ToHashSet();
        // PreparedMesh stays the preferred object even when the inherited source differs, and the
        // anchor id is carried over from the locked-object family.
        return new CynoVel.PanelFamily
        {
            AnchorId = root.AnchorId,
            OriginalSource = inheritedSource,
            PreparedMesh = preferred,
            Patterns = activePatterns,
            StrainMaps = objects.Where(o =>
                patternIds.Contains(o.Attributes.GetUserString("CynoVel.StrainPatternId") ?? "")).ToArray(),
            MeshReport = MeshCheckCommand.ValidInput(prepared!) ? MeshCheckCommand.InspectPrepared(prepared!) : null,
            ClosedBoundaryLoops = prepared!.GetNakedEdges()?.Count(p => p.IsClosed) ?? 0,
            IsPinned = true,
            PreparedPreferred = true,
            HasAutomaticLayout = hasAutomaticLayout,
        };
    }

    /// <summary>Selection-aware read that falls back to a pinned family. The pinned anchor id
    /// lets a workspace survive selection changes while it still has active work.</summary>
    internal static PanelContext ReadPinned(RhinoDoc doc, ref Guid pinnedAnchorId)
    {
        // Selected objects and hidden or locked ones are left out of this read; the family lookup
        // itself covers them.
        var selection = doc.Objects.GetSelectedObjects(false, false).ToArray();
        if (selection.Length > 0)
        {
            var selectedFamily = ResolveFamily(doc, selection, Guid.Empty, false);
            // A selection only takes over, and repins the anchor, when its family has active work;
            // otherwise control falls through to the pinned anchor.
            if (selectedFamily.HasActiveWork)
            {
                pinnedAnchorId = selectedFamily.AnchorId;
                return new PanelContext(doc, selection, selectedFamily);
            }
        }

        // Example: selecting an unrelated bare object keeps showing the pinned family while that
        // family still has work.
        if (pinnedAnchorId != Guid.Empty)
        {
            var pinned = doc.Objects.FindId(pinnedAnchorId);
            if (pinned is not null && !pinned.IsDeleted)
            {
                var family = ResolveFamily(doc, new[] { pinned }, pinnedAnchorId, true);
                if (family.HasActiveWork)
                    return new PanelContext(doc, selection, family);
            }
            // Reached when the pinned object is gone or its family has no active work, so the pin
            // is cleared for the caller.
            pinnedAnchorId = Guid.Empty;
        }

        // An empty family, with the raw selection still recorded.
        return new PanelContext(doc, selection, new CynoVel.PanelFamily());
    }

    /// <summary>Treats the selection — whichever fragment of a family the user clicked — as
    /// just a hint about <i>which</i> project the panel should open in. The source, prepared
    /// mesh, pattern list, strain maps and mesh diagnostics are then resolved from the whole
    /// family in one place.
    ///
    /// Follows <c>PreparedFrom</c>/<c>SourceId</c> links, so selecting the source, a pattern,
    /// a strain map or a prepared mesh all land on the same family.</summary>
    private static CynoVel.PanelFamily ResolveFamily(RhinoDoc doc,
                                                             RhinoObject[] candidates,
                                                             Guid pinnedId,
                                                             bool isPinnedFallback)
    {
        // Null or empty input gives an empty family before the document is enumerated.
        if (doc is null || candidates is null || candidates.Length == 0)
            return new CynoVel.PanelFamily();

        // Hidden and locked objects are included so family members the user cannot currently pick
        // are still found.
        var settings = new ObjectEnumeratorSettings { NormalObjects = true, HiddenObjects = true, LockedObjects = true };
        var objects = doc.Objects.GetObjectList(settings).Where(o => o is not null && !o.IsDeleted).ToArray();

        // Resolve strain maps / outline and mark layers up to their parent pattern.
        var expanded = candidates.Select(obj => {
            if (obj is null) return null;
            // The parent id is taken from the first attribute present, outline before mark before
            // strain; an unparsable value or a missing or deleted parent keeps the clicked object.
            if (Guid.TryParse(obj.Attributes.GetUserString("CynoVel.OutlinePatternId") ??
                              obj.Attributes.GetUserString("CynoVel.MarkPatternId") ??
                              obj.Attributes.GetUserString("CynoVel.StrainPatternId"), out Guid parentId))
            {
                var parent = doc.Objects.FindId(parentId);
                if (parent is not null && !parent.IsDeleted) return parent;
            }
            return obj;
        }).Where(o => o is not null).ToArray();

        var selectedPatterns = expanded.Where(IsPattern).ToArray();
        RhinoObject? source = null;
        RhinoObject? mesh = null;
        var familyPatterns = new List<RhinoObject>();
        bool hasAutomaticLayout = false;

        // When any pattern is among the candidates, the first one drives resolution and any
        // sources in the selection are ignored.
        if (selectedPatterns.Length > 0)
        {
            var selectedPattern = selectedPatterns[0];
            TryReadPatternMeta(doc, selectedPattern, out string? selectedSrcIdStr, out string? selectedGroupId, out hasAutomaticLayout);
            if (Guid.TryParse(selectedSrcIdStr, out Guid selectedSrcId))
            {
                var m = doc.Objects.FindId(selectedSrcId);
                // The pattern's source id names the prepared mesh, not the original source.
                if (m is not null && !m.IsDeleted) mesh = m;
            }
            
            // The original source is one PreparedFrom step above that mesh; the upward walk
            // further down can climb further.
            if (mesh is not null && Guid.TryParse(mesh.Attributes.GetUserString("CynoVel.PreparedFrom"), out Guid preparedFromId))
            {
                var s = doc.Objects.FindId(preparedFromId);
                if (s is not null && !s.IsDeleted) source = s;
            }

            foreach (var obj in objects)
            {
                if (IsPattern(obj))
                {
                    TryReadPatternMeta(doc, obj, out string? objSrcIdStr, out string? objGroupId, out _);
                    // Plain string comparison, so when the selected pattern has no source id,
                    // other patterns without one also match.
                    if (objSrcIdStr != selectedSrcIdStr)
                        continue;

                    // The group filter applies only when the selected pattern has a group id;
                    // otherwise all patterns sharing the source are kept.
                    if (selectedGroupId != null && objGroupId != selectedGroupId)
                        continue;

                    familyPatterns.Add(obj);
                }
            }

            // If no pattern matched, for example because metadata could not be read, the selected
            // patterns themselves form the list, one entry per id.
            if (familyPatterns.Count == 0)
                familyPatterns.AddRange(selectedPatterns.DistinctBy(p => p.Id));
        }
        else
        {
            // Without a selected pattern, the first source among the expanded candidates seeds the
            // family.
            var sourceSeed = expanded.FirstOrDefault(IsSource);
            if (sourceSeed is not null)
            {
                if (IsSourceMesh(sourceSeed))
                {
                    // A mesh with a PreparedFrom link is the prepared mesh; its parent becomes the
                    // source only while that parent still exists.
                    if (Guid.TryParse(sourceSeed.Attributes.GetUserString("CynoVel.PreparedFrom"), out Guid originalSourceId))
                    {
                        var originalSource = doc.Objects.FindId(originalSourceId);
                        if (originalSource is not null && !originalSource.IsDeleted)
                        {
                            source = originalSource;
                            mesh = sourceSeed;
                        }
                        else
                        {
                            mesh = sourceSeed;
                        }
                    }
                    else
                    {
                        // A mesh without a parent: use the newest mesh prepared from it, if any.
                        var newestMesh = objects.LastOrDefault(o =>
                            IsSourceMesh(o) && o.Attributes.GetUserString("CynoVel.PreparedFrom") == sourceSeed.Id.ToString());
                        // LastOrDefault picks the last such mesh in the enumerated object list.
                        if (newestMesh is not null)
                        {
                            source = sourceSeed;
                            mesh = newestMesh;
                        }
                        else
                        {
                            // A mesh with neither a parent nor a child plays both roles.
                            source = sourceSeed;
                            mesh = sourceSeed;
                        }
                    }
                }
                else
                {
                    // A non-mesh source is the source — its mesh is the newest
                    // PreparedFrom child built from it.
                    source = sourceSeed;
                    // May leave mesh null when nothing has been prepared from this source yet.
                    mesh = objects.LastOrDefault(o =>
                        IsSourceMesh(o) && o.Attributes.GetUserString("CynoVel.PreparedFrom") == sourceSeed.Id.ToString());
                }

                // Holds both the source id and the mesh id, so patterns built directly on either
                // one are found.
                var sourceIds = new HashSet<string>();
                if (mesh is not null) sourceIds.Add(mesh.Id.ToString());
                if (source is not null) sourceIds.Add(source.Id.ToString());

                // Add every mesh prepared, directly or indirectly, from this source
                bool grew;
                // The same closure as in ResolvePreferred: passes repeat until no new PreparedFrom
                // child of a collected id appears.
                do
                {
                    grew = false;
                    foreach (var m in objects.Where(IsSourceMesh))
                        if (sourceIds.Contains(m.Attributes.GetUserString("CynoVel.PreparedFrom") ?? ""))
                            if (sourceIds.Add(m.Id.ToString())) grew = true;
                } while (grew);

                var patterns = objects.Where(o => IsPattern(o) &&
                    sourceIds.Contains(PatternSourceId(doc, o) ?? "")).ToList();

                if (patterns.Count > 0)
                {
                    // The newest pattern by runtime serial number redirects the prepared mesh to
                    // its own source, so the family follows the latest patterning.
                    var newestPattern = patterns.MaxBy(p => p.RuntimeSerialNumber)!;
                    TryReadPatternMeta(doc, newestPattern, out string? srcIdStr, out string? newestGroupId, out hasAutomaticLayout);
                    if (Guid.TryParse(srcIdStr, out Guid srcId))
                    {
                        mesh = doc.Objects.FindId(srcId);
                    }
                    if (newestGroupId != null)
                    {
                        // Patterns whose LinkedPattern record cannot be read are left out rather
                        // than failing the whole resolution.
                        familyPatterns.AddRange(patterns.Where(o => {
                            try { return LinkedPattern.Read(doc, o).GroupId == newestGroupId; }
                            catch (Exception) { return false; }
                        }));
                    }
                    else
                    {
                        // Without a group id only the newest pattern is kept, not every pattern on
                        // the source.
                        familyPatterns.Add(newestPattern);
                    }
                }
            }
        }

        // Finding nothing at all gives an empty family rather than one anchored only on the pinned
        // id.
        if (source is null && mesh is null && familyPatterns.Count == 0)
            return new CynoVel.PanelFamily();

        // Walk up the PreparedFrom chain to the topmost live ancestor.
        var work = mesh;
        var seen = new HashSet<Guid>();
        // The seen set stops the walk if PreparedFrom links form a cycle; each step moves work to
        // the parent just found.
        for (; work is not null && seen.Add(work.Id) &&
                Guid.TryParse(work.Attributes.GetUserString("CynoVel.PreparedFrom"), out Guid up); work = doc.Objects.FindId(up))
        {
            // A missing or deleted parent ends the walk, so source is the highest ancestor still
            // in the document.
            if (doc.Objects.FindId(up) is not { IsDeleted: false } parent) break;
            source = parent;
        }

        // Only strain maps of the active patterns belong to the family.
        var patternIdSet = familyPatterns.Select(p => p.Id.ToString()).ToHashSet();
        // Any mesh whose StrainPatternId names an active pattern is collected; strain maps of
        // patterns from other groups are left out.
        var strains = objects.Where(o => o.Geometry is Rhino.Geometry.Mesh &&
            patternIdSet.Contains(o.Attributes.GetUserString("CynoVel.StrainPatternId") ?? "")).ToArray();

        // Inspect the family's prepared mesh, never the broad selection.
        MeshCheckCommand.Inspection? meshReport = null;
        int closedLoops = 0;
        // Falls back to the source only when the source is itself a mesh; a brep or surface source
        // with no mesh yields no report and zero loops.
        var anyMesh = (mesh ?? (source?.Geometry is Rhino.Geometry.Mesh ? source : null))?.Geometry as Mesh;
        if (anyMesh is not null)
        {
            using var pm = anyMesh.DuplicateMesh();
            // Here input validity is checked on the copy before Prepare, and the loop count comes
            // only from valid input.
            if (MeshCheckCommand.ValidInput(pm!))
            {
                MeshCheckCommand.Prepare(pm!);
                meshReport = MeshCheckCommand.InspectPrepared(pm!);
                closedLoops = pm!.GetNakedEdges()?.Count(loop => loop is { IsClosed: true }) ?? 0;
            }
        }

        // Anchor precedence is source, then mesh, then first pattern, then pinned id; a
        // pattern-only family with source S anchors on S.
        var id = source?.Id ?? mesh?.Id ?? familyPatterns.FirstOrDefault()?.Id ?? pinnedId;
        return new CynoVel.PanelFamily
        {
            AnchorId = id,
            OriginalSource = source,
            PreparedMesh = mesh,
            Patterns = familyPatterns.OrderBy(p => p.RuntimeSerialNumber).ToArray(),
            StrainMaps = strains,
            MeshReport = meshReport,
            ClosedBoundaryLoops = closedLoops,
            IsPinned = isPinnedFallback,
            HasAutomaticLayout = hasAutomaticLayout,
        };
    }

    /// <summary>Reads the pattern's source id, preferring the LinkedPattern record over
    /// the plain object attribute.</summary>
    internal static string? PatternSourceId(RhinoDoc doc, RhinoObject obj)
    {
        // Only the source id is kept; group and layout flags are discarded.
        TryReadPatternMeta(doc, obj, out string? sourceId, out _, out _);
        return sourceId;
    }

    private static void TryReadPatternMeta(RhinoDoc doc, RhinoObject obj, out string? sourceId, out string? groupId, out bool hasAutomaticLayout)
    {
        // The plain attribute is the default and is kept when no LinkedPattern record can be read.
        sourceId = obj?.Attributes.GetUserString("CynoVel.SourceId");
        groupId = null;
        hasAutomaticLayout = false;
        if (doc is null || obj is null)
            return;

        // Any exception from reading the record is swallowed, leaving groupId null and the layout
        // flag false.
        try
        {
            var data = LinkedPattern.Read(doc, obj);
            // An empty source id in the record does not overwrite the attribute value.
            if (!string.IsNullOrEmpty(data.SourceId))
                sourceId = data.SourceId;
            groupId = data.GroupId;
            hasAutomaticLayout = data.AutoSeams is not null;
        }
        catch (Exception) { }
    }
}
