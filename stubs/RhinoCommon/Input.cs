// Stand-in for Rhino (the host program, not rebuilt): the getters of Rhino.Input.Custom, answered
// from the command-line script that RhinoApp.RunScript runs (see CommandLine.cs for the grammar).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, Timeout = 14, Circle = 15, Plane = 16, Cylinder = 17, Sphere = 18, Angle = 19, Distance = 20, Direction = 21, Frame = 22, User1 = 0xFFFFFFF }

    public static class RhinoGet
    {
        /// <summary>Reads a "quoted" answer from the command line; Enter keeps the default when acceptNothing is set.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var token = CommandLine.Next();
            if (token == null || CommandLine.IsCancel(token)) return Result.Cancel;
            if (CommandLine.IsEnter(token)) return acceptNothing ? Result.Nothing : Result.Cancel;
            outputString = CommandLine.Unquote(token);
            return Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(string name, int index) { EnglishName = name; Index = index; }
        public string EnglishName { get; }
        public int Index { get; }
        public int CurrentListOptionIndex { get; internal set; } = -1;
        internal string[] ListValues;
        internal OptionDouble Double;
        internal OptionInteger Integer;
        internal OptionToggle Toggle;
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue) { CurrentValue = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; LowerLimit = lowerLimit; UpperLimit = upperLimit; HasLimits = true; }
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) { CurrentValue = initialValue; if (setLowerLimit) LowerLimit = limit; else UpperLimit = limit; HasLimits = true; }
        public double CurrentValue { get; set; }
        internal double LowerLimit = double.NegativeInfinity, UpperLimit = double.PositiveInfinity;
        internal bool HasLimits;
    }

    public class OptionInteger
    {
        public OptionInteger(int initialValue) { CurrentValue = initialValue; }
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { CurrentValue = initialValue; LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public OptionInteger(int initialValue, bool setLowerLimit, int limit) { CurrentValue = initialValue; if (setLowerLimit) LowerLimit = limit; else UpperLimit = limit; }
        public int CurrentValue { get; set; }
        internal int LowerLimit = int.MinValue, UpperLimit = int.MaxValue;
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
        public bool CurrentValue { get; set; }
        internal string OffValue, OnValue;
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    /// <summary>The base of the getters: the prompt and the command-line options.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        CommandLineOption picked;
        protected GetResult lastResult = GetResult.NoResult;
        internal bool acceptNothing;
        /// <summary>
        /// The prompt is dropped in this stub, while Rhino shows it on the command line.
        /// </summary>
        public void SetCommandPrompt(string prompt) { }
        public void AcceptNothing(bool enable) { acceptNothing = enable; }
        public CommandLineOption Option() => picked;
        public GetResult Result() => lastResult;

        CommandLineOption Add(string name)
        {
            var option = new CommandLineOption(name, options.Count + 1);
            options.Add(option);
            return option;
        }
        public int AddOption(string englishName) => Add(englishName).Index;
        /// <summary>
        /// The option value, which Rhino shows beside the option name, is ignored here.
        /// </summary>
        public int AddOption(string englishName, string englishOptionValue) => Add(englishName).Index;
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) { var o = Add(englishName); o.Double = numberValue; return o.Index; }
        /// <summary>
        /// This overload and the integer one below drop their prompt, while Rhino shows it when it
        /// asks for the option's value.
        /// </summary>
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue, string prompt) => AddOptionDouble(englishName, ref numberValue);
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) { var o = Add(englishName); o.Integer = intValue; return o.Index; }
        public int AddOptionInteger(string englishName, ref OptionInteger intValue, string prompt) => AddOptionInteger(englishName, ref intValue);
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) { var o = Add(englishName); o.Toggle = toggleValue; return o.Index; }
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var o = Add(englishOptionName);
            o.ListValues = listValues.ToArray();
            o.CurrentListOptionIndex = listCurrentIndex;
            return o.Index;
        }

        public Result CommandResult() => lastResult switch
        {
            GetResult.Cancel => Commands.Result.Cancel,
            GetResult.Nothing => Commands.Result.Nothing,
            GetResult.NoResult => Commands.Result.Failure,
            _ => Commands.Result.Success,
        };

        /// <summary>
        /// Applies a Name=Value or Name token to an option; true when the token named an option.
        /// A value that does not parse or lies outside the option's limits is refused, as Rhino does.
        /// </summary>
        internal bool TryOption(string token)
        {
            int eq = token.IndexOf('=');
            string name = (eq < 0 ? token : token.Substring(0, eq)).TrimStart('_', '-');
            string value = eq < 0 ? null : CommandLine.Unquote(token.Substring(eq + 1));
            var option = options.FirstOrDefault(o => string.Equals(o.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (option == null) return false;
            if (value == null && (option.Double != null || option.Integer != null || option.ListValues != null))
            {
                // A bare option name asks for its value in the next token.
                value = CommandLine.Unquote(CommandLine.Next() ?? "");
            }
            if (option.Double != null)
            {
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || number < option.Double.LowerLimit || number > option.Double.UpperLimit)
                    throw new CommandLineException($"{option.EnglishName}: invalid number \"{value}\"");
                option.Double.CurrentValue = number;
            }
            else if (option.Integer != null)
            {
                if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < option.Integer.LowerLimit || number > option.Integer.UpperLimit)
                    throw new CommandLineException($"{option.EnglishName}: invalid integer \"{value}\"");
                option.Integer.CurrentValue = number;
            }
            else if (option.Toggle != null)
            {
                if (value == null) option.Toggle.CurrentValue = !option.Toggle.CurrentValue;
                else if (string.Equals(value, option.Toggle.OnValue, StringComparison.OrdinalIgnoreCase)) option.Toggle.CurrentValue = true;
                else if (string.Equals(value, option.Toggle.OffValue, StringComparison.OrdinalIgnoreCase)) option.Toggle.CurrentValue = false;
                else throw new CommandLineException($"{option.EnglishName}: expected {option.Toggle.OffValue} or {option.Toggle.OnValue}");
            }
            else if (option.ListValues != null)
            {
                int index = Array.FindIndex(option.ListValues, v => string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) throw new CommandLineException($"{option.EnglishName}: expected one of {string.Join(", ", option.ListValues)}");
                option.CurrentListOptionIndex = index;
            }
            else if (value != null) CommandLine.PushFront("\"" + value + "\"");
            picked = option;
            return true;
        }

        /// <summary>
        /// Reads tokens until one answers this getter: options, Enter and Cancel are handled here,
        /// anything else goes to Accept, which returns the result or null to read on.
        /// </summary>
        protected GetResult Read(Func<string, GetResult?> accept, Func<GetResult?> onEnter)
        {
            picked = null;
            while (true)
            {
                var token = CommandLine.Next();
                if (token == null || CommandLine.IsCancel(token)) return lastResult = GetResult.Cancel;
                if (CommandLine.IsEnter(token))
                {
                    var entered = onEnter();
                    if (entered.HasValue) return lastResult = entered.Value;
                    if (acceptNothing) return lastResult = GetResult.Nothing;
                    return lastResult = GetResult.Cancel;
                }
                try
                {
                    if (!token.StartsWith("\"") && TryOption(token)) return lastResult = GetResult.Option;
                    var result = accept(token);
                    if (result.HasValue) return lastResult = result.Value;
                }
                catch (CommandLineException e) { RhinoApp.WriteLine(e.Message); }
            }
        }

        public virtual void Dispose() { }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Read(token => { RhinoApp.WriteLine($"Unknown option: {token}"); return null; }, () => null);
    }

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> picked = new List<ObjRef>();
        GetObjectGeometryFilter customFilter;
        bool preselect = true;
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public bool SubObjectSelect { get; set; } = true;
        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => picked[index];
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { customFilter = filter; }
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { preselect = enable; }
        /// <summary>
        /// This is ignored here: whether or not post-select is enabled, this stub reads picks from
        /// the script. Rhino with post-select off lets the user pick no objects once the get has
        /// started.
        /// </summary>
        public void EnablePostSelect(bool enable) { }

        bool Accepts(RhinoObject obj) =>
            obj != null && obj.IsSelectable() &&
            (GeometryFilter == ObjectType.AnyObject || GeometryFilter == ObjectType.None || (GeometryFilter & Kind(obj)) != 0) &&
            (customFilter == null || customFilter(obj, obj.Geometry, ComponentIndex.Unset));

        /// <summary>As Rhino filters them, a one-face Brep is also a surface and one of more faces a polysurface.</summary>
        static ObjectType Kind(RhinoObject obj) =>
            obj.Geometry is Brep brep ? ObjectType.Brep | (brep.Faces.Count == 1 ? ObjectType.Surface : ObjectType.PolysrfFilter) : obj.ObjectType;

        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            var doc = CommandLine.Document;
            if (preselect)
            {
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
                if (pre.Count >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || pre.Count <= maximumNumber))
                {
                    picked.AddRange(pre.Select(o => new ObjRef(o)));
                    return lastResult = GetResult.Object;
                }
            }
            bool Full() => maximumNumber > 0 && picked.Count >= maximumNumber;
            return Read(token =>
            {
                var found = CommandLine.SelectObjects(token, doc);
                if (found == null) { RhinoApp.WriteLine($"Unknown command or option: {token}"); return null; }
                foreach (var obj in found)
                {
                    if (!Accepts(obj)) { RhinoApp.WriteLine($"{obj.Id} is not an acceptable object"); continue; }
                    if (picked.Any(p => p.ObjectId == obj.Id) || Full()) continue;
                    picked.Add(new ObjRef(obj));
                }
                // A single-object get, or a full multiple get, ends at once; otherwise Enter ends it.
                return Full() ? GetResult.Object : null;
            }, () => picked.Count > 0 && picked.Count >= minimumNumber ? GetResult.Object : null);
        }
    }

    public class GetPoint : GetBaseClass
    {
        Point3d point = Point3d.Unset;
        Mesh constrainMesh;
        Curve constrainCurve;
        readonly List<Point3d> snaps = new List<Point3d>();
        public Point3d Point() => point;
        /// <summary>
        /// allowPickingPointOffObject is ignored in both Constrain overloads, so a typed point is
        /// always moved onto the mesh or curve. Rhino with it set returns points off the object.
        /// </summary>
        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject) { constrainMesh = mesh; constrainCurve = null; return mesh != null; }
        public bool Constrain(Curve curve, bool allowPickingPointOffObject) { constrainCurve = curve; constrainMesh = null; return curve != null; }
        public void AddSnapPoints(IEnumerable<Point3d> points) => snaps.AddRange(points);
        /// <summary>The point a drag starts from; with no view to drag in, it does nothing.</summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { }
        public void AddSnapPoints(Point3d[] points) => snaps.AddRange(points);

        public GetResult Get() => Read(token =>
        {
            if (!CommandLine.TryPoint(token, out var typed)) { RhinoApp.WriteLine($"Unknown command or option: {token}"); return null; }
            var doc = CommandLine.Document;
            double tolerance = Math.Max(doc?.ModelAbsoluteTolerance ?? 0.001, ApplicationSettings.ModelAidSettings.OsnapPickboxRadius * 1e-3);
            if (constrainMesh != null) typed = constrainMesh.ClosestPoint(typed);
            else if (constrainCurve != null && constrainCurve.ClosestPoint(typed, out double t)) typed = constrainCurve.PointAt(t);
            // Snap points win within the tolerance.
            var snap = snaps.Where(s => s.DistanceTo(typed) <= tolerance).OrderBy(s => s.DistanceTo(typed)).Cast<Point3d?>().FirstOrDefault();
            point = snap ?? typed;
            return GetResult.Point;
        }, () => null);
    }


    internal sealed class CommandLineException : Exception { public CommandLineException(string message) : base(message) { } }
}

namespace Rhino.DocObjects
{
    /// <summary>A reference to a document object, as a getter returns it.</summary>
    public class ObjRef : IDisposable
    {
        readonly RhinoObject obj;
        public ObjRef(RhinoObject rhinoObject) { obj = rhinoObject; }
        public Guid ObjectId => obj?.Id ?? Guid.Empty;
        public RhinoObject Object() => obj;
        public Mesh Mesh() => obj?.Geometry as Mesh;
        public Curve Curve() => obj?.Geometry as Curve;
        public void Dispose() { }
    }
}
