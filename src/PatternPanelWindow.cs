/*
 * Shows the pattern panel in a floating Eto form that is kept above Rhino's main window, with a
 * single static instance that ShowWindow reuses. The window restores its size and position from
 * plugin settings. Stored values are clamped, and the position is checked against the attached
 * screens. Bounds are saved on every move or resize, but only after the window has been shown. The
 * close button hides the window and cancels the close, except while Rhino itself is shutting down.
 * The WindowOpen setting follows the window's visibility.
 */
using System.Windows;
using System.Windows.Interop;
using Rhino;
using Rhino.UI;

namespace CynoVel;

/// <summary>
/// Movable utility window that hosts the pattern panel and remembers its bounds.
/// </summary>
public sealed class PatternPanelWindow : Eto.Forms.Form {
    /// <summary>
    /// Raised once Rhino starts closing, so the Closing handler lets the form really close instead
    /// of only hiding it.
    /// </summary>
    static PatternPanelWindow() => Rhino.RhinoApp.Closing += (_, _) => rhinoClosing = true;

    /// <summary>
    /// The one live window; Closed clears it only if it still refers to the closing form.
    /// </summary>
    static PatternPanelWindow instance;
    static bool rhinoClosing;

    readonly PatternPanel panel;
    /// <summary>
    /// Stays false until Shown, so SaveBounds ignores the LocationChanged and SizeChanged events
    /// raised while the constructor sets Size and Location.
    /// </summary>
    bool initialized;

    PatternPanelWindow(RhinoDoc doc) {
        Title = "JalteRo";
        Resizable = true;
        Maximizable = false;
        Minimizable = true;
        ShowInTaskbar = false;
        MinimumSize = new Eto.Drawing.Size(340, 480);
        Owner = ResolveMainRhinoWindow();
        Style = Rhino.UI.Panels.EtoPanelStyleName;

        var settings = LabPlugin.Instance?.Settings;
        // For example, a stored width of 200 becomes 340, a stored width of 2000 becomes 1400, and
        // 420 by 760 is used when no settings exist.
        int width = Math.Clamp(settings?.GetInteger("WindowWidth", 420) ?? 420, 340, 1400);
        int height = Math.Clamp(settings?.GetInteger("WindowHeight", 760) ?? 760, 480, 1800);
        Size = new Eto.Drawing.Size(width, height);

        int x = 0, y = 0;
        bool hasX = settings != null && settings.TryGetInteger("WindowX", out x);
        bool hasY = settings != null && settings.TryGetInteger("WindowY", out y);
        // The saved position is used only when both coordinates exist and IsVisibleOnAnyScreen
        // accepts them; otherwise the window goes near the right edge of the owner's screen.
        if (hasX && hasY && IsVisibleOnAnyScreen(x, y, width, height)) {
            Location = new Eto.Drawing.Point(x, y);
        } else {
            var screen = Owner?.Screen ?? Eto.Forms.Screen.PrimaryScreen;
            var area = screen?.WorkingArea ?? new Eto.Drawing.RectangleF(0, 0, 1920, 1080);
            // Example with a 0,0,1920,1080 area and a 420 by 760 window: x = max(24, 1920-420-36)
            // = 1464, and y = max(24, min(1080-760-24, 80)) = max(24, min(296, 80)) = 80.
            int defaultX = (int)Math.Max(area.Left + 24, area.Right - width - 36);
            int defaultY = (int)Math.Max(area.Top + 24,
                Math.Min(area.Bottom - height - 24, area.Top + 80));
            Location = new Eto.Drawing.Point(defaultX, defaultY);
        }

        // The serial is 0 when neither the given document nor an active document exists.
        panel = new PatternPanel((doc ?? RhinoDoc.ActiveDoc)?.RuntimeSerialNumber ?? 0);
        Content = panel;

        Shown += (_, _) => {
            // When no Eto owner was resolved, the native WPF window is parented to Rhino's main
            // window handle instead.
            if (Owner is null && ControlObject is Window platformWindow) {
                IntPtr owner = Rhino.RhinoApp.MainWindowHandle();
                if (owner != IntPtr.Zero)
                    new WindowInteropHelper(platformWindow).Owner = owner;
            }
            // This must be set before SaveBounds, or the first save after showing would be
            // skipped.
            initialized = true;
            panel.PanelShown(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? panel.CurrentSerial, ShowPanelReason.Show);
            SaveBounds();
        };
        LocationChanged += (_, _) => SaveBounds();
        SizeChanged += (_, _) => SaveBounds();
        Closing += (_, e) => {
            if (rhinoClosing || Rhino.RhinoApp.IsClosing)
                return;
            // A user close becomes a hide; the form and its panel stay alive for ShowWindow to
            // restore.
            e.Cancel = true;
            SaveBounds();
            Visible = false;
            LabPlugin.Instance?.Settings.SetBool("WindowOpen", false);
        };
        Closed += (_, _) => {
            panel.PanelClosing(panel.CurrentSerial, false);
            // Prevents the Closed event of an old form from clearing a newer instance.
            if (ReferenceEquals(instance, this))
                instance = null;
            if (!rhinoClosing && !Rhino.RhinoApp.IsClosing)
                LabPlugin.Instance?.Settings.SetBool("WindowOpen", false);
        };
    }

