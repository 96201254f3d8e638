// Stand-in for Rhino (the host program, not rebuilt): in Rhino, GetUserString answers null for a
// key that is not there; Rhino3dm answers "". This makes every Rhino3dm GetUserString answer null
// for a missing key, as the plug-in expects, when the stand-in is loaded.
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;

static class UserStrings
{
    [ModuleInitializer]
    internal static void MissingKeyIsNull()
    {
        var harmony = new Harmony("RhinoCommon.UserStrings");
        var postfix = new HarmonyMethod(typeof(UserStrings).GetMethod(nameof(NullWhenEmpty), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
        foreach (var method in typeof(Rhino.Geometry.Point3d).Assembly.GetExportedTypes()
            .Select(t => t.GetMethod("GetUserString", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, new[] { typeof(string) }))
            .Where(m => m != null))
            harmony.Patch(method, postfix: postfix);
    }

    static void NullWhenEmpty(ref string __result)
    {
        if (__result == "") __result = null;
    }
}
