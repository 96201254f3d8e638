/*
 * Draws a preview layout into a control 175 units high. The layout is scaled uniformly to fit
 * inside a 12-unit padding and centered, with y flipped so that layout y runs upward. ShowLayout
 * replaces the layout, clears the highlight, hides the control when given null, and repaints.
 * Highlight repaints only when the highlighted piece changes.
 */
using Eto.Drawing;
using Eto.Forms;

namespace CynoVel;

/// <summary>
/// Thumbnail of the preview layout: each piece's cut outline and its dashed
/// sew outline, with one piece optionally highlighted.
/// </summary>
internal sealed class PatternSheetPreview : Drawable {
    PatternPreviewLayout layout;
    /// <summary>
    /// A value of -1 means no piece is highlighted.
    /// </summary>
    int highlighted = -1;

    internal PatternSheetPreview() {
        Height = 175;
        Visible = false;
        BackgroundColor = Color.FromArgb(244, 248, 249, 255);
        Paint += (_, e) => Draw(e.Graphics);
    }

    internal void ShowLayout(PatternPreviewLayout value) {
        layout = value;
        highlighted = -1;
        Visible = layout is not null;
        Invalidate();
    }

    internal void Highlight(int piece) {
        if (highlighted == piece)
            return;
        highlighted = piece;
        Invalidate();
    }

    void Draw(Graphics graphics) {
        if (layout is null || Width <= 24 || Height <= 24)
            return;
        const double pad = 12;
        // Takes the smaller of the two axis ratios so the whole sheet fits in both directions.
        double scale = Math.Min((Width - 2 * pad) / layout.Width,
            (Height - 2 * pad) / layout.Height);
        double x0 = (Width - layout.Width * scale) / 2;
        // y0 is the screen y of the layout's bottom edge; Map subtracts from it so positive layout
        // y goes up the control.
        double y0 = (Height + layout.Height * scale) / 2;
        using var sheet = new Pen(Color.FromArgb(27, 96, 108, 255), 1.5f);
        using var selected = new Pen(Color.FromArgb(30, 83, 161, 255), 2.5f);
        using var sew = new Pen(Color.FromArgb(85, 123, 128, 255), 1f) {
            DashStyle = DashStyles.Dash
        };
        for (int i = 0; i < layout.Panels.Length; i++) {
            var panel = layout.Panels[i];
            PointF Map(OutlinePoint v) => new PointF(
                (float)(x0 + (v.X + panel.Placement.Dx) * scale),
                (float)(y0 - (v.Y + panel.Placement.Dy) * scale));
            var fill = i == highlighted
                ? Color.FromArgb(159, 198, 249, 255)
                : Color.FromArgb(210, 232, 232, 255);
            // Sorting puts outer loops (Hole false) first, so holes are painted afterwards in the
            // background color over the piece fill.
            foreach (var loop in panel.Loops.OrderBy(l => l.Hole)) {
                var cutPoints = loop.Cut.Select(Map).ToArray();
                graphics.FillPolygon(loop.Hole ? this.BackgroundColor : fill,
                    cutPoints);
                graphics.DrawPolygon(
                    i == highlighted ? selected : sheet, cutPoints);
                // The dashed sew loop is drawn after its cut loop so it stays visible on top.
                graphics.DrawPolygon(sew, loop.Sew.Select(Map).ToArray());
            }
        }
    }
}
