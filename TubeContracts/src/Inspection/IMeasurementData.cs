/*
 * Measurement shape that holds its reticles, tolerances, orientation and evaluation mode. Failed
 * and RepeatIndexLastDefect have no setters here. SetResult takes a failure flag, a display text
 * and a repeat index.
 */
using System.Collections.Generic;
using TubeContracts.Enums;

namespace TubeContracts.Inspection
{
    public interface IMeasurementData : IShapeData
    {
        IList<IReticleData> ReticlesGeneric { get; set; }

        double NegativeToleranceInMillimeter { get; set; }

        double PositiveToleranceInMillimeter { get; set; }

        MeasurementOrientation Orientation { get; set; }

        GrayValueProfileEvaluationMode EvaluationMode { get; set; }

        bool Failed { get; }

        bool ReferenceFailed { get; set; }

        int RepeatIndexLastDefect { get; }

        void SetResult(bool failed, string displayResult, int repeatIndex);
    }
}
