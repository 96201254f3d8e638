/*
 * Records sets of pattern families and later re-finds their pieces in a Rhino document. Each
 * family is keyed by a pair of source id and group id, read from data stored on each pattern.
 * Capture turns a selection into families, each with the sorted ids of all its pieces in the
 * document. Resolve later compares the current pieces against those recorded ids and rejects the
 * set if any family changed. LayoutBoundary bounds everything around the set: the family sources
 * and their preparation chains, plus the other patterns, outlines and marks that do not belong to
 * the set.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Text.Json;

namespace CynoVel;

internal static class WorkingFamilies
{
    /// <summary>
    /// Only these three ids are accepted; any other id, including null, yields false.
    /// </summary>
    internal static bool Supports(string id) => id is "check" or "layout" or "export";

    /// <summary>
    /// Tries LinkedPattern.Read first, then falls back to parsing the stored JSON directly with
    /// TryParse; throws only when neither path yields two valid Guids.
    /// </summary>
    static (Guid Source, Guid Group) Identity(RhinoDoc doc, RhinoObject pattern)
    {
        try
        {
            var data = LinkedPattern.Read(doc, pattern);
            return (Guid.Parse(data.SourceId), Guid.Parse(data.GroupId));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or JsonException)
        {
            LinkedPatternData? data;
            try
            {
                data = PatternJson.Read<LinkedPatternData>(pattern.Attributes.GetUserString("CynoVel.PatternData"));
            }
            catch (JsonException)
            {
                data = null;
            }
            if (data is not null
                && Guid.TryParse(data.SourceId, out var source)
                && Guid.TryParse(data.GroupId, out var group))
            {
                return (source, group);
            }
            throw new SourceCheckException("batch.invalidFamily", "A selected pattern does not identify its source and family.");
        }
    }

    /// <summary>
    /// Evaluated lazily, and a pattern whose identity cannot be read is skipped rather than
    /// aborting the scan.
    /// </summary>
    static IEnumerable<(RhinoObject Pattern, (Guid Source, Guid Group) Identity)> Pieces(RhinoDoc doc)
    {
        foreach (var pattern in CalculationSnapshot.Objects(doc).Where(PanelContext.IsPattern))
        {
            (Guid Source, Guid Group) identity;
            try { identity = Identity(doc, pattern); }
            catch (Exception ex) when (ex is SourceCheckException or JsonException) { continue; }
            yield return (pattern, identity);
        }
    }

    internal static WorkingFamily[] Capture(RhinoDoc doc, IEnumerable<RhinoObject> selection)
    {
        // Unlike Pieces, an unreadable selected pattern throws here; the set collapses several
        // picks from one family into a single key.
        var selected = selection.Where(PanelContext.IsPattern).Select(p => Identity(doc, p)).ToHashSet();
        if (selected.Count == 0)
        {
            throw new SourceCheckException("batch.noSelection", "Select one 2D piece from each family in Rhino.");
        }
        // Every piece of a selected family is gathered, not just the picked ones, and ids are
        // sorted so Resolve can compare them in order.
        return Pieces(doc)
            .Where(item => selected.Contains(item.Identity))
            .GroupBy(item => item.Identity)
            .Select(group => new WorkingFamily(group.Key.Source, group.Key.Group,
                group.Select(item => item.Pattern.Id).Order().ToArray()))
            .ToArray();
    }

    internal static RhinoObject[] Resolve(RhinoDoc doc, IReadOnlyList<WorkingFamily> families)
    {
        if (families.Count == 0)
        {
            throw new SourceCheckException("batch.empty", "Choose families for the work set.");
        }
        var keys = families.Select(f => (f.SourceId, f.GroupId)).ToHashSet();
        var actual = Pieces(doc)
            .Where(p => keys.Contains(p.Identity))
            .ToLookup(p => p.Identity, p => p.Pattern);
        var patterns = new List<RhinoObject>();
        foreach (var family in families)
        {
            // A family with no remaining pieces yields an empty array, which fails the comparison
            // against any non-empty recorded list.
            var current = actual[(family.SourceId, family.GroupId)].ToArray();
            // Any added, removed or replaced piece changes the sorted id sequence and rejects the
            // whole set.
            if (!current.Select(p => p.Id).Order().SequenceEqual(family.PieceIds))
            {
                throw new SourceCheckException("batch.changed", "The work set changed. Select its families again.");
            }
            patterns.AddRange(current);
        }
        return patterns.ToArray();
    }

    internal static BoundingBox LayoutBoundary(RhinoDoc doc, RhinoObject[] patterns, IReadOnlyList<WorkingFamily> families)
    {
        var selection = patterns.Select(pattern => pattern.Id).ToHashSet();
        // Stays empty when nothing contributes.
        var bounds = BoundingBox.Empty;
        foreach (var family in families)
        {
            var source = doc.Objects.FindId(family.SourceId);
            var seen = new HashSet<Guid>();
            // Follows the chain of prepared-from links; the seen set stops cycles, for example A
            // from B from A unions A and B, then stops when A repeats.
            while (source is not null && !source.IsDeleted && seen.Add(source.Id))
            {
                bounds.Union(source.Geometry.GetBoundingBox(true));
                if (!Guid.TryParse(source.Attributes.GetUserString("CynoVel.PreparedFrom"), out var previous))
                {
                    break;
                }
                source = doc.Objects.FindId(previous);
            }
        }
        foreach (var pattern in CalculationSnapshot.Objects(doc).Where(p => PanelContext.IsPattern(p) && !selection.Contains(p.Id)))
        {
            bounds.Union(pattern.Geometry.GetBoundingBox(true));
        }
        foreach (var outline in LinkedOutline.Objects(doc))
        {
            // Outlines of selected patterns are excluded, and so are outlines whose pattern id
            // does not parse.
            if (Guid.TryParse(outline.Attributes.GetUserString("CynoVel.OutlinePatternId"), out var id) && !selection.Contains(id))
            {
                bounds.Union(outline.Geometry.GetBoundingBox(true));
            }
        }
        foreach (var mark in LinkedMarks.Objects(doc))
        {
            if (Guid.TryParse(mark.Attributes.GetUserString("CynoVel.MarkPatternId"), out var id) && !selection.Contains(id))
            {
                bounds.Union(mark.Geometry.GetBoundingBox(true));
            }
        }
        return bounds;
    }
}
