/*
 * Moves one end of a linked cut to another vertex. The user selects linked mesh pieces that share
 * a source, and the command unions their cuts. It then chooses the endpoint to move, from the End
 * option or a click, and the replacement vertex, from the Target option or a click. A shortest
 * path from the cut's other, fixed end to the replacement vertex over the source faces is passed
 * with the old path to DeleteCutCommand's Gather and Rebuild. Any exception is printed on the
 * command line and returns Failure.
 */
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CynoVel;

[Guid("2b13f75f-c63f-46ef-8258-3cef8a82c895")]
public sealed class EditCutCommand : Command
{
  public override string EnglishName => "OPLEditCut";
  /// <summary>
  /// Pairs a world position with a source vertex index; Path is set only for endpoint candidates,
  /// naming the cut that endpoint ends, and stays null for target candidates.
  /// </summary>
  sealed class VertexPick
  {
    public Point3d Point;
    public int Source;
    public int[]? Path;
  }

  protected override Result RunCommand(RhinoDoc doc, RunMode mode)
  {
    using var get = new GetObject();
    get.SetCommandPrompt("Select linked pieces at the cut to edit");
    get.GeometryFilter = ObjectType.Mesh;
    get.SubObjectSelect = false;
    // A value of -1 means the option was not given: End and Target then fall back to interactive
    // picks, and CutIndex to all cuts.
    var endOption = new OptionInteger(-1, -1, int.MaxValue);
    var targetOption = new OptionInteger(-1, -1, int.MaxValue);
    var cutIndex = new OptionInteger(-1, -1, int.MaxValue);
    get.AddOptionInteger("End", ref endOption);
    get.AddOptionInteger("Target", ref targetOption);
    get.AddOptionInteger("CutIndex", ref cutIndex);
    GetResult gr;
    // Changing an option returns Option, so the prompt repeats until objects are chosen or the
    // user leaves.
    do gr = get.GetMultiple(1, 0);
    while (gr == GetResult.Option);
    if (gr != GetResult.Object) return get.CommandResult();
    try
    {
      var selected = new List<DeleteCutCommand.InputPiece>();
      for (int i = 0; i < get.ObjectCount; i++)
      {
        RhinoObject obj = get.Object(i).Object();
        selected.Add(new DeleteCutCommand.InputPiece { Object = obj, Data = LinkedPattern.Read(doc, obj) });
      }
      // Each piece is checked against the first piece's data.
      foreach (var piece in selected) LinkedCuts.RequireSameSource(selected[0].Data, piece.Data);
      int[][] cuts = LinkedCuts.Union(selected.ConvertAll(piece => piece.Data));
      if (cuts.Length == 0) throw new ArgumentException("These pieces have no editable cut");
      if (cutIndex.CurrentValue >= cuts.Length) throw new ArgumentException("CutIndex is out of range");
      // With three cuts, CutIndex 1 keeps only cuts[1], and CutIndex 3 was rejected above.
      if (cutIndex.CurrentValue >= 0) cuts = [cuts[cutIndex.CurrentValue]];
      int source = endOption.CurrentValue;
      int[]? path;
      if (source < 0)
      {
        // Both ends of every cut are offered once for each selected piece that contains that
        // vertex, so the same source vertex can appear several times.
        var endpointPicks = new List<VertexPick>();
        foreach (var piece in selected)
          foreach (int[] cut in cuts)
          {
            AddEndpoint(endpointPicks, piece, cut, cut[0]);
            AddEndpoint(endpointPicks, piece, cut, cut[^1]);
          }
        if (!Pick(doc, "Select the cut endpoint to move", endpointPicks, out var endpoint)) return Result.Cancel;
        source = endpoint.Source;
        path = endpoint.Path!;
      }
      else
      {
        var matches = new List<int[]>();
        foreach (var cut in cuts) if (cut[0] == source || cut[^1] == source) matches.Add(cut);
        // A vertex that ends two cuts is ambiguous, so exactly one match is required and CutIndex
        // resolves the rest.
        if (matches.Count != 1) throw new ArgumentException("Specify an endpoint of one cut, or choose CutIndex");
        path = matches[0];
      }
      int target = targetOption.CurrentValue;
      if (target < 0)
      {
        var targetPicks = TargetVertices(doc, selected[0].Data);
        // Nothing has changed yet, so a cancelled pick leaves the document as it was.
        if (!Pick(doc, "Select the replacement endpoint", targetPicks, out var picked)) return Result.Cancel;
        target = picked.Source;
      }
      var points = LinkedPattern.ParentPoints(selected[0].Data, doc);
      // The end not being moved stays fixed: for path [4, 9, 12] and source 12 the pivot is 4, and
      // the new path runs from 4 to the target.
      int pivot = path[0] == source ? path[^1] : path[0];
      int[]? replacement = PatternTopology.ShortestPath(points, selected[0].Data.SourceFaces, pivot, target);
      // Gather runs before Rebuild, and the replacement is passed on even when ShortestPath
      // returns null.
      var editedPieces = DeleteCutCommand.Gather(doc, selected, path, replacement);
      DeleteCutCommand.Rebuild(doc, editedPieces, path, replacement);
      doc.Views.Redraw();
      return Result.Success;
    }
    catch (Exception ex)
    {
      RhinoApp.WriteLine("CynoVel: " + ex.Message);
      return Result.Failure;
    }
  }

