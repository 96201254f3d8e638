/*
 * Collects per-name call counts and elapsed milliseconds while enabled, and can run a 30-second
 * sampling session on a WPF element that writes timing figures to a JSON file. Count adds a call
 * without time, while a Probe from Measure adds a call plus its elapsed time when disposed, so one
 * name can mix both. StartSample calls Reset first, so the metrics in its report cover only the
 * sampling window.
 */
namespace CynoVel;

using System.Text.Json;
using System.IO;

internal static class PanelDiagnostics
{
    /// <summary>
    /// Defaults to false, which makes Count and Measure no-ops until Reset sets it; it is still on
    /// after StartSample writes its report.
    /// </summary>
    internal static bool Enabled;
    internal static string? LastFailure;
    private static readonly Dictionary<string, (long Count, double Milliseconds)> Metrics = [];
    internal static void Reset()
    {
        Metrics.Clear();
        LastFailure = null;
        Enabled = true;
    }
    internal static Dictionary<string, object> Snapshot() => Metrics.ToDictionary(
        p => p.Key, p => (object)new Dictionary<string, object> { ["count"] = p.Value.Count, ["milliseconds"] = p.Value.Milliseconds });
    internal static void Count(string name)
    {
        if (!Enabled) return;
        var current = Metrics.GetValueOrDefault(name);
        Metrics[name] = (current.Count + 1, current.Milliseconds);
    }
    /// <summary>
    /// When disabled, the default Probe has a null name and records nothing. Dispose also rechecks
    /// Enabled, which drops timings that end after collection is switched off.
    /// </summary>
    internal static Probe Measure(string name) => Enabled ? new(name) : default;
    internal static void StartSample(string path, System.Windows.FrameworkElement element)
    {
        Reset();
        var process = System.Diagnostics.Process.GetCurrentProcess();
        var initialCpu = process.TotalProcessorTime.TotalMilliseconds;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        double previous = 0;
        List<double> gaps = [];
        int layouts = 0, sizes = 0;
        Dictionary<string, long> priorities = [];
        EventHandler layout = (_, _) => layouts++;
        System.Windows.SizeChangedEventHandler size = (_, _) => sizes++;
        System.Windows.Threading.DispatcherHookEventHandler operation = (_, e) =>
        {
            var priority = e.Operation.Priority.ToString();
            priorities[priority] = priorities.GetValueOrDefault(priority) + 1;
        };
        element.LayoutUpdated += layout;
        element.SizeChanged += size;
        element.Dispatcher.Hooks.OperationCompleted += operation;
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input, element.Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(50) };
        // Declared before it is assigned so the lambda can unsubscribe itself from timer.Tick.
        EventHandler tick = null!;
        tick = (_, _) =>
        {
            var now = watch.Elapsed.TotalMilliseconds;
            // The first gap is measured from the stopwatch start, because previous begins at zero.
            gaps.Add(now - previous);
            previous = now;
            // The final tick adds its gap before stopping, so gaps is never empty when sorted.
            if (now < 30_000) return;
            timer.Stop();
            timer.Tick -= tick;
            element.LayoutUpdated -= layout;
            element.SizeChanged -= size;
            element.Dispatcher.Hooks.OperationCompleted -= operation;
            gaps.Sort();
            var cpu = process.TotalProcessorTime.TotalMilliseconds - initialCpu;
            var version = typeof(PanelDiagnostics).Assembly.GetName().Version!.ToString();
            // With 600 ticks the p95 index is (int)(0.95 × 599) = 569. CPU percent is relative to
            // one core, so 3,000 ms over 30,000 ms gives 10.
            var result = new
            {
                version = version,
                pid = process.Id,
                duration_seconds = now / 1000,
                cpu_ms = cpu,
                cpu_percent_one_core = cpu / now * 100,
                timer_interval_ms = 50,
                timer_samples = gaps.Count,
                gap_p95_ms = gaps[(int)(.95 * (gaps.Count - 1))],
                gap_max_ms = gaps[^1],
                native_layout_updated = layouts,
                native_size_changed = sizes,
                dispatcher_completed = priorities,
                metrics = Snapshot(),
                probe = "Native C# DispatcherTimer; no Python event callbacks during sampling",
            };
            File.WriteAllText(path, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        };
        timer.Tick += tick;
        timer.Start();
    }
    internal readonly struct Probe(string? name) : IDisposable
    {
        private readonly long start = System.Diagnostics.Stopwatch.GetTimestamp();
        public void Dispose()
        {
            if (name is null || !Enabled) return;
            var current = Metrics.GetValueOrDefault(name);
            Metrics[name] = (current.Count + 1,
                current.Milliseconds + System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
    }
}
