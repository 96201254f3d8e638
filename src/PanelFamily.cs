/*
 * Describes tool entries and groups the objects tied to one anchor: source, prepared mesh,
 * patterns and strain maps. Computed properties decide what counts as active work and what an
 * action targets.
 */
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using WpfGrid = System.Windows.Controls.Grid;
using WpfApplication = System.Windows.Application;

namespace CynoVel;

/// <summary>
/// Only the first five values are required; the rest default to no macro options, viewport focus
/// needed, and pattern rather than source-mesh targeting.
/// </summary>
internal sealed record ProToolSpec(
    string Id,
    ProCategory Category,
    string Command,
    string TitleKey,
    string HintKey,
    string MacroOptions = "",
    bool Multiple = false,
    bool NeedsViewportFocus = true,
    bool TargetSourceMesh = false,
    bool TargetPattern = true);

internal sealed class PanelFamily
{
    internal Guid AnchorId { get; init; }
    internal RhinoObject? OriginalSource { get; init; }
    internal RhinoObject? PreparedMesh { get; init; }
    internal MeshCheckCommand.Inspection? MeshReport { get; init; }
    internal int ClosedBoundaryLoops { get; init; }
    internal bool IsPinned { get; init; }
    internal bool PreparedPreferred { get; init; }
    internal bool HasAutomaticLayout { get; init; }
    internal RhinoObject[] Patterns { get; init; } = Array.Empty<RhinoObject>();
    internal RhinoObject[] StrainMaps { get; init; } = Array.Empty<RhinoObject>();

    /// <summary>
    /// Strain maps alone do not count as active work.
    /// </summary>
    internal bool HasActiveWork => OriginalSource is not null || PreparedMesh is not null || Patterns.Length > 0;
    internal bool HasPatterns => Patterns.Length > 0;
    internal bool HasStrainMap => StrainMaps.Length > 0;
    /// <summary>
    /// The original source wins over the prepared mesh whenever both exist.
    /// </summary>
    internal RhinoObject? Active3D => OriginalSource ?? PreparedMesh;
    /// <summary>
    /// Patterns win over the 3D object; with neither, this is an empty array, never null.
    /// </summary>
    internal RhinoObject[] EffectiveTargets => HasPatterns ? Patterns : Active3D is null ? [] : [Active3D];
}
