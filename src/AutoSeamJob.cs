/*
 * Groups the inputs for one automatic seam job: rules, mesh points and faces, recipe, counts and
 * snapshot.
 */
namespace CynoVel;

sealed record AutoSeamJob(Guid Source, Guid[] Previous, AutoSeamDefinition Rules, P3[] Points,
    int[][] Faces, BuildRecipe Recipe, int[] Counts, CalculationSnapshot Snapshot) {
    internal AutoSeamInput? General { get; init; }
    internal Guid RefinedSource { get; init; }
}
