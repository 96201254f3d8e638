/*
 * Starts the licence server project as a child process and shares it through an xUnit collection
 * fixture. The remote tests use it to check the licence, billing and membrane clients. Each test
 * points the plug-in's RemoteEndpoint setting at the server, at a closed port or at nothing,
 * through a disposable that clears the setting again. The spring theory runs the commands end to
 * end and checks the document is left as it was. The other tests call RemoteCalculation's cache
 * and queue observers directly. They also call RemoteMembrane's request builder and, through
 * reflection, its private result check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CynoVel;
using CynoVel.Contracts;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace CynoVel.Tests;

/// <summary>The stand-in licence server (stubs/LicenseServer), run with `dotnet run` on a free loopback port.</summary>
public sealed class LicenseServer : IDisposable
{
    readonly Process process;
    internal string Url { get; }

    public LicenseServer()
    {
        // Walks up from the test binaries until a directory holds the server project.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/LicenseServer/LicenseServer.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        // A free loopback port is chosen before launch and passed to the server as its only
        // argument.
        int port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        // Standard output is redirected so the constructor can wait for the server's startup line.
        process = Process.Start(new ProcessStartInfo("dotnet", ["run", "--project", Path.Combine(dir, "stubs/LicenseServer"), "--", port.ToString()]) { RedirectStandardOutput = true })!;
        // Reads lines until one contains "listening"; the result is false if output ends before
        // that line appears.
        var ready = Task.Run(() => { string? line; while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { } return line != null; });
        // Three minutes leaves room for dotnet run to build the project on first use.
        if (!ready.Wait(TimeSpan.FromMinutes(3)) || !ready.Result) throw new InvalidOperationException("The licence server stand-in did not start.");
    }

    internal static int FreePort()
    {
        // Binding port 0 lets the system choose a free port, which is read back and then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        return port;
    }

    /// <summary>Points the plug-in setting RemoteEndpoint at url until disposed.</summary>
    internal static IDisposable Endpoint(string url) => new Setting(url);

    /// <summary>
    /// Kill(true) ends the whole process tree, including the server started under dotnet run.
    /// </summary>
    public void Dispose() { process.Kill(true); process.Dispose(); }

    sealed class Setting : IDisposable
    {
        /// <summary>
        /// Needs the plug-in loaded, which is why tests touch Host.PlugIn before calling this.
        /// </summary>
        internal Setting(string url) => LabPlugin.Instance!.Settings.SetString("RemoteEndpoint", url);
        public void Dispose() => LabPlugin.Instance!.Settings.SetString("RemoteEndpoint", "");
    }
}

/// <summary>
/// Every class in this collection receives the same single server instance, and xUnit runs the
/// collection's tests one at a time, so the shared endpoint setting is never changed concurrently.
/// </summary>
[CollectionDefinition("LicenseServer")]
public class LicenseServerCollection : ICollectionFixture<LicenseServer> { }

/// <summary>Licence, billing and the remote membrane client against the stand-in server.</summary>
[Collection("LicenseServer")]
public class RemoteTests(LicenseServer server)
{
    /// <summary>
    /// Runs the task synchronously and accepts RemoteSeamException or any type derived from it.
    /// </summary>
    static string Reason(Func<Task> run) => Assert.ThrowsAny<RemoteSeamException>(() => run().GetAwaiter().GetResult()).Reason;

    [Fact]
    public void ServerRefusesEveryKeyAndReportsUnpaid()
    {
        // Loads the plug-in so that LabPlugin.Instance exists before the endpoint is set.
        _ = Host.PlugIn;
        using var _e = LicenseServer.Endpoint(server.Url);
        Assert.Equal("auto.remote.license", Reason(() => RemoteConnection.InstallLicense("ANY-KEY-1234", default)));
        // A refused install leaves no stored key and the connection unconfigured.
        Assert.Equal("", RemoteConnection.LicenseKey);
        Assert.False(RemoteConnection.Configured);
        Assert.Equal("auto.remote.license", Reason(() => RemoteConnection.Authorize(default)));
        // Billing calls still work without a licence: the status reads unpaid, and the checkout
        // URL points at the server.
        Assert.Equal("unpaid", RemoteBillingClient.GetStatusAsync(default).GetAwaiter().GetResult().Status);
        var checkout = RemoteBillingClient.CreateSubscriptionCheckoutAsync("user@example.com", default).GetAwaiter().GetResult();
        Assert.StartsWith(server.Url, checkout.CheckoutUrl);
        using var http = new HttpClient();
        // An unfinished checkout converts to the pending state with no key.
        var conversion = RemoteBillingClient.ConvertCheckoutAsync(checkout.SessionId, checkout.PollToken, http, default).GetAwaiter().GetResult();
        Assert.Equal("pending", conversion.State);
        Assert.Null(conversion.Key);
        // The portal manages a licence, so it is refused before anything opens.
        Assert.Equal("auto.remote.license", Reason(() => RemoteBillingClient.OpenBillingPortalAsync(default)));
    }

    [Fact]
    public void UnreachableEndpointIsUnavailable()
    {
        _ = Host.PlugIn;
        // A port freshly freed by FreePort has nothing listening on it, so the connection fails.
        using var _e = LicenseServer.Endpoint($"http://127.0.0.1:{LicenseServer.FreePort()}/");
        Assert.Equal("auto.remote.unavailable", Reason(() => RemoteConnection.Authorize(default)));
        Assert.Equal("auto.remote.unavailable", Reason(() => RemoteBillingClient.GetStatusAsync(default)));
    }

    [Theory]
    [InlineData("server", "auto.remote.license")]
    [InlineData("", "auto.remote.unavailable")]
    [InlineData("closed", "auto.remote.unavailable")]
    public void SpringEndsAtTheRefusalAndLeavesTheDocument(string endpoint, string reason)
    {
        using var doc = Host.NewDocument();
        doc.ModelUnitSystem = UnitSystem.Millimeters;
        var source = PanelTests.AddSource(doc, "panel");
        Host.Run(doc, $"OPLFlatten Method=Conformal _SelID {source} _Enter");
        Host.Run(doc, "OPLMaterial _SelLast _Enter");
        var before = new CalculationSnapshot(doc);
        // "server" uses the fixture, "closed" a free port with nothing listening, and any other
        // value an empty endpoint.
        using var _e = LicenseServer.Endpoint(endpoint switch { "server" => server.Url, "closed" => $"http://127.0.0.1:{LicenseServer.FreePort()}/", _ => "" });
        var output = Host.Run(doc, "OPLSpring _Material=Saved _SelLast _Enter");
        Assert.Contains(reason, output);
        // The snapshot taken before the spring run must still match the document.
        before.Validate(doc);
    }

    [Fact]
    public void CalculationCacheKeysCopiesAndObservers()
    {
        P3[] points = [new(0, 0, 0), new(2, 0, 0), new(0, 2, 0), new(2, 2, 1)];
        List<int[]> faces = [[0, 1, 2], [1, 3, 2]];
        string key = RemoteCalculation.Key(points, faces, 0.3, null, 0, 1, false, true);
        // The key depends on the values passed, not on the array instances; fresh copies with
        // equal contents give the same key.
        Assert.Equal(key, RemoteCalculation.Key([.. points], [[0, 1, 2], [1, 3, 2]], 0.3, null, 0, 1, false, true));
        // Each variant changes one input: the value 0.3, the material, the swapped 0 and 1
        // arguments, the last flag, or the order of a triangle's indices. The reordered triangle
        // [2, 1, 3] is a rotation of [1, 3, 2], yet it still changes the key.
        foreach (var other in new[] {
            RemoteCalculation.Key(points, faces, 0.31, null, 0, 1, false, true),
            RemoteCalculation.Key(points, faces, 0.3, new OrthotropicMaterial(1, 1, 1, 0.3), 0, 1, false, true),
            RemoteCalculation.Key(points, faces, 0.3, null, 1, 0, false, true),
            RemoteCalculation.Key(points, faces, 0.3, null, 0, 1, false, false),
            RemoteCalculation.Key(points, [[0, 1, 2], [2, 1, 3]], 0.3, null, 0, 1, false, true) })
            Assert.NotEqual(key, other);
        var queue = new List<int>();
        using (var outer = new RemoteCalculation(default))
        {
            var cached = new RemoteMembraneResult(new double[,] { { 0, 0 }, { 2, 0 }, { 0, 2 }, { 2, 2 } }, 0.1, 0, 0, 3, false, false);
            outer.Save(key, cached);
            // Changing the caller's array after Save leaves the stored result untouched, since the
            // solve below still reads 0.
            cached.UV[0, 0] = 9;
            // Solve answers from the calculation's cache without reaching a server; its caller aligns the copy in place.
            var solved = RemoteMembrane.Solve(points, faces, 0.3, null, 0, 1, false, true);
            // Solve answered from the active calculation's cache; nothing was sent to a server.
            Assert.Equal(0, solved.UV[0, 0]);
            solved.UV[1, 0] = 7;
            // The result handed out by Solve is separate from the cache, so writing 7 into it
            // leaves the stored 2.
            Assert.True(outer.TryGet(key, out var again) && again.UV[1, 0] == 2);
            // A nested calculation becomes Active with an empty cache, and on dispose the outer
            // one is Active again.
            using (new RemoteCalculation(default)) Assert.False(RemoteCalculation.Active!.Contains(key));
            Assert.Same(outer, RemoteCalculation.Active);
            using (RemoteCalculation.ObserveQueue(queue.Add))
            {
                // The inner observer replaces the outer one while it lives, so 5 reaches only the
                // -99 handler.
                using (RemoteCalculation.ObserveQueue(_ => queue.Add(-99))) RemoteCalculation.NotifyQueue(5);
                RemoteCalculation.NotifyQueue(3);
            }
            // With both observers disposed, this notification reaches no one.
            RemoteCalculation.NotifyQueue(1);
        }
        Assert.Null(RemoteCalculation.Active);
        // Only -99 from the first notice and 3 from the second reached the list.
        Assert.Equal(new[] { -99, 3 }, queue);
    }

    /// <summary>
    /// Restore is private and static, so the test calls it through reflection.
    /// </summary>
    static readonly MethodInfo Restore = typeof(RemoteMembrane).GetMethod("Restore", BindingFlags.NonPublic | BindingFlags.Static)!;

    [Fact]
    public void MembraneRequestIsShuffledAtUnitAreaAndResultsAreChecked()
    {
        // A flat 3 x 2 rectangle: the exact answer is the rectangle itself.
        P3[] points = [new(0, 0, 0), new(3, 0, 0), new(0, 2, 0), new(3, 2, 0)];
        List<int[]> faces = [[0, 1, 2], [1, 3, 2]];
        var (request, map, scale) = RemoteMembrane.BuildRequest(points, faces, 0.3, null, 0, 1, false, true);
        // The rectangle's area is 3 x 2 = 6, and dividing lengths by sqrt(6) brings it to unit
        // area.
        Assert.Equal(Math.Sqrt(6), scale, 12);
        // Each triangle is given in its own plane, with area X1 * Y2 / 2. The two halves of 3 / 6
        // = 0.5 each sum to 1.
        Assert.Equal(1, request.Triangles.Sum(t => t.X1 * t.Y2 / 2), 12);
        // The map is a permutation of the four vertex indices, so the request's vertex order is
        // shuffled.
        Assert.Equal(new[] { 0, 1, 2, 3 }, map.Order());
        Assert.Contains(request.Triangles, t => new[] { t.A, t.B, t.C }.SequenceEqual(new[] { map[0], map[1], map[2] }));
        // The origin and anchor vertices are the 0 and 1 arguments taken through the map. A null
        // material is sent as isotropic.
        Assert.Equal((map[0], map[1], "PreserveBoundary", "Isotropic"), (request.GrainOrConstraints.OriginVertex, request.GrainOrConstraints.AnchorVertex, request.Mode, request.Material.Kind));
        // The ratio is 500 / 1000 = 0.5 for this orthotropic material.
        Assert.Equal(0.5, RemoteMembrane.BuildRequest(points, faces, 0.3, new OrthotropicMaterial(1000, 500, 50, 0.2), 0, 1, true, false).Request.Material.WeftToWarpRatio);
        // Two points are too few for the faces, and a triangle whose three points lie on one line
        // has no area; both are refused.
        Assert.Throws<ArgumentException>(() => RemoteMembrane.BuildRequest(points[..2], faces, 0.3, null, 0, 1, false, true));
        Assert.Throws<ArgumentException>(() => RemoteMembrane.BuildRequest([points[0], points[1], new(6, 0, 0)], [[0, 1, 2]], 0.3, null, 0, 1, false, true));

        SolveResponse Answer(Action<double[]>? change = null)
        {
            var uv = new double[8];
            // Writes the exact answer in the shuffled order and in scaled units, dividing each
            // coordinate by sqrt(6).
            for (int i = 0; i < 4; i++) { uv[2 * map[i]] = points[i].X / scale; uv[2 * map[i] + 1] = points[i].Y / scale; }
            change?.Invoke(uv);
            return new SolveResponse { ProtocolVersion = "1.0", RequestId = request.RequestId, Status = "Succeeded", Converged = true, Uv = uv, Iterations = 4, NormalizedEnergy = 0, NormalizedGradientMaximum = 0, NormalizedBoundaryMaximumError = 0, QuadraticSteps = 1, QuadraticResidualImprovements = 0 };
        }
        string? Check(SolveResponse answer, out double[,]? uv)
        {
            uv = null;
            // Restore's exceptions arrive wrapped by reflection, so the check unwraps the inner
            // membrane exception and returns its message.
            try { uv = (double[,])Restore.Invoke(null, [answer, request, map, scale, points, faces, true])!; return null; }
            catch (TargetInvocationException e) { return ((RemoteMembraneException)e.InnerException!).Message; }
        }
        Assert.Null(Check(Answer(), out var restored));
        // Restored coordinates are back in the original order and scale: vertex 1 lies at u = 3
        // and vertex 3 at v = 2.
        Assert.Equal(3, restored![1, 0], 9);
        Assert.Equal(2, restored[3, 1], 9);
        var wrongRequest = Answer(); wrongRequest.RequestId = Guid.NewGuid().ToString("D");
        var noMetric = Answer(); noMetric.NormalizedEnergy = null;
        const string invalid = "The test server returned an invalid membrane result.";
        Assert.Equal(invalid, Check(wrongRequest, out _));
        Assert.Equal(invalid, Check(noMetric, out _));
        // Negating vertex 2's v mirrors a triangle across the axis and flips its orientation.
        Assert.Equal(invalid, Check(Answer(uv => uv[2 * map[2] + 1] = -uv[2 * map[2] + 1]), out _));
        // A NaN coordinate is refused.
        Assert.Equal(invalid, Check(Answer(uv => uv[0] = double.NaN), out _));
        // Stretched by 1 %, the seams no longer keep their 3D lengths.
        Assert.Contains("seam lengths", Check(Answer(uv => { for (int i = 0; i < 8; i += 2) uv[i] *= 1.01; }), out _));
    }
}
