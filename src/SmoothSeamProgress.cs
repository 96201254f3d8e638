/*
 * Animates a 0–1000 progress bar that creeps over time toward the current stage's end and never
 * moves backward.
 */
using Eto.Forms;

namespace CynoVel;

/// <summary>Monotonic determinate progress based on elapsed sub-attempt time, not work counts.</summary>
internal sealed class SmoothSeamProgress
{
    internal ProgressBar Bar { get; } = new() { MinValue = 0, MaxValue = 1000, Height = 10, Visible = false };
    private readonly UITimer timer = new() { Interval = .04 };
    private readonly System.Diagnostics.Stopwatch phase = new();
    private int floor, ceiling;
    private double displayed;

    internal SmoothSeamProgress()
    {
        timer.Elapsed += (_, _) => Animate();
    }

    internal void SetStage(int start, int end)
    {
        // floor only rises, and ceiling is at least floor, end and the shown value, so a new stage
        // never steps back.
        floor = Math.Max(floor, start);
        ceiling = Math.Max(Math.Max(floor, end), (int)Math.Ceiling(displayed));
        phase.Restart();
        if (Bar.Visible) return;
        Bar.Visible = true;
        timer.Start();
    }

    internal void Complete() => SetStage(1000, 1000);

    internal void Reset()
    {
        timer.Stop();
        phase.Reset();
        floor = ceiling = 0;
        displayed = 0;
        Bar.Value = 0;
        Bar.Visible = false;
    }

    private void Animate()
    {
        // Eases from floor toward ceiling with a 9 s time constant. With floor 200 and ceiling
        // 600, the target after 9 s is about 453.
        var target = floor + (ceiling - floor) * (1 - Math.Exp(-phase.Elapsed.TotalSeconds / 9));
        // Each 40 ms tick closes 18% of the gap, never lowering the value or passing ceiling.
        displayed = Math.Min(ceiling, Math.Max(displayed, displayed + (target - displayed) * .18));
        // Complete sets floor to 1000. The bar snaps full and the timer stops once within 2.
        if (floor is 1000 && 1000 - displayed < 2) { displayed = 1000; timer.Stop(); }
        Bar.Value = (int)displayed;
    }
}
