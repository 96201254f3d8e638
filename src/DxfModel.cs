/*
 * Plain data holders for DXF content: a piece with an id, a bounding box and items, each being
 * layered outline points or text.
 */
using System.Collections.Generic;

namespace CynoVel {
  public sealed class DxfItem {
    public string Layer; public string Text; public OutlinePoint[] Points;
    public bool Closed; public double Height; public double Rotation;
  }
  public sealed class DxfPiece {
    public string Id; public double MinX,MinY,MaxX,MaxY; public readonly List<DxfItem> Items=new List<DxfItem>();
  }
}
