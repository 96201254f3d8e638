// Stand-in for Rhino (the host program, not rebuilt): commands, their results and events.
using System;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    [Flags]
    public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandStyleAttribute : Attribute
    {
        public CommandStyleAttribute(Style styles) { }
    }

    /// <summary>
    /// A command of a plug-in. The host's loader finds every subclass in a plug-in assembly and
    /// registers it by EnglishName.
    /// </summary>
    public abstract class Command
    {
        internal static int Running;
        public abstract string EnglishName { get; }
        public Guid Id => GetType().GUID;
        public PlugIns.PlugIn PlugIn { get; internal set; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Runs the command in a document the way Rhino's command line does, raising EndCommand.</summary>
        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            Running++;
            Result result;
            try { result = RunCommand(doc, mode); }
            finally { Running--; }
            EndCommand?.Invoke(this, new CommandEventArgs(this, doc, result));
            return result;
        }

        public static event EventHandler<CommandEventArgs> EndCommand;
        public static event EventHandler<UndoRedoEventArgs> UndoRedo;
    }
}
