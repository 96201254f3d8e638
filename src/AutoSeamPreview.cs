/*
 * Draws an auto-seam preview in one Rhino document, identified by its runtime serial number. It
 * shows the forbidden-face zone, the mandatory paths as pins, and the seams as curves or
 * polylines. Pieces appear either as flattened meshes laid out to the right of the source or as 3D
 * shell parts that can be ray-picked and highlighted. Update calls Clear to dispose the previous
 * geometry, rebuilds every list, then enables the conduit and redraws. PieceAt and Highlight use
 * the shellParts list built by the latest Update.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace CynoVel;

internal sealed class AutoSeamPreview : DisplayConduit, System.IDisposable
{
	/// <summary>
	/// Runtime serial number of the owning document; every draw callback compares against it, so
	/// other open documents never show this preview.
	/// </summary>
	private readonly uint serial;
	private Mesh zone;
	private System.Drawing.Color seamColor;
	private readonly List<Mesh> meshes = new();
	private readonly List<Polyline> seams = new();
	private readonly List<Polyline> pins = new();
	private readonly List<Curve> geometrySeams = new();
	private BoundingBox box = BoundingBox.Empty;
	private readonly List<Mesh> shellParts = new();
	/// <summary>
	/// -1 means no shell part is highlighted; otherwise an index into shellParts. Clear resets it
	/// so a stale index never outlives the parts.
	/// </summary>
	private int highlighted = -1;
	/// <summary>
	/// The id filter limits per-object callbacks such as ObjectCulling to these objects; Distinct
	/// leaves a single id when source and prepared are the same.
	/// </summary>
	internal AutoSeamPreview(uint serial, System.Guid source, System.Guid prepared)
	{ this.serial = serial; SetObjectIdFilter([.. new[] { source, prepared }.Distinct()]); }
	internal BoundingBox Bounds => box;
	internal bool CanPick => shellParts.Count > 0;
	internal void Update(RhinoDoc doc, Mesh source, AutoSeamDefinition rules, AutoSeamCandidate candidate, GeometricSeamPreview cadPreview, bool guided, bool showSheet)
	{
		Clear();
		foreach (int[] path in rules.MandatoryPaths)
			pins.Add(new Polyline(path.Select(i => source.Vertices.Point3dAt(i))));
		// The zone copies every source vertex in order, so indices from ForbiddenFaces stay valid
		// without remapping; only corners A, B, C of each face are used.
		zone = new Mesh();
		foreach (Point3d point in source.Vertices.ToPoint3dArray()) zone.Vertices.Add(point);
		foreach (int face in rules.ForbiddenFaces)
		{ MeshFace f = source.Faces[face]; zone.Faces.AddFace(f.A, f.B, f.C); }
		zone.Normals.ComputeNormals();
		box = source.GetBoundingBox(true);
		// Flattened pieces start 100 model units right of the source bounding box.
		double x = box.Max.X + 100;
		seamColor = cadPreview == null ? System.Drawing.Color.DarkSlateGray : System.Drawing.Color.DarkOrange;
		// Curves come from the CAD preview when present, else from the candidate geometry, else
		// none; entries that do not deserialize to a Curve are skipped.
		foreach (string json in cadPreview?.Curves ?? candidate?.Geometry?.Curves ?? System.Array.Empty<string>())
			if (Rhino.Runtime.CommonObject.FromJSON(json) is Curve curve)
			{ geometrySeams.Add(curve); box.Union(curve.GetBoundingBox(true)); }
		if (candidate != null)
		{
			// Maps a vertex index to a point, preferring candidate geometry points, then
			// refinement points, and falling back to the source mesh vertex.
			Point3d At(int i)
			{
				P3[] points = candidate.Geometry?.Points ?? candidate.Refinement?.Points;
				if (points == null) return source.Vertices.Point3dAt(i);
				P3 point = points[i];
				return new Point3d(point.X, point.Y, point.Z);
			}
			// Path polylines are only a fallback when no curve seams were loaded.
			if (geometrySeams.Count == 0) foreach (int[] path in candidate.Paths)
			{
				Polyline line = new(path.Select(At));
				seams.Add(line); box.Union(line.BoundingBox);
			}
			// Unguided pieces are UV meshes placed left to right with a 40-unit gap and bottoms
			// aligned to the current box. For example, a 50-wide piece at x = Max.X + 100 puts the
			// next one at Max.X + 190.
			if (!guided)
			foreach (AutoSeamPiece piece in candidate.Pieces)
			{
				Mesh mesh = LinkedPattern.MakeMesh(piece.Uv, piece.Topology.Triangles);
				BoundingBox piecebox = mesh.GetBoundingBox(true);
				mesh.Translate(x - piecebox.Min.X, box.Min.Y - piecebox.Min.Y, 0);
				x += piecebox.Diagonal.X + 40; meshes.Add(mesh); box.Union(mesh.GetBoundingBox(true));
			}
			else if (showSheet)
				foreach (AutoSeamPiece piece in candidate.Pieces)
				{
					// Triangle indices refer to positions in piece.Topology.Vertices, which is the
					// order vertices are added here, not source mesh indices.
					Mesh mesh = new(); shellParts.Add(mesh); mesh.Vertices.UseDoublePrecisionVertices = true;
					foreach (int vertex in piece.Topology.Vertices) mesh.Vertices.Add(At(vertex));
					foreach (int[] triangle in piece.Topology.Triangles) mesh.Faces.AddFace(triangle[0], triangle[1], triangle[2]);
					mesh.Normals.ComputeNormals();
				}
		}
		Enabled = true;
		doc.Views.Redraw();
	}

	/// <summary>
	/// Casts the sight line as a ray and returns the index of the nearest shell part hit within the
	/// line's length. It returns -1 for a miss or for a zero-length line that cannot be unitized.
	/// </summary>
	internal int PieceAt(Line sight)
	{
		Vector3d direction = sight.Direction;
		if (!direction.Unitize()) return -1;
		Ray3d ray = new(sight.From, direction); double best = sight.Length; int result = -1;
		for (int i = 0; i < shellParts.Count; i++)
		{
			double distance = Rhino.Geometry.Intersect.Intersection.MeshRay(shellParts[i], ray);
			// MeshRay gives a negative value on a miss; with a unit direction the parameter equals
			// distance along the sight line.
			if (distance >= 0 && distance < best) { best = distance; result = i; }
		}
		return result;
	}

	internal void Highlight(RhinoDoc doc, int piece)
	{
		// Returns early for an unchanged index to avoid a redundant redraw.
		if (highlighted == piece) return;
		highlighted = piece;
		doc.Views.Redraw();
	}
	private void Clear()
	{
		// The conduit is disabled before the meshes and curves it owns are disposed; seams and
		// pins are plain polylines and are only cleared.
		Enabled = false;
		highlighted = -1;
		foreach (Mesh mesh in shellParts) mesh.Dispose(); shellParts.Clear();
		foreach (Mesh mesh in meshes) mesh.Dispose(); meshes.Clear();
		foreach (Curve curve in geometrySeams) curve.Dispose(); geometrySeams.Clear();
		zone?.Dispose(); zone = null;
		seams.Clear(); pins.Clear();
	}
	/// <summary>
	/// Zoom-extents in the owning document then covers the seams and laid-out pieces.
	/// </summary>
	protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
	{ if (e.Display.RhinoDoc.RuntimeSerialNumber == serial) e.IncludeBoundingBox(box); }
	/// <summary>
	/// While a piece is highlighted, the filtered source objects are culled so the shaded shell
	/// parts replace them on screen; printing keeps them.
	/// </summary>
	protected override void ObjectCulling(CullObjectEventArgs e)
	{ if (highlighted >= 0 && e.Display.RhinoDoc.RuntimeSerialNumber == serial && !e.Display.IsPrinting) e.CullObject = true; }
	protected override void PostDrawObjects(DrawEventArgs e)
	{
		if (e.RhinoDoc.RuntimeSerialNumber != serial || e.Display.IsPrinting) return;
		// Shell parts are drawn only during a highlight: the chosen part in blue, the rest
		// translucent gray.
		if (highlighted >= 0)
		{
			using DisplayMaterial material = new(System.Drawing.Color.FromArgb(169, 185, 190), .62);
			using DisplayMaterial hot = new(System.Drawing.Color.FromArgb(70, 139, 234));
			e.Display.DrawMeshShaded(shellParts[highlighted], hot);
			for (int i = 0; i < shellParts.Count; i++) if (i != highlighted) e.Display.DrawMeshShaded(shellParts[i], material);
		}
		foreach (Mesh mesh in meshes)
		{ e.Display.DrawMeshShaded(mesh, new DisplayMaterial(System.Drawing.Color.FromArgb(110, 165, 180), .35)); e.Display.DrawMeshWires(mesh, System.Drawing.Color.SlateGray); }
		if (zone?.Faces.Count > 0) e.Display.DrawMeshShaded(zone, new DisplayMaterial(System.Drawing.Color.IndianRed, .10));
		foreach (Curve curve in geometrySeams) e.Display.DrawCurve(curve, seamColor, 2);
		foreach (Polyline line in seams) e.Display.DrawPolyline(line, System.Drawing.Color.DarkSlateGray, 2);
		foreach (Polyline line in pins) e.Display.DrawPolyline(line, System.Drawing.Color.MediumPurple, 4);
	}
	/// <summary>
	/// Redraws the owning document only if it still exists after clearing.
	/// </summary>
	public void Dispose()
	{ Clear(); RhinoDoc.FromRuntimeSerialNumber(serial)?.Views.Redraw(); }
}
