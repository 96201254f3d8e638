/*
 * Arranges a candidate's pieces on a compact sheet for previewing. Each piece's cut-outline
 * bounding box is packed by PatternLayout.Pack, using a margin and sheet width derived from the
 * boxes' total area. Each piece's loops are then paired with its placement. Width and Height are
 * the furthest extents of those placements.
 */
namespace CynoVel;

/// <summary>
/// The compact sheet layout of a candidate's pieces, packed with margins
/// derived from the recipe gap and the total piece area.
/// </summary>
internal sealed class PatternPreviewLayout {
    internal PatternPreviewLayout.Panel[] Panels { get; }
    internal double Width { get; }
    internal double Height { get; }

    PatternPreviewLayout(Panel[] panels) {
        Panels = panels;
        // Max would throw on an empty array, which Create avoids by returning null first.
        Width = panels.Max(p => p.Placement.X + p.Placement.Width);
        Height = panels.Max(p => p.Placement.Y + p.Placement.Height);
    }

    internal static PatternPreviewLayout Create(AutoSeamCandidate candidate,
            AutoSeamJob job) {
        // Returns null when the candidate is missing, has no pieces, or has any piece without
        // outlines.
        if (candidate is null || candidate.Pieces.Length == 0 ||
                candidate.Pieces.Any(p => p.Outlines.Length == 0))
            return null;
        LayoutBounds[] boxes = candidate.Pieces.Select(p => {
            var points = p.Outlines.SelectMany(loop => loop.Cut).ToArray();
            return new LayoutBounds(points.Min(pt => pt.X), points.Min(pt => pt.Y),
                points.Max(pt => pt.X), points.Max(pt => pt.Y));
        }).ToArray();
        double area = boxes.Sum(b => (b.MaxX - b.MinX) * (b.MaxY - b.MinY));
        // For example, a box area of 10000 gives 0.025 * 100 = 2.5, so a recipe gap of 3 mm wins.
        double margin = Math.Max(
            Math.Max(1, job.Recipe.GapMm),
            0.025 * Math.Sqrt(area));
        // Aims for a width of the square root of 1.55 times the area, but never narrower than the
        // widest box.
        double sheetWidth = Math.Max(
            boxes.Max(b => b.MaxX - b.MinX), Math.Sqrt(1.55 * area));
        List<LayoutPlacement> placements =
            PatternLayout.Pack(boxes, margin, sheetWidth);
        // placements[i] is taken to belong to candidate.Pieces[i], in the same order as boxes.
        return new PatternPreviewLayout(candidate.Pieces.Select((p, i) =>
            new Panel(p.Outlines, placements[i])).ToArray());
    }

    internal sealed record Panel(
        OutlineLoop[] Loops,
        LayoutPlacement Placement);
}
