/*
 * Holds the settings for an expert mark: an action, an item id, a caption, optional height,
 * length, tolerance and width in millimetres, and a centering flag. Default takes the first action
 * listed for the tool and sets a 0.05 mm tolerance only for "trace". ExpertMarkItem pairs an id
 * with its caption.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel;

internal sealed record ExpertMarkOptions
{
  internal string Action { get; set; } = "";
  internal string ItemId { get; set; } = "";
  internal string Caption { get; set; } = "";
  internal double? HeightMm { get; set; }
  internal double? LengthMm { get; set; }
  internal double? ToleranceMm { get; set; }
  internal double? WidthMm { get; set; }
  internal bool Center { get; set; }

  internal static ExpertMarkOptions Default(string tool) => new() { Action = ExpertMarks.Actions(tool)[0], ToleranceMm = tool == "trace" ? 0.05 : null };
}

internal sealed record ExpertMarkItem(string Id, string Caption);
