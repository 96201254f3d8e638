/*
 * Carries everything a tool action receives: context, text, entered field values keyed by field
 * id, and option flags.
 */
namespace CynoVel;

internal sealed record PanelRequest(
    PanelContext Context, PanelText Text,
    IReadOnlyDictionary<string, double> Values, string Tag, bool Cotton,
    string? Path, bool DocumentUnits, bool Rows, bool Overwrite,
    Func<bool> StillActive)
{
    internal Rhino.RhinoDoc Document => Context.Document;
    internal double Value(PanelField field) => Values.GetValueOrDefault(field.Id, field.Default);
    /// <summary>
    /// Round-trip format with invariant culture always uses "." as the decimal separator.
    /// </summary>
    internal string Number(PanelField field) => Value(field).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
