// Stand-in for Rhino (the host program, not rebuilt): the application object. WriteLine goes to
// standard output; RunScript runs a script through the command line (CommandLine.cs).
using System;
using Rhino.Input;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.Out.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.Out.WriteLine(format, args);

        public static bool RunScript(uint documentSerialNumber, string script, bool echo) =>
            CommandLine.Run(RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber), script, echo);

        /// <summary>The names of the registered commands, for the host.</summary>
        public static string[] CommandNames() => System.Linq.Enumerable.ToArray(CommandLine.CommandNames);

        public static bool IsClosing { get; private set; }
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
        public static void SetFocusToMainWindow(RhinoDoc doc) { }

        public static event EventHandler Idle;
        public static event EventHandler Closing;
        public static event EventHandler AppSettingsChanged;

        /// <summary>Raised by the host when it goes idle, the first time after loading the plug-ins.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        /// <summary>Raised by the host before it exits.</summary>
        public static void RaiseClosing() { IsClosing = true; Closing?.Invoke(null, EventArgs.Empty); }
    }
}