    /// <summary>
    /// Looks up RhinoEtoApp.MainWindow by reflection; any exception or non-window result falls back
    /// to the Eto application's MainForm, which may itself be null.
    /// </summary>
    static Eto.Forms.Window ResolveMainRhinoWindow() {
        try {
            object value = Type.GetType("Rhino.UI.RhinoEtoApp, Rhino.UI")
                ?.GetProperty("MainWindow",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Static)
                ?.GetValue(null);
            if (value is Eto.Forms.Window window)
                return window;
        } catch {
        }
        return Eto.Forms.Application.Instance?.MainForm;
    }

    public static void ShowWindow(RhinoDoc doc = null) {
        try {
            // Closes the docked panel of the same type so the panel is not open in both places;
            // any failure is ignored.
            Rhino.UI.Panels.ClosePanel(typeof(PatternPanel).GUID);
        } catch {
            // Rhino may be shutting down or the panel may not be registered.
        }

        uint serial = (doc ?? RhinoDoc.ActiveDoc)?.RuntimeSerialNumber ?? 0;
        // An existing, undisposed window, possibly hidden by Closing, is made visible, restored
        // from minimized, raised, rebound when the serial is nonzero, and told it was shown again.
        if (instance is { IsDisposed: false }) {
            if (!instance.Visible)
                instance.Visible = true;
            if (instance.WindowState == Eto.Forms.WindowState.Minimized)
                instance.WindowState = Eto.Forms.WindowState.Normal;
            instance.BringToFront();
            if (serial != 0)
                instance.panel.RebindDocument(serial);
            instance.panel.PanelShown(instance.panel.CurrentSerial,
                ShowPanelReason.Show);
            LabPlugin.Instance?.Settings.SetBool("WindowOpen", true);
            return;
        }
        // For a new window, the first PanelShown call happens in the Shown handler.
        instance = new PatternPanelWindow(doc ?? RhinoDoc.ActiveDoc);
        instance.Show();
        LabPlugin.Instance?.Settings.SetBool("WindowOpen", true);
    }

    void SaveBounds() {
        // Skips saving before Shown and while the window is minimized or maximized, so those
        // geometries never replace the normal bounds.
        if (!initialized || WindowState != Eto.Forms.WindowState.Normal)
            return;
        var settings = LabPlugin.Instance?.Settings;
        if (settings is null)
            return;
        settings.SetInteger("WindowX", Location.X);
        settings.SetInteger("WindowY", Location.Y);
        // These floors match the MinimumSize set in the constructor.
        settings.SetInteger("WindowWidth", Math.Max(340, Size.Width));
        settings.SetInteger("WindowHeight", Math.Max(480, Size.Height));
    }

    static bool IsVisibleOnAnyScreen(int x, int y, int width, int height) {
        foreach (var screen in Eto.Forms.Screen.Screens) {
            var area = screen.WorkingArea;
            // The overlap of the window rectangle with the working area on each axis; it is
            // negative when the two are disjoint.
            float overlapX = Math.Min(x + width, area.Right) - Math.Max(x, area.Left);
            float overlapY = Math.Min(y + height, area.Bottom) - Math.Max(y, area.Top);
            // Example with a 0 to 1920 area: x = 1850 and width 420 give overlapX = 1920 - 1850 =
            // 70, which is below 100, so this screen rejects the window.
            if (overlapX >= 100 && overlapY >= 40 &&
                y >= area.Top - 20 && y <= area.Bottom - 40)
                return true;
        }
        return false;
    }
}
