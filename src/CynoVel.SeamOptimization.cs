/*
 * Declares two immutable records that carry seam strategy results, one with full mesh data and one
 * as a lighter preview.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
#pragma warning disable RCS0003, RCS1159, RCS1163, RCS1194, RCS1234, RCS1001
namespace CynoVel;
/// <summary>
/// As a record, two instances compare equal by member values, but the array members compare by
/// reference, not by content.
/// </summary>
internal sealed record GeometricSeamMesh(string Strategy, P3[] Points, int[][] Faces, SurfaceSeamPlan Plan, string[] Curves, double Length, double ReductionMm);
/// <summary>
/// Holds no point or face data, only a panel count, curve strings, a mesh-prepared flag and a
/// reason string.
/// </summary>
internal sealed record GeometricSeamPreview(string Strategy, int PanelCount, string[] Curves, bool MeshPrepared, string Reason);
