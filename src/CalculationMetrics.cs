namespace CynoVel;

// 解算结果指标:mm/%/s/数量。
internal sealed record CalculationMetrics(
    double MinStrainPercent,
    double MaxStrainPercent,
    int AboveLimitFaces,
    int TotalFaces,
    int TotalVertices,
    int ReversedFaces,
    double WidthMm,
    double HeightMm,
    double ElapsedSeconds,
    double LimitPercent);
