/*
 * Base shape contract with an Id and a ParentId, extended by reticle and measurement data.
 */
namespace TubeContracts.Inspection
{
    public interface IShapeData
    {
        int Id { get; set; }
        int ParentId { get; set; }
    }
}
