using System.Collections.Generic;
using System.Drawing;

using DomainObjects.Inspection;

namespace TubeBase
{
    /// <summary>
    /// The measurement zones of the distance monitoring, in reference image pixels (rows of the
    /// repeat with the visible extra lines before it, as the reference holds them).
    /// </summary>
    public class nqMeasurementSettings
    {
        public List<MeasurementData> MeasurementZones = new List<MeasurementData>();

        /// <summary>
        /// The live image was turned half round: every reticle moves to where its point lies in
        /// the turned repeat (across the used width, within the repeat's rows).
        /// </summary>
        public void Rotate()
        {
            int right = GD.Settings.StripeWidthTotalNumberOfUsedPixels - 1;
            int bottom = 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat + GD.Settings.CameraRepeatHeightCorrected_lines - 1;
            foreach (MeasurementData zone in MeasurementZones)
                foreach (ReticleData reticle in zone.Reticles)
                    reticle.Location = new Point(right - reticle.Location.X, bottom - reticle.Location.Y);
        }
    }
}
