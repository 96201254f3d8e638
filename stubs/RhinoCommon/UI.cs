// Stand-in for Rhino (the host program, not rebuilt): panels, dialogs and the mouse callback. There
// is no docking host: registering, opening and closing a panel record the request.
using System;
using System.Collections.Generic;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.UI
{
    public enum PanelType { PerDoc = 0, System = 1, PersistAndHide = 2 }
    public enum ShowPanelReason { Show = 0, ShowOnDeactivate = 1, ShowOnActivate = 2 }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }
    public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 4 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class PanelIds
    {
        public static Guid Layers => new Guid("3610bf83-047d-4f7f-93fd-163ea305b493");
        public static Guid ObjectProperties => new Guid("34ffb674-c504-49d9-9fcd-99cc811dcda2");
    }

    public static class Panels
    {
        /// <summary>The panels registered by plug-ins: the panel type's GUID with its caption.</summary>
        public static readonly Dictionary<Guid, (Type PanelType, string Caption)> Registered = new();
        /// <summary>Every OpenPanel and ClosePanel request, in order: (dock bar, panel id, opened).</summary>
        public static readonly List<(Guid DockBar, Guid PanelId, bool Open)> Requests = new();

        public static string EtoPanelStyleName => "rhino-panel";
        public static void RegisterPanel(PlugIns.PlugIn plugin, Type panelType, string caption, object icon, PanelType panelStyle) =>
            Registered[panelType.GUID] = (panelType, caption);
        public static Guid PanelDockBar(Guid panelId) => Guid.Empty;
        public static void OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel) => Requests.Add((dockBarId, panelId, true));
        public static void ClosePanel(Guid panelId) => Requests.Add((Guid.Empty, panelId, false));
    }

    /// <summary>The host's message boxes; the plug-in names the type but shows none through it.</summary>
    public static class Dialogs { }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, System.Drawing.Point point, MouseButton button) { View = view; ViewportPoint = point; MouseButton = button; }
        public RhinoView View { get; }
        public System.Drawing.Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool Cancel { get; set; }
        public bool ShiftKeyDown { get; internal set; }
        public bool CtrlKeyDown { get; internal set; }
        public Gumball.GumballMode IsOverGumball() => Gumball.GumballMode.None;
    }

    /// <summary>A mouse hook over the views. Only its enabled state is kept: no view sends clicks here.</summary>
    public abstract class MouseCallback
    {
        public bool Enabled { get; set; }
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
    }
}

namespace Rhino.UI.Gumball
{
    public enum GumballMode { None = 0, Menu = 1, TranslateFree = 2, TranslateX = 3, TranslateY = 4, TranslateZ = 5 }
}

namespace Rhino.ApplicationSettings
{
    public static class ModelAidSettings
    {
        public static int MousePickboxRadius { get; set; } = 7;
        public static int OsnapPickboxRadius { get; set; } = 10;
    }
}

public static class HostExtensions
{
    extension(Rhino.Runtime.HostUtils)
    {
        public static bool RunningInDarkMode => false;
    }
}
