using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using TubeContracts.Configuration;

namespace TubeBase
{
    /// <summary>
    /// A supporting point of the traversing camera's calibration: with the motor at
    /// XTraverse_steps the camera showed the place at XPosition, YPosition of the reference
    /// image, which the user moved by XOffset, YOffset onto the place really shown. All zero is
    /// the row of the traversing movement, not yet a point. The properties are the columns of the
    /// calibration grid, in this order.
    /// </summary>
    public class nqTraversingCameraCalibrationPosition
    {
        public int XPosition { get; set; }
        public int YPosition { get; set; }
        public int XOffset { get; set; }
        public int YOffset { get; set; }
        public int XTraverse_steps { get; set; }

        /// <summary>
        /// The place in the reference image the camera shows at XTraverse_steps.
        /// </summary>
        public int CorrectedXPosition
        {
            get { return XPosition + XOffset; }
        }

        /// <summary>
        /// The Y offset aside, which the traversing movement's row may already hold.
        /// </summary>
        [Browsable(false)]
        public bool IsEmpty
        {
            get { return XPosition == 0 && YPosition == 0 && XOffset == 0 && XTraverse_steps == 0; }
        }

        public nqTraversingCameraCalibrationPosition Copy()
        {
            return (nqTraversingCameraCalibrationPosition)MemberwiseClone();
        }

        public void CopyFromOther(nqTraversingCameraCalibrationPosition other)
        {
            XPosition = other.XPosition;
            YPosition = other.YPosition;
            XOffset = other.XOffset;
            YOffset = other.YOffset;
            XTraverse_steps = other.XTraverse_steps;
        }

        public bool HasEqualValues(nqTraversingCameraCalibrationPosition other)
        {
            return other != null && XPosition == other.XPosition && YPosition == other.YPosition && XOffset == other.XOffset
                && YOffset == other.YOffset && XTraverse_steps == other.XTraverse_steps;
        }
    }

    /// <summary>
    /// Where the traversing camera's motor must go to show an X of the reference image, and
    /// back. Without supporting points this follows from the stripe camera's and the motor's
    /// resolution; each supporting point corrects it at its place, and between two points the
    /// correction goes over linearly (beyond the outer ones it stays that of the nearest).
    /// </summary>
    public class nqTraversingCameraCalibrationSettings
    {
        private List<nqTraversingCameraCalibrationPosition> supportingPoints = new List<nqTraversingCameraCalibrationPosition>();

        /// <summary>
        /// How near the motor may be sent to the ends of its travel.
        /// </summary>
        public double StepperMotorEndPointToleranceInMillimeter = 1.0;

        /// <summary>
        /// Lines the traversing camera's image lies lower in the cylinder image than its middle.
        /// </summary>
        public int YOffset;

        /// <summary>
        /// Setting points takes the mean of their Y offsets as the calibration's.
        /// </summary>
        public List<nqTraversingCameraCalibrationPosition> SupportingPoints
        {
            get { return supportingPoints; }
            set
            {
                supportingPoints = value;
                if (value.Count > 0)
                    YOffset = (int)Math.Round(value.Average(p => p.YOffset));
            }
        }

        public int CalculateYPosition(int aYPosition)
        {
            return aYPosition + YOffset;
        }

        public double StepperPositionFromImagePosition(int aImageX, ITraversingCameraConfiguration aConfiguration)
        {
            return Map(aImageX, x => NominalSteps(x, aConfiguration), supportingPoints.Select(p => Tuple.Create((double)p.CorrectedXPosition, (double)p.XTraverse_steps)));
        }

        public int ImagePositionFromStepperPosition(double aSteps, ITraversingCameraConfiguration aConfiguration)
        {
            return (int)Math.Round(Map(aSteps, s => NominalImageX(s, aConfiguration), supportingPoints.Select(p => Tuple.Create((double)p.XTraverse_steps, (double)p.CorrectedXPosition))));
        }

        /// <summary>
        /// The motor's steps count from the other side of the image when the image is mirrored.
        /// </summary>
        private static double NominalSteps(double aImageX, ITraversingCameraConfiguration c)
        {
            double x = c.SwapXPosition ? c.ReferenceImageWidth - aImageX : aImageX;
            return x * c.StripeCameraResolution / c.StepperMotorResolution;
        }

        private static double NominalImageX(double aSteps, ITraversingCameraConfiguration c)
        {
            double x = aSteps * c.StepperMotorResolution / c.StripeCameraResolution;
            return c.SwapXPosition ? c.ReferenceImageWidth - x : x;
        }

        private static double Map(double value, Func<double, double> nominal, IEnumerable<Tuple<double, double>> points)
        {
            var corrections = points.OrderBy(p => p.Item1).Select(p => Tuple.Create(p.Item1, p.Item2 - nominal(p.Item1))).ToList();
            if (corrections.Count == 0)
                return nominal(value);
            var below = corrections.LastOrDefault(p => p.Item1 <= value) ?? corrections[0];
            var above = corrections.FirstOrDefault(p => p.Item1 >= value) ?? corrections[corrections.Count - 1];
            double correction = below.Item1 == above.Item1 ? below.Item2
                : below.Item2 + (above.Item2 - below.Item2) * (value - below.Item1) / (above.Item1 - below.Item1);
            return nominal(value) + correction;
        }
    }
}
