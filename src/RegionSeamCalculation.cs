/*
 * Finds seam layouts for a surface given as brep JSON, trying region-based strategies before the
 * general solver. Solve deserializes the brep and, in the non-exhaustive mode, tries a capped-wall
 * layout first. It then captures a region graph, merges the graph's own partitions with any
 * suggested by a remote client, and solves each distinct partition. Further strategies run only
 * while every candidate still requires review. Progress is reported as keyed start and end values
 * that rise across the stages, cancellation is checked between stages, and each result Solve
 * returns passes through Screen so its candidates come back ranked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CynoVel;

/// <summary>
/// Start and End bound the progress range of a stage; Current and Total count steps within it and
/// stay zero for single-step stages.
/// </summary>
internal readonly record struct SeamProgress(
    string Key, int Start, int End, int Current = 0, int Total = 0);

internal static class RegionSeamCalculation
{
    internal static bool Supports(AutoSeamJob job)
    {
        // A job qualifies only when it carries brep JSON and has no counts, mandatory paths or
        // forbidden faces.
        return job.General?.BrepJson is not null
            && job.Counts.Length == 0
            && job.Rules.MandatoryPaths.Length == 0
            && job.Rules.ForbiddenFaces.Length == 0;
    }

    internal static async Task<AutoSeamResults> Solve(
        AutoSeamJob job, RemoteSeamClient? remote, Action<SeamProgress> report,
        CancellationToken stop, bool exhaustive = true)
    {
        var watch = Stopwatch.StartNew();
        report(new SeamProgress("auto.region.surface", 0, 140));
        using var surface = Rhino.Runtime.CommonObject.FromJSON(job.General!.BrepJson!) as Rhino.Geometry.Brep;
        var candidates = new List<AutoSeamCandidate>();
        var previews = new List<GeometricSeamPreview>();
        var rejected = new List<string>();
        var fallback = false;

        // The non-exhaustive mode returns as soon as any candidate needs no review, skipping the
        // region graph entirely.
        if (!exhaustive)
        {
            report(new SeamProgress("auto.region.test", 0, 780, 1, 1));
            try
            {
                using var wall = GeometricSeamPlan.CappedWall(
                    surface, 4, job.Snapshot.Tolerance, stop);
                if (wall is not null)
                {
                    Add(AutoSeamService.SolveCadLayout(job, wall, stop),
                        candidates, previews, rejected);
                }
            }
            catch (ArgumentException error)
            {
                rejected.Add(error.Message);
            }

            if (candidates.Any(c => !SeamLayoutQuality.RequiresReview(c)))
            {
                return Order(job, candidates, previews, rejected, watch, fallback);
            }
        }

        CadRegionGraph graph;
        // If the graph cannot be captured, the job goes to SolveWithCad and the capture error is
        // placed first in Rejected. Candidates from the quick capped-wall attempt are not carried
        // into that result.
        try { graph = CadRegionGraph.Capture(surface, job.Snapshot.Tolerance, stop); }
        catch (ArgumentException error)
        {
            var cad = await SolveWithCad(job, remote, report, stop).ConfigureAwait(false);
            return Screen(cad with { Rejected = cad.Rejected.Prepend(error.Message).ToArray() });
        }

        using (graph)
        {
            var suggestions = Array.Empty<int[][]>();
            if (remote is not null)
            {
                report(new SeamProgress("auto.region.server", 140, 310));
                // A license failure is not caught and propagates. Any other remote failure only
                // switches to the local progress key and later sets RemoteUnavailable.
                try { suggestions = await remote.Group(graph, stop).ConfigureAwait(false); }
                catch (RemoteSeamException error) when (error.Reason != "auto.remote.license")
                {
                    fallback = true;
                }
            }

            stop.ThrowIfCancellationRequested();
            // Partitions are deduplicated by a key built from sorted groups; for example,
            // [[3,1],[2]] and [[2],[1,3]] both give "1,3|2".
            var partitions = graph.ControlPartitions()
                .Concat(suggestions)
                .Where(p => p is not null && p.All(g => g is not null))
                .DistinctBy(p => string.Join("|", p.Select(g =>
                    string.Join(",", g.Order())).Order(StringComparer.Ordinal)))
                .ToArray();
            for (var index = 0; index < partitions.Length; index++)
            {
                stop.ThrowIfCancellationRequested();
                // Integer division splits 310..780 evenly; with three partitions the ranges are
                // 310-466, 466-623 and 623-780.
                report(new SeamProgress(
                    fallback ? "auto.region.local" : "auto.region.test",
                    310 + 470 * index / partitions.Length,
                    310 + 470 * (index + 1) / partitions.Length,
                    index + 1, partitions.Length));
                try
                {
                    Add(AutoSeamService.SolveCadRegions(job, graph, partitions[index], stop),
                        candidates, previews, rejected);
                }
                catch (ArgumentException error)
                {
                    rejected.Add(error.Message);
                }

                if (!exhaustive
                    && candidates.Any(c => !SeamLayoutQuality.RequiresReview(c)))
                {
                    return Order(job, candidates, previews, rejected, watch, fallback);
                }
            }

            // All returns true on an empty list, so when no partition produced a candidate, both
            // the refining stage and the general solver run.
            if (exhaustive && candidates.All(SeamLayoutQuality.RequiresReview))
            {
                report(new SeamProgress("auto.shape.refining", 780, 890));
                try
                {
                    using var wall = GeometricSeamPlan.CappedWall(
                        surface, 4, job.Snapshot.Tolerance, stop);
                    if (wall is not null)
                    {
                        Add(AutoSeamService.SolveCadLayout(job, wall, stop),
                            candidates, previews, rejected);
                    }
                }
                catch (ArgumentException error)
                {
                    rejected.Add(error.Message);
                }
            }

            if (candidates.All(SeamLayoutQuality.RequiresReview))
            {
                report(new SeamProgress("auto.running", 890, 930));
                // This call is not wrapped in a try, so its exceptions leave Solve.
                Add(AutoSeamService.Solve(job, stop), candidates, previews, rejected);
            }

            report(new SeamProgress("auto.region.preparingPreview", 930, 990));
            return Order(job, candidates, previews, rejected, watch, fallback);
        }
    }

    internal static AutoSeamResults Screen(AutoSeamResults result)
    {
        // Ranking replaces the candidate order; every other field of the result is kept.
        return result with
        {
            Candidates = SeamLayoutQuality.Rank(result.Candidates),
            ShapeScreened = true
        };
    }

    internal static async Task<AutoSeamResults> SolveWithCad(
        AutoSeamJob job, RemoteSeamClient? remote, Action<SeamProgress> report,
        CancellationToken stop)
    {
        var unavailable = false;
        // A license failure propagates; any other authorization failure only sets
        // RemoteUnavailable, and the general solver runs either way.
        if (remote is not null)
        {
            report(new SeamProgress("auto.remote.checking", 140, 220));
            try { await remote.Authorize(stop).ConfigureAwait(false); }
            catch (RemoteSeamException error) when (error.Reason != "auto.remote.license") { unavailable = true; }
        }

        stop.ThrowIfCancellationRequested();
        report(new SeamProgress("auto.running", 220, 950));
        return AutoSeamService.Solve(job, stop) with { RemoteUnavailable = unavailable };
    }

    private static void Add(AutoSeamResults evaluated, List<AutoSeamCandidate> candidates,
        List<GeometricSeamPreview> previews, List<string> rejected)
    {
        candidates.AddRange(evaluated.Candidates);
        previews.AddRange(evaluated.CadPreviews);
        rejected.AddRange(evaluated.Rejected);
    }

    private static AutoSeamResults Order(AutoSeamJob job, List<AutoSeamCandidate> candidates,
        List<GeometricSeamPreview> previews, List<string> rejected, Stopwatch watch, bool fallback)
    {
        // Only the first three previews are kept, in the order the stages added them.
        return Screen(new AutoSeamResults(
            job, candidates.ToArray(), rejected.ToArray(), watch.Elapsed.TotalSeconds)
        {
            CadPreviews = previews.Take(3).ToArray(),
            RemoteUnavailable = fallback
        });
    }
}
