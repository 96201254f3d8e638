using System.Reflection;
using Rhino;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace CynoVel.Tests;

/// <summary>Loads the plug-in once through the host's loader and runs command lines in a fresh document.</summary>
static class Host
{
    static readonly Lazy<PlugIn> loaded = new(() => PlugIn.Load(typeof(LabPlugin).Assembly)!);
    internal static PlugIn PlugIn => loaded.Value;

    internal static RhinoDoc NewDocument()
    {
        _ = PlugIn;
        return RhinoDoc.Create();
    }

    /// <summary>Runs a script and returns what the commands printed.</summary>
    internal static string Run(RhinoDoc doc, string script)
    {
        var writer = new StringWriter();
        var old = Console.Out;
        Console.SetOut(writer);
        try { RhinoApp.RunScript(doc.RuntimeSerialNumber, script, false); }
        finally { Console.SetOut(old); }
        return writer.ToString();
    }
}
