namespace CynoVel.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Wire format of the membrane service: camelCase names, absent values left out.
/// </summary>
internal static class MembraneWire
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
}

/// <summary>
/// A failure the membrane service reported, or a result that failed the client's checks. code is
/// the service's error code, for example "ERR_NOT_CONVERGED".
/// </summary>
internal sealed class RemoteMembraneException(string code, string message) : Exception(message);

/// <summary>
/// One panel to solve. Vertex indices are the shuffled ones; lengths are scaled to unit area.
/// </summary>
internal sealed class SolveRequest
{
    public string ProtocolVersion { get; set; } = "1.0";
    public string RequestId { get; set; } = "";
    public int VertexCount { get; set; }
    public IntrinsicTriangleDto[] Triangles { get; set; } = [];
    public GrainConstraintDto GrainOrConstraints { get; set; } = new();
    public MaterialSpecDto Material { get; set; } = new();
    public string Mode { get; set; } = "Free";
    public SolveLimitsDto Limits { get; set; } = new();
}

/// <summary>
/// A triangle in its own 2D frame: A at the origin, B at (X1, 0), C at (X2, Y2).
/// </summary>
internal sealed class IntrinsicTriangleDto
{
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public double X1 { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }
}

internal sealed class GrainConstraintDto
{
    public int OriginVertex { get; set; }
    public int AnchorVertex { get; set; }
    public int LscmAnchorA { get; set; }
    public int LscmAnchorB { get; set; }
    public bool IsExplicitGrainEdge { get; set; }
}

/// <summary>
/// The ratios are sent only for an orthotropic material.
/// </summary>
internal sealed class MaterialSpecDto
{
    public string Kind { get; set; } = "Isotropic";
    public double Poisson { get; set; }
    public double? WeftToWarpRatio { get; set; }
    public double? ShearToWarpRatio { get; set; }
}

internal sealed class SolveLimitsDto
{
    public int TimeoutMs { get; set; }
}

/// <summary>
/// The service's answer for one panel. Every metric is optional on the wire; the client rejects a
/// result that lacks one.
/// </summary>
internal sealed class SolveResponse
{
    public string? ProtocolVersion { get; set; }
    public string? RequestId { get; set; }
    public string? Status { get; set; }
    public bool Converged { get; set; }
    public string? ErrorCode { get; set; }
    public double[]? Uv { get; set; }
    public int? Iterations { get; set; }
    public double? NormalizedEnergy { get; set; }
    public double? NormalizedGradientMaximum { get; set; }
    public double? NormalizedBoundaryMaximumError { get; set; }
    public int? QuadraticSteps { get; set; }
    public int? QuadraticResidualImprovements { get; set; }
}

internal sealed class SolveBatchRequest
{
    public string RequestId { get; set; } = "";
    public SolveRequest[] Panels { get; set; } = [];
}

/// <summary>
/// A queued single-panel job. Position is the place in the queue while queued and 0 otherwise.
/// </summary>
internal sealed class MembraneJobView
{
    public int JobContractVersion { get; set; }
    public string? Id { get; set; }
    public string? RequestId { get; set; }
    public string? State { get; set; }
    public int Position { get; set; }
    public SolveResponse? Result { get; set; }
}

/// <summary>
/// A queued batch. Results[0] is the result of panel Offset (0 when absent); Completed counts the
/// panels finished so far and Acknowledged those the client has taken.
/// </summary>
internal sealed class MembraneBatchView
{
    public int BatchContractVersion { get; set; }
    public string? Id { get; set; }
    public string? RequestId { get; set; }
    public string? State { get; set; }
    public int Position { get; set; }
    public int Total { get; set; }
    public int? Completed { get; set; }
    public int? Offset { get; set; }
    public int? Acknowledged { get; set; }
    public string? ErrorCode { get; set; }
    public SolveResponse[]? Results { get; set; }
}