  /// <summary>
  /// Maps the source vertex to its mesh vertex through the piece's VertexSources; a piece without
  /// that vertex adds no candidate.
  /// </summary>
  static void AddEndpoint(List<VertexPick> picks, DeleteCutCommand.InputPiece piece, int[] path, int source)
  {
    int index = Array.IndexOf(piece.Data.VertexSources, source);
    if (index < 0) return;
    var mesh = (Mesh)piece.Object.Geometry;
    picks.Add(new VertexPick { Point = mesh.Vertices.Point3dAt(index), Source = source, Path = path });
  }

  /// <summary>
  /// Collects every vertex of each normal-state mesh whose SourceId user string and GroupId match
  /// the given data, so pieces that are not selected can also supply the target.
  /// </summary>
  static List<VertexPick> TargetVertices(RhinoDoc doc, LinkedPatternData source)
  {
    var candidates = new List<VertexPick>();
    var selector = new ObjectEnumeratorSettings { NormalObjects = true };
    foreach (var obj in doc.Objects.GetObjectList(selector))
    {
      if (obj.Geometry is not Mesh || obj.Attributes.GetUserString("CynoVel.SourceId") != source.SourceId) continue;
      var data = LinkedPattern.Read(doc, obj);
      if (data.GroupId != source.GroupId) continue;
      LinkedCuts.RequireSameSource(source, data);
      var mesh = (Mesh)obj.Geometry;
      for (int i = 0; i < data.VertexSources.Length; i++)
        candidates.Add(new VertexPick { Point = mesh.Vertices.Point3dAt(i), Source = data.VertexSources[i] });
    }
    return candidates;
  }

  /// <summary>
  /// The click snaps to candidate points and is then measured in screen pixels. The nearest
  /// projected candidate is accepted if it lies within the larger of the mouse and osnap pickbox
  /// radii; for example, with radii 7 and 10, a candidate 8 px away is accepted. Otherwise a
  /// message is printed and the prompt repeats. Any result other than a point returns false.
  /// </summary>
  static bool Pick(RhinoDoc doc, string prompt, List<VertexPick> candidates, out VertexPick picked)
  {
    if (candidates.Count == 0) throw new ArgumentException("No visible vertices are available");
    using var gp = new GetPoint();
    gp.SetCommandPrompt(prompt);
    gp.AddSnapPoints(candidates.ConvertAll(candidate => candidate.Point).ToArray());
    while (gp.Get() == GetResult.Point)
    {
      var viewport = doc.Views.ActiveView.ActiveViewport;
      var clickedScreen = viewport.WorldToClient(gp.Point());
      // The list is nonempty and any finite distance beats infinity, so the loop replaces this
      // null.
      picked = null!;
      double best = double.PositiveInfinity;
      foreach (var candidate in candidates)
      {
        double distance = viewport.WorldToClient(candidate.Point).DistanceTo(clickedScreen);
        if (distance < best) { best = distance; picked = candidate; }
      }
      double tolerance = Math.Max(Rhino.ApplicationSettings.ModelAidSettings.MousePickboxRadius,
        Rhino.ApplicationSettings.ModelAidSettings.OsnapPickboxRadius);
      if (best <= tolerance) return true;
      RhinoApp.WriteLine("Click directly on the required vertex");
    }
    picked = null!;
    return false;
  }
}
