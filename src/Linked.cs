/*
 * Keeps flat sewing and cutting outline curves linked to pattern meshes through user strings that
 * share one key prefix. OPLAllowance either runs Check or, for the selected World-XY patterns,
 * computes outline loops and stages a closed Sew and a closed Cut polyline for each loop. Commit
 * then adds the staged curves, saves the allowance settings on each pattern, and deletes the
 * outlines they replace, rolling everything back if a step fails. Fingerprint hashes the unit
 * system and geometry so Check can mark an outline STALE when its pattern, its curve, the units or
 * the per-pattern outline count no longer match. SetStatus writes the status, name and color.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoPlugin = Rhino.PlugIns.PlugIn;
using RhinoRunMode = Rhino.Commands.RunMode;

namespace CynoVel;
internal static class LinkedOutline
{
	/// <summary>
	/// Every key is this prefix followed directly by a field name, such as Prefix + "Role".
	/// </summary>
	internal const string Prefix = "CynoVel.Outline";
	/// <summary>
	/// Includes hidden and locked objects; an object counts as an outline only when its PatternId
	/// user string is non-empty.
	/// </summary>
	internal static List<RhinoObject> Objects(RhinoDoc doc)
	{
		List<RhinoObject> results = new();
		ObjectEnumeratorSettings settings = new()
		{
			NormalObjects = true,
			HiddenObjects = true,
			LockedObjects = true
		};
		foreach (RhinoObject item in doc.Objects.GetObjectList(settings))
			if (!string.IsNullOrEmpty(item.Attributes.GetUserString(Prefix + "PatternId")))
				results.Add(item);
		return results;
	}
	/// <summary>
	/// Returns the Base64 SHA-256 of the unit system plus geometry. For a mesh it hashes the
	/// counts, each vertex's coordinates and all four indices of each face; for a curve it hashes
	/// the point count and points of its polyline form. Any coordinate or unit change therefore
	/// changes the hash.
	/// </summary>
	internal static string Fingerprint(RhinoDoc doc, GeometryBase geometry)
	{
		using MemoryStream stream = new();
		using BinaryWriter writer = new(stream);
		using SHA256 sha = SHA256.Create();
		writer.Write((int)doc.ModelUnitSystem);
		if (geometry is Mesh mesh)
		{
			writer.Write(mesh.Vertices.Count);
			writer.Write(mesh.Faces.Count);
			foreach (Point3d point in mesh.Vertices.ToPoint3dArray())
			{ writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
			foreach (MeshFace face in mesh.Faces)
			{ writer.Write(face.A); writer.Write(face.B); writer.Write(face.C); writer.Write(face.D); }
		}
		else if (geometry is Curve curve)
		{
			if (!curve.TryGetPolyline(out Polyline polyline)) return "invalid";
			writer.Write(polyline.Count);
			foreach (Point3d point in polyline)
			{ writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
		}
		else return "invalid";
		// Flush pushes buffered bytes into the stream before ToArray reads it.
		writer.Flush();
		return Convert.ToBase64String(sha.ComputeHash(stream.ToArray()));
	}
	/// <summary>
	/// Works on a duplicate of the attributes and applies it with ModifyAttributes; the color is
	/// orange when stale, otherwise red for Cut and steel blue for any other role.
	/// </summary>
	internal static void SetStatus(RhinoDoc doc, RhinoObject obj, bool stale)
	{
		const string prefix = Prefix;
		ObjectAttributes attributes = obj.Attributes.Duplicate();
		string status = stale ? "STALE" : "Current";
		attributes.SetUserString(prefix + "Status", status);
		attributes.Name = "CynoVel " + attributes.GetUserString(prefix + "Role") + " " + status;
		attributes.ColorSource = ObjectColorSource.ColorFromObject;
		attributes.ObjectColor = stale ? System.Drawing.Color.DarkOrange : attributes.GetUserString(prefix + "Role") == "Cut" ? System.Drawing.Color.Red : System.Drawing.Color.SteelBlue;
		if (!doc.Objects.ModifyAttributes(obj.Id, attributes, true)) RhinoApp.WriteLine("CynoVel: could not label outline {0}; run OPLAllowance Action=Check", obj.Id);
	}
	/// <summary>
	/// Marks STALE every outline whose PatternId matches one of the given pattern ids, and reports
	/// only when at least one matched.
	/// </summary>
	internal static void Invalidate(RhinoDoc doc, IEnumerable<Guid> patterns)
	{
		HashSet<string> ids = new();
		foreach (Guid id in patterns) ids.Add(id.ToString());
		int count = 0;
		foreach (RhinoObject obj in Objects(doc))
			if (ids.Contains(obj.Attributes.GetUserString(Prefix + "PatternId")))
			{ SetStatus(doc, obj, true); count++; }
		if (count > 0) RhinoApp.WriteLine(PanelText.ForPlugin().Get("cut.staleOutlines", count, "OPLAllowance"));
	}
	internal static void Check(RhinoDoc doc)
	{
		const string prefix = Prefix;
		List<RhinoObject> outlines = Objects(doc);
		Dictionary<string, int> counts = new();
		HashSet<string> seen = new();
		HashSet<string> invalid = new();
		foreach (RhinoObject obj in outlines)
		{
			string owner = obj.Attributes.GetUserString(prefix + "PatternId");
			if (!counts.ContainsKey(owner)) counts[owner] = 0;
			counts[owner]++;
			string role = obj.Attributes.GetUserString(prefix + "Role");
			// Flags the whole owner as invalid when Loop or Count does not parse, or when Count is
			// odd or under 2. It also flags a Loop outside 0 to Count/2-1 (Count 4 allows loops 0
			// and 1), a role other than Sew or Cut, or a repeated owner/role/loop triple.
			if (!int.TryParse(obj.Attributes.GetUserString(prefix + "Loop"), out int loop) || !int.TryParse(obj.Attributes.GetUserString(prefix + "Count"), out int expected) || expected < 2 || expected % 2 != 0 || loop < 0 || loop >= expected / 2 || ((role != "Sew" && role != "Cut") || !seen.Add(owner + "/" + role + "/" + loop.ToString()))) invalid.Add(owner);
		}
		int staleCount = 0;
		int missing = 0;
		// Statuses are gathered first and applied after all checks, with each outline looked up
		// again by id.
		List<Tuple<Guid, bool>> updates = new();
		foreach (RhinoObject obj in outlines)
		{
			ObjectAttributes attributes = obj.Attributes;
			string ownerId = attributes.GetUserString(prefix + "PatternId");
			RhinoObject owner = Guid.TryParse(ownerId, out Guid ownerGuid) ? doc.Objects.FindId(ownerGuid) : null;
			// The owner == null test short-circuits before owner.Geometry is read. Count must also
			// equal the number of outlines actually found for this owner, so a deleted or copied
			// outline makes all its siblings stale.
			bool stale = invalid.Contains(ownerId) || owner == null || owner.Geometry is not Mesh || attributes.GetUserString(prefix + "PatternFingerprint") != Fingerprint(doc, owner.Geometry) || attributes.GetUserString(prefix + "CurveFingerprint") != Fingerprint(doc, obj.Geometry) || attributes.GetUserString(prefix + "Count") != counts[ownerId].ToString(CultureInfo.InvariantCulture);
			if (stale) staleCount++;
			updates.Add(Tuple.Create(obj.Id, stale));
		}
		ObjectEnumeratorSettings settings = new()
		{
			NormalObjects = true,
			HiddenObjects = true,
			LockedObjects = true
		};
		// Patterns that saved an allowance width but own no outlines are counted as missing; an
		// unreadable pattern is reported and skipped.
		foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
			if (obj.Geometry is Mesh && !string.IsNullOrEmpty(obj.Attributes.GetUserString("CynoVel.PatternData")))
				try
				{
					if (LinkedPattern.Read(doc, obj).AllowanceWidthMm != null && !counts.ContainsKey(obj.Id.ToString()))
					{ missing++; RhinoApp.WriteLine("CynoVel: pattern {0} has saved allowance settings but no outlines; rebuild with OPLAllowance", obj.Id); }
				}
				catch (ArgumentException) { RhinoApp.WriteLine("CynoVel: invalid linked pattern {0}; repair before rebuilding outlines", obj.Id); }
		foreach (Tuple<Guid, bool> update in updates)
		{
			RhinoObject outline = doc.Objects.FindId(update.Item1);
			if (outline != null) SetStatus(doc, outline, update.Item2);
		}
		RhinoApp.WriteLine("CynoVel outlines: {0} current, {1} STALE, {2} patterns missing outlines. Missing owners, changed geometry, units or curve counts require rebuilding.", outlines.Count - staleCount, staleCount, missing);
	}
}
[System.Runtime.InteropServices.Guid("755b8aa4-2f58-49a5-becf-fc5c85524386")]
public sealed class AllowanceCommand : Command
{
	public override string EnglishName => "OPLAllowance";
	protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RhinoRunMode mode)
	{
		List<Output> staged = new();
		try
		{
			using GetObject get = new();
			get.SetCommandPrompt("Select linked pattern meshes for sewing/cutting outlines");
			get.GeometryFilter = ObjectType.Mesh;
			get.SubObjectSelect = false;
			// WidthMm defaults to 10 with a lower bound of 0.
			OptionDouble width = new(10.0, 0.0, double.MaxValue);
			int widthIndex = get.AddOptionDouble("WidthMm", ref width);
			int actionIndex = get.AddOptionList("Action", new[] { "Update", "Check" }, 0);
			bool useWidthOption = false;
			GetResult localResult;
			// Prompts again after each option change. The loop ends when the result is not an
			// option (objects picked or cancel) or when Action is set to Check; picking WidthMm
			// makes its value override each pattern's saved width.
			do
			{
				localResult = get.GetMultiple(1, 0);
				if (localResult != GetResult.Option) break;
				if (get.Option().Index == widthIndex) useWidthOption = true;
			} while (get.Option().Index != actionIndex || get.Option().CurrentListOptionIndex != 1);
			// An Option result can only reach here by choosing Action=Check.
			if (localResult == GetResult.Option)
			{
				LinkedOutline.Check(doc);
				doc.Views.Redraw();
				return Rhino.Commands.Result.Success;
			}
			if (localResult != GetResult.Object) return get.CommandResult();
			if (!LinkedPattern.StandardUnits(doc.ModelUnitSystem)) throw new ArgumentException("WidthMm requires standard document length units");
			HashSet<Guid> ids = new();
			for (int i = 0; i < get.ObjectCount; i++)
			{
				RhinoObject obj = get.Object(i).Object();
				// The same pattern selected twice is processed once.
				if (!ids.Add(obj.Id)) continue;
				if (obj.IsLocked || obj.IsReference) throw new ArgumentException("Pattern cannot be edited");
				LinkedPatternData data = LinkedPattern.Read(doc, obj);
				double value = useWidthOption ? width.CurrentValue : data.AllowanceWidthMm ?? 10.0;
				Mesh mesh = (Mesh)obj.Geometry;
				// X and Y become UV coordinates; any vertex whose |Z| exceeds the model tolerance
				// aborts the whole command before the document changes.
				double[,] uv = new double[mesh.Vertices.Count, 2];
				for (int vertex = 0; vertex < mesh.Vertices.Count; vertex++)
				{ Point3d point = mesh.Vertices.Point3dAt(vertex); if (Math.Abs(point.Z) > doc.ModelAbsoluteTolerance) throw new ArgumentException("Allowance requires a pattern in World XY"); uv[vertex, 0] = point.X; uv[vertex, 1] = point.Y; }
				// Staging happens before any document change, so the finally block can dispose the
				// staged curves whatever happens.
				Output output = new() { Pattern = obj, Before = obj.Attributes.Duplicate(), After = obj.Attributes.Duplicate() };
				staged.Add(output);
				// These settings reach the pattern only through After when Commit applies it.
				data.AllowanceWidthMm = value; data.FullWidthAllowance = true;
				List<OutlineLoop> loops = RhinoPatternOutline.ForCutting(doc, uv, data);
				LinkedPattern.Write(output.After, data);
				string fingerprint = LinkedOutline.Fingerprint(doc, mesh);
				// Count is twice the loop count, matching Check's rule; for example, 3 loops give
				// 6 outlines with Loop indices 0 to 2, each as both Sew and Cut.
				for (int loopIndex = 0; loopIndex < loops.Count; loopIndex++)
				{
					Add(output, doc, data, loops[loopIndex].Sew, "Sew", loops[loopIndex].Hole, loopIndex, loops.Count * 2, fingerprint, value);
					Add(output, doc, data, loops[loopIndex].Cut, "Cut", loops[loopIndex].Hole, loopIndex, loops.Count * 2, fingerprint, value);
				}
			}
			Commit(doc, staged, ids);
			LinkedMarks.Invalidate(doc, ids);
			RhinoApp.WriteLine("CynoVel allowance: {0} patterns updated; WidthMm saved. Run Action=Check after manual edits.", staged.Count);
			doc.Views.Redraw();
			return Rhino.Commands.Result.Success;
		}
		catch (Exception exception) { RhinoApp.WriteLine("CynoVel: " + exception.Message); return Rhino.Commands.Result.Failure; }
		finally { foreach (Output output in staged) output.Dispose(); }
	}
	/// <summary>
	/// Holds one pattern's staged curves and their attributes, paired by index, plus the pattern
	/// attributes to apply (After) or to restore on rollback (Before).
	/// </summary>
	private sealed class Output : IDisposable
	{
		internal RhinoObject Pattern;
		internal readonly List<PolylineCurve> Curves = new();
		internal readonly List<ObjectAttributes> Attributes = new();
		internal ObjectAttributes Before, After;
		public void Dispose() { foreach (PolylineCurve curve in Curves) curve.Dispose(); }
	}

	/// <summary>
	/// Closes the polyline by repeating its first point at Z=0 and places the outline on the
	/// pattern's layer. It records the owner, source, group, role, hole flag, loop, count and width
	/// (round-trip "R" format), plus both fingerprints for Check to compare later.
	/// </summary>
	private static void Add(Output output, RhinoDoc doc, LinkedPatternData data, OutlinePoint[] points, string role, bool hole, int loop, int count, string fingerprint, double width)
	{
		const string prefix = LinkedOutline.Prefix;
		Polyline polyline = new();
		foreach (OutlinePoint point in points) polyline.Add(point.X, point.Y, 0);
		polyline.Add(polyline[0]);
		PolylineCurve curve = new(polyline);
		output.Curves.Add(curve);
		ObjectAttributes attributes = new()
		{
			Name = "CynoVel " + role + " Current",
			LayerIndex = output.Before.LayerIndex,
			ColorSource = ObjectColorSource.ColorFromObject,
			ObjectColor = role == "Cut" ? System.Drawing.Color.Red : System.Drawing.Color.SteelBlue
		};
		attributes.SetUserString(prefix + "PatternId", output.Pattern.Id.ToString());
		attributes.SetUserString(prefix + "SourceId", data.SourceId);
		attributes.SetUserString(prefix + "GroupId", data.GroupId);
		attributes.SetUserString(prefix + "Role", role);
		attributes.SetUserString(prefix + "Hole", hole ? "Yes" : "No");
		attributes.SetUserString(prefix + "Loop", loop.ToString(CultureInfo.InvariantCulture));
		attributes.SetUserString(prefix + "Count", count.ToString(CultureInfo.InvariantCulture));
		attributes.SetUserString(prefix + "WidthMm", width.ToString("R", CultureInfo.InvariantCulture));
		attributes.SetUserString(prefix + "PatternFingerprint", fingerprint);
		attributes.SetUserString(prefix + "CurveFingerprint", LinkedOutline.Fingerprint(doc, curve));
		attributes.SetUserString(prefix + "Status", "Current");
		output.Attributes.Add(attributes);
	}
	/// <summary>
	/// Replaces outlines owned by the selected patterns, plus orphans whose owner no longer exists
	/// but share a SourceId/GroupId pair with a staged pattern. A locked or reference outline
	/// aborts before any change.
	/// </summary>
	private static void Commit(RhinoDoc doc, List<Output> outputs, HashSet<Guid> ids)
	{
		List<RhinoObject> oldOutlines = new();
		HashSet<string> replacedGroups = new();
		// Reads the pair from the first staged outline, so each output is expected to hold at
		// least one.
		foreach (Output output in outputs) replacedGroups.Add(output.Attributes[0].GetUserString(LinkedOutline.Prefix + "SourceId") + "/" + output.Attributes[0].GetUserString(LinkedOutline.Prefix + "GroupId"));
		foreach (RhinoObject obj in LinkedOutline.Objects(doc))
			if (Guid.TryParse(obj.Attributes.GetUserString(LinkedOutline.Prefix + "PatternId"), out Guid owner) && (ids.Contains(owner) || (doc.Objects.FindId(owner) == null && replacedGroups.Contains(obj.Attributes.GetUserString(LinkedOutline.Prefix + "SourceId") + "/" + obj.Attributes.GetUserString(LinkedOutline.Prefix + "GroupId")))))
			{ if (obj.IsLocked || obj.IsReference) throw new ArgumentException("An existing outline cannot be replaced; unlock it first"); oldOutlines.Add(obj); }
		List<Guid> added = new();
		List<Output> changed = new();
		List<uint> removed = new();
		// New curves and pattern settings are written before old outlines are deleted. On failure
		// the catch undoes them in reverse (undelete, restore Before, delete the added curves) and
		// rethrows so RunCommand reports the message.
		try
		{
			foreach (Output output in outputs)
			{
				for (int index = 0; index < output.Curves.Count; index++)
				{
					Guid id = doc.Objects.AddCurve(output.Curves[index], output.Attributes[index]);
					if (id == Guid.Empty) throw new InvalidOperationException("Could not add outline");
					added.Add(id);
				}
				if (!doc.Objects.ModifyAttributes(output.Pattern.Id, output.After, true)) throw new InvalidOperationException("Could not save allowance settings");
				changed.Add(output);
			}
			foreach (RhinoObject obj in oldOutlines)
			{
				// The serial number is captured before deletion because Undelete in the rollback
				// needs it.
				uint serial = obj.RuntimeSerialNumber;
				if (!doc.Objects.Delete(obj.Id, true)) throw new InvalidOperationException("Could not replace old outline");
				removed.Add(serial);
			}
		}
		catch
		{
			foreach (uint serial in removed) doc.Objects.Undelete(serial);
			foreach (Output output in changed) doc.Objects.ModifyAttributes(output.Pattern.Id, output.Before, true);
			foreach (Guid id in added) doc.Objects.Delete(id, true);
			throw;
		}
	}
}
