// Stand-in for Rhino (the host program, not rebuilt): the command line. A script is a sequence of
// tokens. `CommandName` (an optional leading `_`) starts a command; `Name=Value` sets an option of
// the current getter; `_SelID <guid>`, `_SelName <name>`, `_SelLast` and `_SelAll` select objects;
// `x,y,z` is a point; `"quoted text"` answers a string prompt; `_Enter` or an empty line is Enter;
// `_Cancel` or the end of input cancels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    internal static class CommandLine
    {
        sealed class Frame
        {
            public readonly LinkedList<string> Tokens;
            public readonly RhinoDoc Document;
            public Frame(IEnumerable<string> tokens, RhinoDoc doc) { Tokens = new LinkedList<string>(tokens); Document = doc; }
        }
        static readonly Stack<Frame> frames = new Stack<Frame>();
        static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        static Guid[] lastAdded = Array.Empty<Guid>();

        internal static RhinoDoc Document => frames.Count > 0 ? frames.Peek().Document : RhinoDoc.ActiveDoc;
        internal static IReadOnlyCollection<string> CommandNames => commands.Keys;
        internal static void Register(Command command) => commands[command.EnglishName] = command;
        internal static Command Find(string name) => commands.TryGetValue(name.TrimStart('_', '-', '!', ' '), out var c) ? c : null;

        /// <summary>Splits a script into tokens; a quoted text stays one token with its quotes, and a newline is Enter.</summary>
        internal static List<string> Tokenize(string script)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            void Flush() { if (current.Length > 0) { tokens.Add(current.ToString()); current.Clear(); } }
            foreach (char c in script)
            {
                if (c == '"') { current.Append(c); quoted = !quoted; }
                else if (!quoted && c == '\n') { Flush(); tokens.Add("_Enter"); }
                else if (!quoted && char.IsWhiteSpace(c)) Flush();
                else current.Append(c);
            }
            Flush();
            return tokens;
        }

        internal static string Next()
        {
            if (frames.Count == 0) return null;
            var tokens = frames.Peek().Tokens;
            if (tokens.Count == 0) return null;
            string token = tokens.First.Value;
            tokens.RemoveFirst();
            return token;
        }

        /// <summary>Puts a token back to be read next: the value of `Name=Value` for a plain option answers the option's own prompt.</summary>
        internal static void PushFront(string token) { if (frames.Count > 0) frames.Peek().Tokens.AddFirst(token); }
        internal static bool IsEnter(string token) => token.Length == 0 || string.Equals(token, "_Enter", StringComparison.OrdinalIgnoreCase) || token == "Enter";
        internal static bool IsCancel(string token) => string.Equals(token, "_Cancel", StringComparison.OrdinalIgnoreCase) || token == "Cancel";
        internal static string Unquote(string token) =>
            token.Length >= 2 && token[0] == '"' && token[^1] == '"' ? token.Substring(1, token.Length - 2) : token;

        internal static bool TryPoint(string token, out Point3d point)
        {
            point = Point3d.Unset;
            var parts = token.Split(',');
            if (parts.Length != 3) return false;
            var values = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        /// <summary>The objects a selection token names, or null when the token is no selection.</summary>
        internal static IEnumerable<RhinoObject> SelectObjects(string token, RhinoDoc doc)
        {
            switch (token.ToLowerInvariant())
            {
                case "_selid":
                    return Guid.TryParse(Next(), out var id) && doc.Objects.FindId(id) is RhinoObject o ? new[] { o } : Array.Empty<RhinoObject>();
                case "_selname":
                    string name = Unquote(Next() ?? "");
                    return doc.Objects.Where(x => string.Equals(x.Attributes.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
                case "_sellast":
                    return lastAdded.Select(doc.Objects.FindId).Where(x => x != null).ToArray();
                case "_selall":
                    return doc.Objects.ToArray();
                default:
                    return null;
            }
        }

        /// <summary>Runs every command of a script in turn; false when a token names no command.</summary>
        internal static bool Run(RhinoDoc doc, string script, bool echo)
        {
            if (doc == null) return false;
            frames.Push(new Frame(Tokenize(script), doc));
            try
            {
                bool ok = true;
                string token;
                while ((token = Next()) != null)
                {
                    if (IsEnter(token)) continue;
                    var command = Find(token);
                    if (command == null) { RhinoApp.WriteLine($"Unknown command: {token}"); ok = false; continue; }
                    if (echo) RhinoApp.WriteLine("Command: " + command.EnglishName);
                    doc.Objects.AddedSinceMark.Clear();
                    var result = command.Run(doc, RunMode.Scripted);
                    var added = doc.Objects.AddedSinceMark.Where(id => doc.Objects.FindId(id) != null).ToArray();
                    if (added.Length > 0) lastAdded = added;
                    if (echo || result != Result.Success) RhinoApp.WriteLine($"{command.EnglishName}: {result}");
                }
                return ok;
            }
            finally { frames.Pop(); }
        }
    }
}
