/*
 * Reticle shape with a location and the width and height of its processing area.
 */
using System.Drawing;

namespace TubeContracts.Inspection
{
    public interface IReticleData : IShapeData
    {
        Point Location { get; set; }
        int ProcessingAreaWidth { get; set; }
        int ProcessingAreaHeight { get; set; }
    }
}
