/*
 * Checks that several objects' attributes carry matching material settings. Each object yields its
 * preset and a six-number calculation vector from user strings. Both, plus the Method string, must
 * equal the previous object's, and any mismatch or invalid value throws.
 */
using System.Globalization;
using Rhino.DocObjects;

namespace CynoVel;

internal static class MaterialCompatibility
{
    private static double Number(ObjectAttributes attrs, string key, double fallback)
    {
        var text = attrs.GetUserString("CynoVel." + key);
        if (string.IsNullOrEmpty(text)) return fallback;
        // Invariant culture parses "0.3" alike everywhere; NaN and infinities throw.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ||
            !double.IsFinite(value)) throw new ArgumentException("Invalid material calculation parameter: " + key);
        return value;
    }

    private static double[] Calculation(ObjectAttributes attrs)
    {
        var preserve = attrs.GetUserString("CynoVel.PreserveBoundaries");
        if (!string.IsNullOrEmpty(preserve) && preserve is not ("Yes" or "No"))
            throw new ArgumentException("Invalid PreserveBoundaries value.");
        // The order is Poisson, Young, thickness, weft, shear, then PreserveBoundaries as 1 or 0.
        var values = new[] { Number(attrs, "Poisson", 0.196), Number(attrs, "YoungNPerM", 3170),
            Number(attrs, "ThicknessMm", 0), Number(attrs, "WeftNPerM", MaterialSettings.DefaultWeft),
            Number(attrs, "ShearNPerM", MaterialSettings.DefaultShear), preserve == "Yes" ? 1.0 : 0.0 };
        var orthotropic = attrs.GetUserString("CynoVel.Method") == "OrthotropicSpring";
        // Because && binds tighter than ||, the exclusive Poisson range of -1 to 0.5 applies only
        // to non-orthotropic pieces, while the positivity checks apply to both.
        if (!orthotropic && (values[0] <= -1 || values[0] >= .5) ||
            values[1] <= 0 || values[2] < 0 || values[3] <= 0 || values[4] <= 0)
            throw new ArgumentException("Invalid material calculation parameters.");
        // The instance is discarded; only an exception from its constructor affects the result.
        if (orthotropic) new OrthotropicMaterial(values[1], values[3], values[4], values[0]);
        return values;
    }

    internal static void Require(IEnumerable<ObjectAttributes> attributes)
    {
        MaterialSettings? material = null; double[]? calc = null; string? method = null;
        foreach (var attrs in attributes)
        {
            var current = MaterialSettings.Read(attrs);
            var values = Calculation(attrs);
            var currentMethod = attrs.GetUserString("CynoVel.Method") ?? "";
            // Each object must match its predecessor, so all must match the first. Empty or
            // single-item input passes, and doubles must match exactly.
            if (calc is not null && (!MaterialSettings.Equivalent(material, current) ||
                !values.AsSpan().SequenceEqual(calc) || method != currentMethod))
                throw new ArgumentException("Material settings differ between pieces. Assign matching presets and calculation settings before changing this cut.");
            material = current; calc = values; method = currentMethod;
        }
    }
}
