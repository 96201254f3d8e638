namespace CynoVel;

using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// The remote calculation running in the current async flow: its stop token, the results already
/// solved in it, and what was learned about the server. Creating one makes it Active for the rest
/// of the flow; disposing it restores the previous one.
/// </summary>
internal sealed class RemoteCalculation : IDisposable
{
    private static readonly AsyncLocal<RemoteCalculation?> Current = new();
    private static readonly AsyncLocal<Action<int>?> QueueObserver = new();
    private static readonly AsyncLocal<Action<int, int>?> PanelObserver = new();
    private readonly ConcurrentDictionary<string, RemoteMembraneResult> results = new(StringComparer.Ordinal);
    private readonly RemoteCalculation? previous;

    internal static RemoteCalculation? Active => Current.Value;
    internal CancellationToken Stop { get; }
    internal int Requests { get; set; }
    internal int BatchSubmissions { get; set; }
    /// <summary>
    /// Null until the server's capabilities were asked once in this calculation.
    /// </summary>
    internal bool? BatchSupported { get; set; }
    internal bool BatchDeltaSupported { get; set; }

    internal RemoteCalculation(CancellationToken stop)
    {
        Stop = stop;
        previous = Current.Value; Current.Value = this;
    }

    public void Dispose() => Current.Value = previous;

    /// <summary>
    /// A hash of every argument that decides a solve, so two panels with the same key get the
    /// same result.
    /// </summary>
    internal static string Key(P3[] points, List<int[]> faces, double poisson, OrthotropicMaterial? material, int origin, int anchor, bool explicitGrain, bool preserve)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(points.Length);
            foreach (P3 point in points) { writer.Write(point.X); writer.Write(point.Y); writer.Write(point.Z); }
            writer.Write(faces.Count);
            foreach (int[] face in faces) { writer.Write(face.Length); foreach (int vertex in face) writer.Write(vertex); }
            writer.Write(poisson); writer.Write(material != null);
            if (material != null) { writer.Write(material.Warp); writer.Write(material.Weft); writer.Write(material.Shear); writer.Write(material.Poisson); }
            writer.Write(origin); writer.Write(anchor); writer.Write(explicitGrain); writer.Write(preserve);
        }
        return Convert.ToHexString(SHA256.HashData(stream.ToArray()));
    }

    internal bool Contains(string key) => results.ContainsKey(key);

    /// <summary>
    /// Callers align the UV in place, so each reader gets its own copy of the cached layout.
    /// </summary>
    internal bool TryGet(string key, out RemoteMembraneResult result)
    {
        if (!results.TryGetValue(key, out RemoteMembraneResult? cached)) { result = null!; return false; }
        result = cached with { UV = (double[,])cached.UV.Clone() };
        return true;
    }

    internal void Save(string key, RemoteMembraneResult result) => results[key] = result with { UV = (double[,])result.UV.Clone() };

    /// <summary>
    /// Reports the queue position to observer for the rest of this flow: a place in the queue, 0
    /// when running, or -1 while the server is updating.
    /// </summary>
    internal static IDisposable ObserveQueue(Action<int> observer) => new Observation<Action<int>>(QueueObserver, observer);

    /// <summary>
    /// Reports (panel, total) to observer for the rest of this flow as a batch hands out results.
    /// </summary>
    internal static IDisposable ObservePanels(Action<int, int> observer) => new Observation<Action<int, int>>(PanelObserver, observer);

    internal static void NotifyQueue(int position) => QueueObserver.Value?.Invoke(position);

    internal static void NotifyPanel(int index, int total) => PanelObserver.Value?.Invoke(index, total);

    private sealed class Observation<T> : IDisposable where T : Delegate
    {
        private readonly AsyncLocal<T?> slot;
        private readonly T? previous;

        internal Observation(AsyncLocal<T?> slot, T observer)
        {
            this.slot = slot; previous = slot.Value; slot.Value = observer;
        }

        public void Dispose() => slot.Value = previous;
    }
}
