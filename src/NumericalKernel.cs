/*
 * Declares the facet input record and the result record of an inflation solve, with no behavior of
 * their own.
 */
namespace CynoVel;
public sealed record InflationFacet(int A, int B, int C, double X1, double X2, double Y2, double YoungNPerM, double Poisson);
public sealed record InflationResult(P3[] Points,bool Converged,int Iterations,double EnergyJ,double VolumeLitres,double MaximumFreeResidualN,double ResidualGateN,double MinimumStrain,double MaximumStrain,double CompressedAreaFraction,string StopReason);
