/*
 * Ways to take a gray-value profile value: the center alone, the center with its neighbors'
 * average or median, or the average of all; used by IMeasurementData.
 */
namespace TubeContracts.Enums
{
    public enum GrayValueProfileEvaluationMode
    {
        CenterOnly,
        CenterWithAverageOfNeighbors,
        CenterWithMedianOfNeighbors,
        AverageOfAll
    }
}
