// Stand-in for Rhino (the host program, not rebuilt): plug-ins, their persistent settings, and the
// host's loader, which creates the plug-in, calls OnLoad and registers every Command subclass of
// the plug-in assembly by EnglishName.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.Input;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public PersistentSettings Settings { get; } = new PersistentSettings();
        public Guid Id => GetType().Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>() is { } g ? new Guid(g.Value) : GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>
        /// Loads a plug-in assembly the way Rhino does: the PlugIn subclass is created and loaded,
        /// then each Command subclass is registered by EnglishName. Returns null when OnLoad fails.
        /// </summary>
        public static PlugIn Load(Assembly assembly)
        {
            var type = assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(type, true);
            string message = "";
            if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {plugIn.Name}: {message}");
                return null;
            }
            foreach (var commandType in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var command = (Command)Activator.CreateInstance(commandType, true);
                command.PlugIn = plugIn;
                CommandLine.Register(command);
            }
            return plugIn;
        }
    }

    /// <summary>A plug-in's key/value settings, kept for the session.</summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var v) ? v : defaultValue;
        public void SetString(string key, string value) => values[key] = value;
        public void SetBool(string key, bool value) => values[key] = value.ToString();
        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out int i) ? i : defaultValue;
        public bool TryGetInteger(string key, out int value)
        {
            value = 0;
            return values.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
        public void SetInteger(string key, int value) => values[key] = value.ToString(CultureInfo.InvariantCulture);
    }
}
