/*
 * Sends membrane flattening solves for triangle-mesh panels to a remote HTTP server and turns the
 * replies back into 2D coordinates for each vertex. Solve first returns any cached result from the
 * active RemoteCalculation. Otherwise it takes the next result from the batch session stored in an
 * AsyncLocal, or posts a single job through SolveRemote, which waits behind a one-slot semaphore
 * and polls until the job leaves the queue. BuildRequest turns a panel into shuffled,
 * area-normalized intrinsic triangles. Restore undoes the shuffle and the scale, then checks
 * orientation and, when boundaries are preserved, seam lengths. The two Begin methods prebuild
 * batches of 2–16 panels; Solve must then be called for batched panels in build order, and the
 * session must be disposed.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using CynoVel.Contracts;
namespace CynoVel {
    internal static partial class RemoteMembrane {
        internal const string NoServer = "Сервер расчёта недоступен. Проверьте соединение и повторите расчёт.";
        /// <summary>
        /// The overall timeout is infinite, so the limits come from each call's own tokens: 270 s
        /// per single job, 310 s per batch, and 3–5 s for capability probes and cancels. Connecting
        /// still gives up after 3 s, and redirects and cookies are off.
        /// </summary>
        private static readonly HttpClient Client = new(new SocketsHttpHandler(
            ) {AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(3)}) {
                Timeout = Timeout.InfiniteTimeSpan};
        /// <summary>
        /// A single job holds this slot for its whole submit-and-poll loop. A batch session takes
        /// it on its first Next and keeps it until Dispose, so single jobs and batches issued
        /// through this class wait for each other.
        /// </summary>
        private static readonly SemaphoreSlim SolveGate = new(1, 1);
        /// <summary>
        /// The batch session seen by the current async flow. Each session saves the value it
        /// replaces and puts it back on Dispose, so sessions nest like a stack.
        /// </summary>
        private static readonly AsyncLocal<AutomaticBatchSession> AutomaticBatch = new();
        /// <summary>
        /// Blocks on the async HTTP work. Either the caller's token or the active calculation's
        /// Stop token cancels it.
        /// </summary>
        internal static RemoteMembraneResult Solve(P3[] points, List<int[]> faces, double poisson,
            OrthotropicMaterial material, int origin, int anchor, bool explicitGrain, bool preserve,
            CancellationToken cancellation = default) {
            RemoteCalculation calculation = RemoteCalculation.Active;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, calculation?.Stop ?? CancellationToken.None);
            CancellationToken stop = linked.Token;
            stop.ThrowIfCancellationRequested();
            // The key is computed only when a calculation is active; without one, nothing is
            // cached.
            string key = calculation == null ? null : RemoteCalculation.Key(points, faces, poisson, material, origin, anchor, explicitGrain, preserve);
            if (calculation != null && calculation.TryGet(key, out RemoteMembraneResult cached))
                return cached;
            AutomaticBatchSession batch = AutomaticBatch.Value;
            SolveRequest request; int[] batchMap; double batchScale;
            // A panel prebuilt by the current session reuses that session's request, map and
            // scale, so Restore undoes the same permutation and scale the server saw.
            if (batch == null || !batch.Entries.TryGetValue(key, out BatchPanel batchPanel))
                (request, batchMap, batchScale) = BuildRequest(points, faces, poisson, material, origin, anchor, explicitGrain, preserve);
            else (request, batchMap, batchScale) = (batchPanel.Request, batchPanel.Map, batchPanel.Scale);
            // Keys held by the session are answered from the batch in build order; any other key
            // becomes its own remote job.
            SolveResponse result = batch != null && batch.Entries.ContainsKey(key) ? batch.Next(key, stop) : SolveRemote(request, stop).GetAwaiter().GetResult();
            // Arguments are evaluated left to right, so Restore has already rejected null or
            // negative fields before the ! accesses run. The boundary error is multiplied by the
            // scale to report it in model units. Each quadratic count is limited to 0 or 1, so a
            // count above 0 means true.
            RemoteMembraneResult remote = new(Restore(result, request, batchMap, batchScale, points, faces, preserve),
                result.NormalizedEnergy!.Value, result.NormalizedGradientMaximum!.Value,
                result.NormalizedBoundaryMaximumError!.Value * batchScale, result.Iterations!.Value,
                result.QuadraticSteps!.Value > 0, result.QuadraticResidualImprovements!.Value > 0);
            // Only results that passed every check in Restore reach the cache.
            calculation?.Save(key, remote);
            return remote;
        }
        /// <summary>
        /// The wait for the gate can be cancelled. The request is counted on the active calculation
        /// only after the slot is held, and the slot is released however SendQueued ends.
        /// </summary>
        private static async Task<SolveResponse> SolveRemote(SolveRequest request, CancellationToken stop) {
            await SolveGate.WaitAsync(stop).ConfigureAwait(false);
            try { if (RemoteCalculation.Active != null) RemoteCalculation.Active.Requests++; return await SendQueued(request, stop).ConfigureAwait(false); }
            finally { SolveGate.Release(); }
        }
        /// <summary>
        /// Accepts 3–1500 vertices and 1–3000 triangles. Each triangle is sent in its own plane: AB
        /// lies on the x axis with length X1, and C sits at (X2, Y2), the projection of AC onto AB
        /// and the height. Example: A=(0,0,0), B=(2,0,0), C=(1,1,0) gives X1=2, cross length 2,
        /// X2=2/2=1, Y2=2/2=1.
        /// </summary>
        internal static (SolveRequest Request, int[] Map, double Scale) BuildRequest(P3[] points, List<int[]> faces, double poisson,
            OrthotropicMaterial material, int a, int b, bool explicitGrain, bool preserve) {
            if (points.Length is < 3 or > 1_500 || faces.Count is < 1 or > 3_000) throw new ArgumentException("A remote solve accepts one panel with 3–1500 vertices and 1–3000 triangles.");
            // Both the triangle order and the vertex numbering are permuted. vertices[i] is the
            // index sent for original vertex i, and it is returned as the map Restore reads back.
            int[] triangles = Enumerable.Range(0, faces.Count).ToArray(), vertices = Enumerable.Range(0, points.Length).ToArray();
            Shuffle(triangles); Shuffle(vertices);
            double twiceArea = 0; var dtos = new IntrinsicTriangleDto[faces.Count];
            for (int i = 0; i < dtos.Length; i++) {
                int[] face = faces[triangles[i]]; P3 e0 = points[face[1]] - points[face[0]], tip = points[face[2]] - points[face[0]];
                double length = e0.Length, area2 = P3.Cross(e0, tip).Length;
                // Written as !(x > 0), the test also rejects NaN, so a zero or non-finite edge or
                // area fails the whole panel.
                if (!(length > 0) || !double.IsFinite(length) || !(area2 > 0) || !double.IsFinite(area2)) throw new ArgumentException("A panel contains a degenerate triangle.");
                twiceArea += area2;
                dtos[i] = new IntrinsicTriangleDto { A = vertices[face[0]], B = vertices[face[1]], C = vertices[face[2]], X1 = length, X2 = P3.Dot(e0, tip) / length, Y2 = area2 / length };
            }
            // The scale is the square root of the total area, so the sent panel has unit area.
            // Example: two triangles of area 2 give twiceArea 8 and scale sqrt(4)=2; after
            // dividing every coordinate by 2, the area becomes 1.
            double scale = Math.Sqrt(twiceArea / 2);
            if (!(scale > 0) || !double.IsFinite(scale)) throw new ArgumentException("Invalid panel area.");
            foreach (var tri in dtos) { tri.X1 /= scale; tri.X2 /= scale; tri.Y2 /= scale; }
            SolveRequest request = new() {
                RequestId = Guid.NewGuid().ToString("D"), VertexCount = points.Length, Triangles = dtos,
                GrainOrConstraints = new GrainConstraintDto { OriginVertex = vertices[a], AnchorVertex = vertices[b], LscmAnchorA = vertices[a], LscmAnchorB = vertices[b], IsExplicitGrainEdge = explicitGrain },
                Material = material == null ? new MaterialSpecDto { Poisson = poisson } : new MaterialSpecDto { Kind = "Orthotropic", Poisson = material.Poisson, WeftToWarpRatio = material.Weft / material.Warp, ShearToWarpRatio = material.Shear / material.Warp },
                Mode = preserve ? "PreserveBoundary" : "Free", Limits = new SolveLimitsDto { TimeoutMs = 60_000 }
            };
            return (request, vertices, scale);
        }
        /// <summary>
        /// Fisher–Yates shuffle: GetInt32(i + 1) draws j from 0 to i, so every permutation is
        /// equally likely.
        /// </summary>
        private static void Shuffle(int[] items) {
            for (int i = items.Length - 1; i > 0; i--) { int j = RandomNumberGenerator.GetInt32(i + 1); (items[i], items[j]) = (items[j], items[i]); }
        }
        private static double[,] Restore(SolveResponse result, SolveRequest request, int[] map, double scale, P3[] points, List<int[]> faces, bool preserve) {
            // Any mismatched id, non-success status, missing or non-finite number, or quadratic
            // count outside 0–1 raises ERR_INTERNAL. Uv must hold exactly two values per vertex.
            if (result.RequestId != request.RequestId || result.Status != "Succeeded" || !result.Converged || result.ErrorCode != null
                || result.Uv?.Length != 2 * map.Length || result.Uv.Any(value => !double.IsFinite(value))
                || result.Iterations is null or < 0 || !Finite(result.NormalizedEnergy) || !Finite(result.NormalizedGradientMaximum)
                || !Finite(result.NormalizedBoundaryMaximumError) || result.QuadraticSteps is null or < 0 or > 1
                || result.QuadraticResidualImprovements is null or < 0 or > 1) throw InvalidResponse();
            var restored = new double[map.Length, 2];
            for (int i = 0; i < map.Length; i++) {
                // Original vertex i was sent as map[i], so its pair sits at 2*map[i]. Example: if
                // vertex 0 was sent as 5, it reads Uv[10] and Uv[11]. Multiplying by the scale
                // restores model units and can overflow to infinity, which the next check catches.
                double x = result.Uv[2 * map[i]] * scale, y = result.Uv[2 * map[i] + 1] * scale;
                if (!double.IsFinite(x) || !double.IsFinite(y)) throw InvalidResponse();
                restored[i, 0] = x; restored[i, 1] = y;
            }
            var seam = preserve ? new Dictionary<long, int>() : null;
            foreach (int[] face in faces) {
                double x0 = restored[face[1], 0] - restored[face[0], 0], y0 = restored[face[1], 1] - restored[face[0], 1];
                double x1 = restored[face[2], 0] - restored[face[0], 0], y1 = restored[face[2], 1] - restored[face[0], 1];
                // The 2D cross product of the two edges is twice the signed area. It must be
                // strictly positive, so every triangle keeps the winding of its face; flipped or
                // collapsed triangles reject the result.
                double doubleArea = x0 * y1 - y0 * x1;
                if (!(doubleArea > 0) || !double.IsFinite(doubleArea)) throw InvalidResponse();
                // Counts how many faces produce each edge key. Keys seen once are checked below,
                // split into the high and low 32 bits as two vertex indices.
                if (seam != null) for (int k = 0; k < 3; k++) {
                    long key = PatternCore.EdgeKey(face[k], face[(k + 1) % 3]);
                    seam.TryGetValue(key, out int count); seam[key] = count + 1;
                }
            }
            if (seam != null) {
                // The tolerance is in normalized units: 1e-10, loosened to 2e-8 for panels over
                // 300 vertices.
                double baseTolerance = points.Length > 300 ? 2e-8 : 1e-10;
                foreach (var edge in seam) {
                    if (edge.Value != 1) continue;
                    int a = (int)(edge.Key >> 32), b = (int)edge.Key;
                    double realLength = (points[a] - points[b]).Length;
                    double dx = restored[a, 0] - restored[b, 0], dy = restored[a, 1] - restored[b, 1];
                    // The tolerance is also capped at 1e-6 of the edge's normalized length.
                    // Example: on a large panel with realLength 0.01 and scale 1, min(2e-8, 1e-8)
                    // = 1e-8.
                    double tolerance = Math.Min(baseTolerance, 1e-6 * realLength / scale);
                    // Compares the 2D and 3D lengths after normalizing, with 1e-6 relative slack
                    // on the tolerance; a NaN difference fails through the negation.
                    if (!(Math.Abs(PlanarLength(dx, dy) - realLength) / scale <= tolerance * 1.000001))
                        throw new RemoteMembraneException("ERR_NOT_CONVERGED", "The calculated contour did not preserve the required seam lengths.");
                }
            }
            return restored;
        }
        private static double PlanarLength(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);
        /// <summary>
        /// Also requires the value to be non-negative, so "Finite" here means present, finite and ≥
        /// 0.
        /// </summary>
        private static bool Finite(double? value) => value is { } number && double.IsFinite(number) && number >= 0;
        private static RemoteMembraneException InvalidResponse() => new("ERR_INTERNAL", "The test server returned an invalid membrane result.");
        /// <summary>
        /// Probes the server once per calculation and keeps the answer. A 5 s probe timeout, a
        /// network error or bad JSON records no support. Cancellation by the caller propagates
        /// instead.
        /// </summary>
        private static bool EnsureBatchSupport(RemoteCalculation calculation, CancellationToken stop) {
            if (calculation.BatchSupported is null) try {
                using var capability = CancellationTokenSource.CreateLinkedTokenSource(stop); capability.CancelAfter(TimeSpan.FromSeconds(5));
                using var reply = Client.GetAsync(new Uri(RemoteConnection.Endpoint, "v1/membrane/capabilities"), capability.Token).GetAwaiter().GetResult();
                using JsonDocument doc = JsonDocument.Parse(reply.Content.ReadAsByteArrayAsync(capability.Token).GetAwaiter().GetResult());
                // Batches need a success status and batchContractVersion 1. Delta results are a
                // separate flag and are only set by a successful probe.
                calculation.BatchSupported = reply.IsSuccessStatusCode && doc.RootElement.TryGetProperty("batchContractVersion", out var version) && version.GetInt32() == 1;
                calculation.BatchDeltaSupported = doc.RootElement.TryGetProperty("batchDeltaResults", out var delta) && delta.ValueKind == JsonValueKind.True;
            } catch (OperationCanceledException) when (!stop.IsCancellationRequested) { calculation.BatchSupported = false; } catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException) { calculation.BatchSupported = false; }
            return calculation.BatchSupported == true;
        }
        /// <summary>
        /// Returns null, meaning solve each piece singly, when: no calculation is active, the piece
        /// count is outside 2–16, the server lacks batch support, fewer than two panels remain, or
        /// the batch exceeds 1 MiB. A later Solve uses a batched panel only if it computes the same
        /// key, and only in this build order.
        /// </summary>
        internal static IDisposable BeginCalculationPieceBatch(CalculationJob job, CancellationToken stop) {
            RemoteCalculation calculation = RemoteCalculation.Active;
            if (calculation == null || job.Pieces.Length is < 2 or > 16) return null;
            if (!EnsureBatchSupport(calculation, stop)) return null;
            var panels = new List<BatchPanel>();
            var batchKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (CalculationPieceInput input in job.Pieces) {
                stop.ThrowIfCancellationRequested(); if (input.AlreadyMatchesMaterial) continue;
                LinkedPatternData data = input.Data;
                // With the Conformal method, pieces without a saved material are left out of the
                // batch.
                if (job.Recipe.Method == "Conformal" && input.SavedMaterial == null) continue;
                var faces = new List<int[]>(data.Triangles); MaterialSettings material = input.SavedMaterial;
                // A piece's saved material settings override the job recipe's thickness, Poisson
                // value and boundary mode.
                double thicknessMm = material?.ThicknessMm ?? job.Recipe.ThicknessMm, poisson = material?.Poisson ?? job.Recipe.Poisson;
                bool preserve = material?.PreserveBoundaries ?? job.Recipe.PreserveBoundaries;
                OrthotropicMaterial orthotropic = material?.IsOrthotropic == true ? new OrthotropicMaterial(material.YoungNPerM, material.WeftNPerM!.Value, material.ShearNPerM!.Value, material.Poisson) : null;
                double thickness = thicknessMm > 0 ? thicknessMm * job.MmScale : 0;
                // The thickness offset is computed on the whole parent mesh, then the piece's
                // vertices are picked through VertexSources. A non-positive thickness passes 0.
                P3[] offset = ThicknessOffset.Apply(input.ParentPoints, new List<int[]>(data.SourceFaces), thickness), points = new P3[data.VertexSources.Length];
                for (int i = 0; i < points.Length; i++) points[i] = offset[data.VertexSources[i]];
                int a = data.GrainStart, b = data.GrainEnd;
                // Saved grain endpoints are kept only for orthotropic material with both ends set;
                // otherwise reference anchors are chosen from the faces.
                if ((orthotropic == null || a < 0 || b < 0)) PatternCore.ChooseReferenceAnchors(faces, out a, out b);
                bool grain = orthotropic != null && data.GrainStart >= 0 && data.GrainEnd >= 0;
                string key = RemoteCalculation.Key(points, faces, poisson, orthotropic, a, b, grain, preserve);
                // Skips panels the calculation already holds and repeats within this batch; later
                // Solve calls with those keys find them in the cache.
                if (calculation.Contains(key) || !batchKeys.Add(key)) continue;
                (SolveRequest request, int[] map, double scale) = BuildRequest(points, faces, poisson, orthotropic, a, b, grain, preserve);
                panels.Add(new BatchPanel(key, request, map, scale));
            }
            if (panels.Count < 2) return null;
            var batch = new SolveBatchRequest { RequestId = Guid.NewGuid().ToString("D"), Panels = panels.Select(p => p.Request).ToArray() };
            byte[] wire = JsonSerializer.SerializeToUtf8Bytes(batch, MembraneWire.Json);
            return wire.Length > 1_048_576 ? null : new AutomaticBatchSession(batch, panels.ToArray(), wire, stop);
        }
        /// <summary>
        /// Batches plain pattern pieces with fixed settings: no orthotropic material, anchors
        /// chosen from the faces, no explicit grain, and boundaries preserved.
        /// </summary>
        internal static IDisposable BeginAutomaticBatch(P3[] source, PatternPiece[] pieces, double poisson, CancellationToken stop) {
            RemoteCalculation calculation = RemoteCalculation.Active;
            if (calculation == null || pieces.Length is < 2 or > 16) return null;
            if (!EnsureBatchSupport(calculation, stop)) return null;
            var panels = new List<BatchPanel>();
            var batchKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < pieces.Length; i++) {
                stop.ThrowIfCancellationRequested();
                PatternPiece piece = pieces[i];
                P3[] points = piece.Vertices.Select(v => source[v]).ToArray();
                List<int[]> faces = piece.Triangles.ToList();
                try {
                    PatternCore.ChooseReferenceAnchors(faces, out int origin, out int anchor);
                    string key = RemoteCalculation.Key(points, faces, poisson, null, origin, anchor, false, true);
                    if (calculation.Contains(key) || !batchKeys.Add(key)) continue;
                    (SolveRequest request, int[] map, double scale) = BuildRequest(points, faces, poisson, null, origin, anchor, false, true);
                    panels.Add(new BatchPanel(key, request, map, scale));
                } catch (ArgumentException ex) { throw new ArgumentException($"Piece {i + 1}: {ex.Message}", ex); }
            }
            if (panels.Count < 2) return null;
            var batch = new SolveBatchRequest { RequestId = Guid.NewGuid().ToString("D"), Panels = panels.Select(p => p.Request).ToArray() };
            byte[] wire = JsonSerializer.SerializeToUtf8Bytes(batch, MembraneWire.Json);
            return wire.Length > 1_048_576 ? null : new AutomaticBatchSession(batch, panels.ToArray(), wire, stop);
        }
        /// <summary>
        /// Posts the job with wait=1, then polls every 150 ms while it is queued or running, all
        /// within 270 s. If the job did not finish, the finally block asks the server to cancel it.
        /// </summary>
        private static async Task<SolveResponse> SendQueued(SolveRequest request, CancellationToken stop) {
            Uri root = RemoteConnection.Endpoint;
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(request, MembraneWire.Json);
            if (body.Length > 1_048_576) throw new RemoteMembraneException("ERR_PAYLOAD_TOO_LARGE", "Panel metric packet exceeds 1 MiB.");
            // Without a leading slash, the route resolves under the endpoint's path instead of
            // replacing it.
            string route = "/v1/membrane/jobs".TrimStart('/'), id = null;
            bool finished = false; using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
            limit.CancelAfter(TimeSpan.FromSeconds(270));
            try {
                try {
                    MembraneJobView job = await Exchange(root, route + "?wait=1", HttpMethod.Post, body, limit.Token).ConfigureAwait(false);
                    while (true) {
                        // The first reply fixes the job id; every later poll must return the same
                        // id.
                        ValidateJob(job, request, id); id = job.Id;
                        if (job.State is not ("queued" or "running")) break;
                        RemoteCalculation.NotifyQueue(job.Position);
                        await Task.Delay(150, limit.Token).ConfigureAwait(false);
                        job = await Exchange(root, route + "/" + id, HttpMethod.Get, null, limit.Token).ConfigureAwait(false);
                    }
                    // Set before the result checks, so a job that finished with a rejected result
                    // is not cancelled on the server.
                    finished = true; RemoteCalculation.NotifyQueue(0);
                    SolveResponse result = job.Result;
                    if (result is null || result.RequestId != request.RequestId || result.ProtocolVersion != request.ProtocolVersion) throw InvalidResponse();
                    if (job.State == "succeeded" && result.Status == "Succeeded") return result;
                    // These server codes map to message keys; any other code becomes a
                    // RemoteMembraneException.
                    if (result.ErrorCode == "ERR_TIMEOUT") throw new RemoteSeamException("auto.remote.timeout");
                    if (result.ErrorCode == "ERR_UNAUTHORIZED") throw new RemoteSeamException("auto.remote.license");
                    if (result.ErrorCode == "ERR_CANCELLED") throw new RemoteSeamException("calculation.interrupted");
                    throw new RemoteMembraneException(result.ErrorCode ?? "ERR_INTERNAL", "The server could not calculate this panel (" + (result.ErrorCode ?? "ERR_INTERNAL") + ").");
                } catch (OperationCanceledException) when (!stop.IsCancellationRequested) { throw new RemoteSeamException("auto.remote.timeout"); }
            } finally { RemoteCalculation.NotifyQueue(0); if (!finished) { string cancelRoute = id == null ? "v1/membrane/requests/" + request.RequestId : route + "/" + id; await CancelQueued(root, cancelRoute).ConfigureAwait(false); } }
        }

        /// <summary>
        /// Requires contract version 1, the same request id, and a 32-hex-digit id that stays the
        /// same once known. The state must be known, with position ≥ 1 while queued and 0
        /// otherwise.
        /// </summary>
        private static void ValidateJob(MembraneJobView job, SolveRequest request, string id) {
            if (job?.JobContractVersion != 1 || job.RequestId != request.RequestId || !Guid.TryParseExact(job.Id, "N", out _)
                || id != null && job.Id != id || job.State is not ("queued" or "running" or "succeeded" or "failed" or "cancelled")
                || job.Position < 0 || (job.State == "queued" ? job.Position < 1 : job.Position != 0)) throw InvalidResponse();
        }
        private static async Task<MembraneJobView> Exchange(Uri root, string route, HttpMethod method, byte[] body, CancellationToken stop) => await Exchange<MembraneJobView>(root, route, method, body, stop).ConfigureAwait(false);
        private static async Task WaitForUpdate(Uri root, CancellationToken stop) {
            while (true) {
                await Task.Delay(2000, stop).ConfigureAwait(false);
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                try {
                    using HttpResponseMessage reply = await Client.GetAsync(new Uri(root, "v1/membrane/capabilities"), deadline.Token).ConfigureAwait(false);
                    if (!reply.IsSuccessStatusCode) continue;
                    using JsonDocument doc = JsonDocument.Parse(await reply.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false));
                    if (!doc.RootElement.TryGetProperty("accepting", out var accepting) || accepting.GetBoolean()) return;
                } catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException) { } catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
            }
        }
        /// <summary>
        /// Best-effort DELETE with a bearer token. It uses its own 3 s limit because the caller's
        /// token may already be cancelled, swallows expected errors and ignores the reply.
        /// </summary>
        private static async Task CancelQueued(Uri root, string route) {
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try {
                using var request = new HttpRequestMessage(HttpMethod.Delete, new Uri(root, route));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await RemoteConnection.Authorize(stop.Token).ConfigureAwait(false));
                using var reply = await Client.SendAsync(request, stop.Token).ConfigureAwait(false);
            } catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or RemoteSeamException) { }
        }
        /// <summary>
        /// The shuffle map and scale go with each request so Restore can undo them.
        /// </summary>
        private sealed record BatchPanel(string Key, SolveRequest Request, int[] Map, double Scale);
        /// <summary>
        /// Submits lazily on the first Next and hands out results strictly in build order. consumed
        /// counts the results handed out and is sent as the acknowledgement.
        /// </summary>
        private sealed class AutomaticBatchSession : IDisposable {
            internal readonly Dictionary<string, BatchPanel> Entries;
            private readonly BatchPanel[] panels;
            private readonly SolveBatchRequest request;
            private readonly byte[] bytes;
            private readonly AutomaticBatchSession previous;
            private readonly CancellationTokenSource limit;
            private readonly Uri root = RemoteConnection.Endpoint;
            /// <summary>
            /// Read once when the session is built, from the calculation active at that moment.
            /// </summary>
            private readonly bool deltaResults = RemoteCalculation.Active?.BatchDeltaSupported == true;
            private MembraneBatchView view;
            private string expectedId;
            private bool ownsGate;
            private int consumed;
            /// <summary>
            /// One 310 s limit covers submission and every poll of the whole batch.
            /// </summary>
            internal AutomaticBatchSession(SolveBatchRequest request, BatchPanel[] panels, byte[] bytes, CancellationToken stop) {
                this.request = request; this.panels = panels; this.bytes = bytes;
                Entries = panels.ToDictionary(p => p.Key, StringComparer.Ordinal);
                limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
                limit.CancelAfter(TimeSpan.FromSeconds(310));
                previous = AutomaticBatch.Value; AutomaticBatch.Value = this;
            }
            internal SolveResponse Next(string key, CancellationToken stop) {
                stop.ThrowIfCancellationRequested();
                // Solve must request the batched panels in exactly the order they were built.
                if (consumed >= panels.Length || panels[consumed].Key != key) throw new InvalidOperationException("Automatic panel batch order changed.");
                string route = "/v1/membrane/batches".TrimStart('/');
                try {
                    if (view == null) {
                        // Blocks for the gate, then marks it owned so Dispose releases it even if
                        // the POST fails.
                        SolveGate.Wait(limit.Token); ownsGate = true;
                        RemoteCalculation calculation = RemoteCalculation.Active;
                        if (calculation != null) calculation.BatchSubmissions++;
                        view = Exchange<MembraneBatchView>(root, route + "?eager=1&wait=1", HttpMethod.Post, bytes, limit.Token).GetAwaiter().GetResult();
                    }
                    while (true) {
                        Validate(); RemoteCalculation.NotifyPanel(consumed + 1, panels.Length);
                        // Completed, sent in delta mode, counts every finished panel; otherwise
                        // Results holds them all. The loop ends once the panel at index consumed
                        // is available.
                        if ((view.Completed ?? view.Results.Length) > consumed) break;
                        // A finished or failed batch that lacks the next result fails with the
                        // batch error code.
                        if (view.State is not ("queued" or "running")) Fail(view.ErrorCode);
                        RemoteCalculation.NotifyQueue(view.Position);
                        // ack tells the server how many results were taken. In delta mode, Results
                        // starts at Offset instead of 0.
                        view = Exchange<MembraneBatchView>(root, route + "/" + view.Id + "?ack=" + consumed + (deltaResults ? "&delta=1" : ""), HttpMethod.Get, null, limit.Token).GetAwaiter().GetResult();
                    }
                    // Example: with Offset 3 and consumed 4, the panel is Results[1].
                    SolveResponse response = view.Results[consumed - (view.Offset ?? 0)];
                    consumed++;
                    RemoteCalculation current = RemoteCalculation.Active;
                    if (current != null) current.Requests++;
                    if (response.Status != "Succeeded") Fail(response.ErrorCode);
                    return response;
                } catch (OperationCanceledException) when (!stop.IsCancellationRequested) { throw new RemoteSeamException("auto.remote.timeout"); }
            }
            private void Validate() {
                // Offset and Completed must both be present or both absent. Offset may not pass
                // consumed, so the next needed result is still in the list. Results must hold
                // exactly completed − offset entries.
                int offset = view?.Offset ?? 0, completed = view?.Completed ?? view?.Results?.Length ?? 0;
                if (view?.BatchContractVersion != 1 || view.RequestId != request.RequestId || !Guid.TryParseExact(view.Id, "N", out _)
                    || expectedId != null && view.Id != expectedId || view.Total != panels.Length
                    || view.State is not ("queued" or "running" or "succeeded" or "failed" or "cancelled") || view.Position < 0
                    || (view.State == "queued" ? view.Position < 1 : view.Position != 0)
                    || view.Results == null || completed > panels.Length || completed < consumed || offset < 0 || offset > consumed
                    || view.Offset != null ^ view.Completed != null
                    || view.Results.Length != completed - offset || view.Acknowledged is < 0 || view.Acknowledged > completed) throw InvalidResponse();
                expectedId ??= view.Id;
                // Each result must carry the request id of the panel at the same batch position
                // and protocol version 1.0.
                for (int i = 0; i < view.Results.Length; i++) if (view.Results[i]?.RequestId != panels[i + offset].Request.RequestId || view.Results[i].ProtocolVersion != "1.0") throw InvalidResponse();
            }
            /// <summary>
            /// Maps the same codes as the single-job path, plus ERR_RATE_LIMITED as busy.
            /// </summary>
            private static void Fail(string code) {
                if (code == "ERR_TIMEOUT") throw new RemoteSeamException("auto.remote.timeout");
                if (code == "ERR_UNAUTHORIZED") throw new RemoteSeamException("auto.remote.license");
                if (code == "ERR_RATE_LIMITED") throw new RemoteSeamException("auto.remote.busy");
                if (code == "ERR_CANCELLED") throw new RemoteSeamException("calculation.interrupted");
                throw new RemoteMembraneException(code ?? "ERR_INTERNAL", "The server could not calculate this panel (" + (code ?? "ERR_INTERNAL") + ").");
            }
            /// <summary>
            /// Restores the previous session first. If this session submitted, or tried to, and
            /// some results were never taken, it asks the server to cancel; it then releases the
            /// gate and the 310 s limit. If the POST never returned a view, the cancel uses the
            /// batch request id.
            /// </summary>
            public void Dispose() {
                AutomaticBatch.Value = previous;
                try { if (ownsGate && consumed < panels.Length) { string route = view == null ? "v1/membrane/requests/" + request.RequestId : "/v1/membrane/batches".TrimStart('/') + "/" + view.Id; CancelQueued(root, route).GetAwaiter().GetResult(); } }
                finally { if (ownsGate) SolveGate.Release(); limit.Dispose(); }
            }
        }
    }
}
