/*
 * Finds the resting shape of a pressurized membrane. The constructor checks the cloth triangles,
 * the anchors and the closed pressure surface, then converts everything to dimensionless units:
 * lengths are divided by the square root of the total rest area and stiffness by the largest
 * Young's modulus. Evaluate sums a Saint Venant–Kirchhoff membrane energy, subtracts pressure
 * times enclosed volume, and returns the gradient over the free coordinates. Solve minimizes that
 * energy with limited-memory BFGS and a backtracking line search. It then converts the result back
 * to millimetres, joules, newtons and litres and adds principal-strain statistics.
 */
namespace CynoVel;

public sealed class InflationCore {
  internal const double MaximumPressurePa = 10000;
  internal const int MaximumVertices = 25000;
  private readonly P3[] template;
  private readonly InflationFacet[] facets;
  private readonly int[][] pressureFaces;
  /// <summary>
  /// Holds the flattened index vertex*3+axis of each coordinate of a non-fixed vertex. The solver's
  /// unknown vector x follows this order, so index 8 is vertex 2, Z.
  /// </summary>
  private readonly int[] free;
  private readonly double scaleMm, referenceYoung, pressure, initialVolume;
  private readonly P3 origin;
  public InflationCore(P3[] pointsMm, InflationFacet[] cloth,
                       int[][] closedPressureFaces, bool[] fixedVertices,
                       double pressurePa) {
    if (pointsMm == null || pointsMm.Length < 4 ||
        pointsMm.Length > MaximumVertices ||
        fixedVertices?.Length != pointsMm.Length || cloth == null ||
        cloth.Length == 0 || double.IsNaN(pressurePa) ||
        double.IsInfinity(pressurePa) || pressurePa < 0 ||
        pressurePa > MaximumPressurePa) {
      throw new ArgumentException("Invalid inflation input or pressure");
    }
    if (pointsMm.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                          !double.IsFinite(p.Z))) {
      throw new ArgumentException("Nonfinite inflation coordinates");
    }
    foreach (var f in cloth) {
      if (new[] { f.A, f.B, f.C }.Any(i => i < 0 || i >= pointsMm.Length) ||
          f.A == f.B || f.B == f.C || f.A == f.C || !(f.X1 > 0) || !(f.Y2 > 0) ||
          !(f.YoungNPerM > 0) || !(f.Poisson > -.99) ||
          !(f.Poisson < .5) || !double.IsFinite(f.X1 + f.X2 + f.Y2 + f.YoungNPerM))
        throw new ArgumentException("Invalid rest triangle or membrane material");
    }
    // At least three anchors are needed to pin rigid motion, and at least one vertex must stay
    // free.
    if (fixedVertices.Count(v => v) < 3 || fixedVertices.All(v => v))
      throw new ArgumentException("Anchored boundaries and free membrane vertices are required");
    var anchors = Enumerable.Range(0, pointsMm.Length).Where(i => fixedVertices[i]).ToArray();
    var b0 = pointsMm[anchors[1]] - pointsMm[anchors[0]];
    // Each anchor is tested against the line through the first two anchors. If those two coincide,
    // b0 is zero and the input is rejected.
    if (!anchors.Any(i => P3.Cross(b0, pointsMm[i] - pointsMm[anchors[0]]).Length > 1e-8))
      throw new ArgumentException("Anchor points must not be collinear");
    // For each undirected edge this counts its uses and sums +1 or -1 by direction. A closed,
    // consistently oriented surface gives Count 2 and Orientation 0 on every edge, because one
    // face runs a→b and its neighbour runs b→a.
    var edgeUse = new Dictionary<long, (int Count, int Orientation)>();
    pressureFaces = closedPressureFaces.Select(f => (int[])f.Clone()).ToArray();
    foreach (var f in pressureFaces) {
      if (f.Length != 3 || f.Distinct().Count() != 3 ||
          f.Any(i => i < 0 || i >= pointsMm.Length))
        throw new ArgumentException("Invalid pressure-domain face");
      for (int c = 0; c < 3; c++) {
        int a = f[c], b = f[(c + 1) % 3];
        var key = PatternCore.EdgeKey(a, b);
        edgeUse.TryGetValue(key, out var use);
        edgeUse[key] = (use.Count + 1, use.Orientation + (a < b ? 1 : -1));
      }
    }
    if (edgeUse.Count == 0 || edgeUse.Values.Any(v => v.Count != 2 || v.Orientation != 0))
      throw new ArgumentException("Pressure domain must be closed and consistently oriented");
    // The scale is the square root of the total rest area. Two triangles with X1=100 and Y2=50
    // give 5000 mm², so scaleMm is about 70.7.
    scaleMm = Math.Sqrt(cloth.Sum(f => f.X1 * f.Y2 * .5));
    referenceYoung = cloth.Max(f => f.YoungNPerM);
    origin = pointsMm[0];
    template = pointsMm.Select(p => (p - origin) * (1 / scaleMm)).ToArray();
    facets = cloth.Select(f => f with { X1 = f.X1 / scaleMm,
      X2 = f.X2 / scaleMm, Y2 = f.Y2 / scaleMm }).ToArray();
    free = Enumerable.Range(0, pointsMm.Length * 3).Where(i => !fixedVertices[i / 3]).ToArray();
    // Converts pressure to dimensionless form as pressure times length in metres over stiffness in
    // N/m. For example, 1000 Pa with a 100 mm scale and 1000 N/m gives 0.1.
    pressure = pressurePa * (scaleMm * .001) / referenceYoung;
    initialVolume = Volume(template);
    if (!(initialVolume > 1e-10))
      throw new ArgumentException("Pressure domain must have positive outward volume");
  }
  /// <summary>
  /// Uses the divergence theorem, summing signed tetrahedra against the origin. For a closed
  /// surface the result does not depend on where the origin lies.
  /// </summary>
  private double Volume(P3[] q) => pressureFaces.Sum(f =>
    P3.Dot(q[f[0]], P3.Cross(q[f[1]], q[f[2]])) / 6);
  private static double Dot(double[] a, double[] b) {
    double s = 0; for (int i = 0; i < a.Length; i++) s += a[i] * b[i]; return s;
  }
  private static double Maximum(double[] a) =>
    a.Length == 0 ? 0 : a.Max(v => Math.Abs(v));
  private static double Coordinate(P3 p, int axis) =>
    axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
  /// <summary>
  /// Fixed vertices keep their template positions; only free coordinates are overwritten from x.
  /// </summary>
  private P3[] Unpack(double[] x) {
    var p = (P3[])template.Clone();
    for (int i = 0; i < x.Length; i++) {
      int v = free[i] / 3;
      if (free[i] % 3 == 0) p[v].X = x[i];
      else if (free[i] % 3 == 1) p[v].Y = x[i];
      else p[v].Z = x[i];
    }
    return p;
  }
  private sealed record Evaluation(double Value, double[] Gradient, double Volume);
  /// <summary>
  /// Returns infinite energy with an empty gradient for any degenerate triangle or collapsed
  /// volume, so the line search rejects such trial steps. The out array holds the full per-vertex
  /// gradient.
  /// </summary>
  private Evaluation Evaluate(P3[] q, out P3[] g) {
    g = new P3[q.Length]; double e = 0;
    foreach (var f in facets) {
      // The rest triangle is A at the origin, B at (X1,0) and C at (X2,Y2). sx and sy are the
      // columns of the deformation gradient.
      var sx = (q[f.B] - q[f.A]) * (1 / f.X1);
      var sy = (q[f.C] - q[f.A] - sx * f.X2) * (1 / f.Y2);
      if (!(P3.Cross(sx, sy).Length > 1e-7))
        return new Evaluation(double.PositiveInfinity, Array.Empty<double>(), 0);
      double xx = (P3.Dot(sx, sx) - 1) * .5, yy = (P3.Dot(sy, sy) - 1) * .5;
      double xy = P3.Dot(sx, sy) * .5, tr = xx + yy;
      double young = f.YoungNPerM / referenceYoung;
      double mu = young / (2 * (1 + f.Poisson));
      // Uses the plane-stress Lamé constant, so a zero Poisson ratio removes the trace term.
      double la = young * f.Poisson / (1 - f.Poisson * f.Poisson);
      double area = f.X1 * f.Y2 * .5;
      e += area * (mu * (xx * xx + 2 * xy * xy + yy * yy) + la * .5 * tr * tr);
      var rowX = sx * (2 * mu * xx + la * tr) + sy * (2 * mu * xy);
      var rowY = sx * (2 * mu * xy) + sy * (2 * mu * yy + la * tr);
      // gx and gy are the energy derivatives with respect to B and C. A receives their negative
      // sum because the energy does not change under translation.
      var gx = (rowX * (1 / f.X1) - rowY * (f.X2 / (f.X1 * f.Y2))) * area;
      var gy = rowY * (area / f.Y2);
      g[f.B] += gx; g[f.C] += gy; g[f.A] = g[f.A] - gx - gy;
    }
    double volume = Volume(q);
    // Rejects states whose volume falls to 2% of the initial volume or less, which keeps the
    // pressure term from driving the surface through itself.
    if (!(volume > initialVolume * .02))
      return new Evaluation(double.PositiveInfinity, Array.Empty<double>(), volume);
    e -= pressure * volume;
    foreach (var f in pressureFaces) {
      // The derivative of q0·(q1×q2)/6 with respect to each corner is the cross product of the
      // other two, scaled by pressure.
      g[f[0]] -= P3.Cross(q[f[1]], q[f[2]]) * (pressure / 6);
      g[f[1]] -= P3.Cross(q[f[2]], q[f[0]]) * (pressure / 6);
      g[f[2]] -= P3.Cross(q[f[0]], q[f[1]]) * (pressure / 6);
    } var gradient = g;
    return new Evaluation(e, free.Select(i => Coordinate(gradient[i / 3], i % 3)).ToArray(), volume);
  }
  public (double EnergyJ, P3[] ForcesN, double VolumeL)
    EvaluatePhysical(P3[] positionsMm) {
    // Energy is scaled by E·m² to joules, gradients by E·m to newtons, and volume by m³·1000 to
    // litres.
    var result = Evaluate(positionsMm.Select(p => (p - origin) * (1 / scaleMm)).ToArray(), out var g);
    double m = scaleMm * .001;
    return (result.Value * referenceYoung * m * m,
      g.Select(v => v * (referenceYoung * m)).ToArray(), result.Volume * m * m * m * 1000);
  }
  private sealed record Pair(double[] S, double[] Y, double Rho);
  public InflationResult Solve(int maxIterations = 2500,
      double gradientTolerance = 1e-6, CancellationToken cancellation = default,
      Action<int,double> progress = null, P3[] startingPointsMm = null) {
    if (maxIterations < 1 || maxIterations > 10000 ||
        double.IsNaN(gradientTolerance) || double.IsInfinity(gradientTolerance) ||
        gradientTolerance <= 0) throw new ArgumentException(
      "Invalid inflation iteration limit or tolerance");
    if (startingPointsMm != null && startingPointsMm.Length != template.Length)
      throw new ArgumentException("Inflation start must match the calculation mesh");
    // Fixed vertices of a supplied start are ignored, because Unpack takes them from the template.
    var start = startingPointsMm == null ? template :
      startingPointsMm.Select(p => (p - origin) * (1 / scaleMm)).ToArray();
    double[] x = free.Select(i => Coordinate(start[i / 3], i % 3)).ToArray();
    var current = Evaluate(Unpack(x), out var unusedGradient);
    if (!double.IsFinite(current.Value))
      throw new ArgumentException("Invalid initial inflation state");
    var history = new List<Pair>();
    int iterations = 0; string reason = "IterationLimit";
    for (; iterations < maxIterations; iterations++) {
      cancellation.ThrowIfCancellationRequested();
      if (Maximum(current.Gradient) <= gradientTolerance) {
        reason = "ForceResidual";
        break;
      }
      if (iterations % 25 == 0)
        progress?.Invoke(iterations, Maximum(current.Gradient) * referenceYoung * scaleMm * .001);
      var direction = (double[])current.Gradient.Clone();
      var alpha = new double[history.Count];
      // Standard L-BFGS two-loop recursion applies the inverse-Hessian estimate to the gradient,
      // using up to 24 stored pairs.
      for (int i = history.Count - 1; i >= 0; i--) {
        alpha[i] = history[i].Rho * Dot(history[i].S, direction);
        for (int j = 0; j < direction.Length; j++)
          direction[j] -= alpha[i] * history[i].Y[j];
      }
      // Scales the initial Hessian by s·y/y·y from the newest pair, or by 1 when no history
      // exists.
      double h0 = history.Count == 0 ? 1 :
        Dot(history[^1].S, history[^1].Y) /
        Dot(history[^1].Y, history[^1].Y);
      for (int i = 0; i < direction.Length; i++) direction[i] *= h0;
      for (int i = 0; i < history.Count; i++) {
        double beta = history[i].Rho * Dot(history[i].Y, direction);
        for (int j = 0; j < direction.Length; j++)
          direction[j] += history[i].S[j] * (alpha[i] - beta);
      }
      for (int i = 0; i < direction.Length; i++) direction[i] = -direction[i];
      // If the quasi-Newton direction is not downhill, the history is dropped and steepest descent
      // is used instead.
      if (!(Dot(current.Gradient, direction) < 0)) {
        history.Clear();
        for (int i = 0; i < direction.Length; i++) direction[i] = -current.Gradient[i];
      }
      bool Search(out double[] nextX, out Evaluation next) {
        double slope = Dot(current.Gradient, direction);
        double step = 1;
        for (int i = 0; i < 40; i++) {
          cancellation.ThrowIfCancellationRequested();
          var trial = new double[x.Length];
          for (int j = 0; j < x.Length; j++) trial[j] = x[j] + step * direction[j];
          var e = Evaluate(Unpack(trial), out var unusedGradients);
          // Accepts the Armijo sufficient-decrease condition with constant 1e-4. It also accepts a
          // step that leaves energy essentially unchanged while cutting the squared gradient norm
          // by at least 1%, which lets the solver continue on flat energy. Step halving stops
          // after 40 tries, near 1e-12.
          if (double.IsFinite(e.Value) && (e.Value <= current.Value + 1e-4 * step * slope ||
              (e.Value <= current.Value + 1e-15 && Dot(e.Gradient, e.Gradient) <
               .99 * Dot(current.Gradient, current.Gradient)))) {
            nextX = trial; next = e; return true;
          }
          step *= .5;
        }
        nextX = null; next = null; return false;
      }
      // A failed search is retried once along steepest descent with cleared history before the
      // solver stops with the reason LineSearch.
      if (!Search(out var nextX, out var next)) {
        history.Clear();
        for (int i = 0; i < direction.Length; i++) direction[i] = -current.Gradient[i];
        if (!Search(out nextX, out next)) { reason = "LineSearch"; break; }
      }
      var s = new double[x.Length]; var y = new double[x.Length];
      for (int i = 0; i < x.Length; i++) {
        s[i] = nextX[i] - x[i]; y[i] = next.Gradient[i] - current.Gradient[i];
      }
      double curvature = Dot(s, y);
      // Only pairs with positive curvature are stored, which keeps the inverse-Hessian estimate
      // positive definite. The oldest pair is dropped at 24.
      if (curvature > 1e-22) {
        if (history.Count == 24) history.RemoveAt(0);
        history.Add(new Pair(s, y, 1 / curvature));
      }
      x = nextX; current = next;
    }
    var q = Unpack(x);
    double minS = double.PositiveInfinity, maxS = double.NegativeInfinity,
      overstretch = 0, area = 0;
    foreach (var f in facets) {
      var sx = (q[f.B] - q[f.A]) * (1 / f.X1);
      var sy = (q[f.C] - q[f.A] - sx * f.X2) * (1 / f.Y2);
      double gxx = P3.Dot(sx, sx), gxy = P3.Dot(sx, sy), gyy = P3.Dot(sy, sy);
      // The square roots of the eigenvalues of the 2×2 metric are the principal stretches. With
      // gxx=1.21, gyy=1 and gxy=0, root is 0.21, giving strains 0 and 0.1.
      double root = Math.Sqrt((gxx - gyy) * (gxx - gyy) + 4 * gxy * gxy);
      double small = Math.Sqrt(Math.Max(0, (gxx + gyy - root) * .5)) - 1;
      double large = Math.Sqrt(Math.Max(0, (gxx + gyy + root) * .5)) - 1;
      minS = Math.Min(minS, small); maxS = Math.Max(maxS, large);
      double triangleArea = f.X1 * f.Y2 * .5; area += triangleArea;
      // Adds up the rest area of triangles whose smaller principal stretch is below 0.995; it is
      // reported as a fraction of the total rest area.
      if (small < -.005) overstretch += triangleArea;
    }
    double m = scaleMm * .001;
    double residual = Maximum(current.Gradient);
    // Convergence is judged again from the final residual, so a run that meets the tolerance is
    // reported as ForceResidual even if the loop stopped for another reason.
    var converged = residual <= gradientTolerance; cancellation.ThrowIfCancellationRequested();
    return new InflationResult(q.Select(p => origin + p * scaleMm).ToArray(),
      converged, iterations, current.Value * referenceYoung * m * m,
      current.Volume * m * m * m * 1000, residual * referenceYoung * m,
      gradientTolerance * referenceYoung * m, minS, maxS, overstretch / area,
      converged ? "ForceResidual" : reason);
  }
}
