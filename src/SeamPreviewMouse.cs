using System;
using Rhino.UI;
using Rhino.UI.Gumball;

namespace CynoVel;

// minimal left-click callback for preview helpers; cancels once we resolve
// the target ourselves. middle/right/drag flows through to RhinoApp.
sealed class SeamPreviewMouse : MouseCallback
{
    Func<MouseCallbackEventArgs, bool> picker;
    public SeamPreviewMouse(Func<MouseCallbackEventArgs, bool> pick) { picker = pick; }
    protected override void OnMouseDown(MouseCallbackEventArgs e) {
        // Already-cancelled, Shift/Ctrl and gumball clicks pass through untouched.
        if (e.Cancel || e.MouseButton != MouseButton.Left
                     || e.ShiftKeyDown || e.CtrlKeyDown
                     || e.IsOverGumball() != GumballMode.None) return;
        // A failed pick leaves the click for Rhino to handle.
        if (picker(e)) e.Cancel = true;
    }
}
