// The host's part, as Rhino would do it: loads the CynoVel plug-in (OnLoad, command registration by
// EnglishName, the first Idle), opens a .3dm model, runs each line of standard input as a
// command-line script, and saves the document at the end of input.
// Usage: dotnet run --project example -- model.3dm out.3dm [Setting=Value ...] < commands.txt
// (each Setting=Value sets a plug-in setting, e.g. RemoteEndpoint=http://127.0.0.1:5087/)
using System.Reflection;
using Rhino;
using Rhino.PlugIns;

if (args.Length < 2 || args.Skip(2).Any(a => !a.Contains('=')))
{
    Console.Error.WriteLine("usage: CynoVelHost <model.3dm> <out.3dm> [Setting=Value ...]   (commands on standard input)");
    return 2;
}
string model = args[0], output = args[1];

// With a display, Eto runs on Gtk so that the plug-in's forms open; commands typed on standard
// input keep running on the UI thread while forms are open.
Eto.Forms.Application? app = null;
if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
    app = new Eto.Forms.Application(new Eto.GtkSharp.Platform());

var plugIn = PlugIn.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CynoVel.dll")));
if (plugIn == null) return 1;
foreach (var setting in args.Skip(2)) plugIn.Settings.SetString(setting[..setting.IndexOf('=')], setting[(setting.IndexOf('=') + 1)..]);
Console.WriteLine("Commands: " + string.Join(" ", RhinoApp.CommandNames().Order()));

var doc = File.Exists(model) ? RhinoDoc.OpenFile(model) : RhinoDoc.Create();
Console.WriteLine($"Opened {model}: {doc.Objects.Count} objects, units {doc.ModelUnitSystem}");

int exitCode = 0;
void RunInput()
{
    RhinoApp.RaiseIdle();
    string? line;
    while ((line = Console.In.ReadLine()) != null)
    {
        string script = line;
        if (app == null) RhinoApp.RunScript(doc.RuntimeSerialNumber, script, true);
        else app.Invoke(() => RhinoApp.RunScript(doc.RuntimeSerialNumber, script, true));
    }
    void Save()
    {
        if (!doc.Write3dmFile(output)) { Console.Error.WriteLine("Could not write " + output); exitCode = 1; }
        else Console.WriteLine($"Saved {output}: {doc.Objects.Count} objects");
        RhinoApp.RaiseClosing();
    }
    if (app == null) Save();
    else app.Invoke(() => { Save(); app.Quit(); });
}

if (app == null) RunInput();
else
{
    var input = new Thread(RunInput) { IsBackground = true };
    app.Initialized += (_, _) => input.Start();
    app.Run();
}
return exitCode;
