using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace DomainObjects.Inspection
{
    /// <summary>
    /// A measurement zone of the distance monitoring: two reticles whose edges are measured, the
    /// distance between them allowed to change by the tolerances; with one reticle the zone is not
    /// complete. The result of the last measurement is kept (not saved with the settings).
    /// </summary>
    public class MeasurementData : IMeasurementData
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public List<ReticleData> Reticles { get; set; } = new List<ReticleData>();
        public double NegativeToleranceInMillimeter { get; set; } = 0.5;
        public double PositiveToleranceInMillimeter { get; set; } = 0.5;
        public MeasurementOrientation Orientation { get; set; }
        public GrayValueProfileEvaluationMode EvaluationMode { get; set; } = GrayValueProfileEvaluationMode.AverageOfAll;
        [XmlIgnore]
        public bool ReferenceFailed { get; set; }
        [XmlIgnore]
        public bool Failed { get; private set; }
        [XmlIgnore]
        public int RepeatIndexLastDefect { get; private set; } = -1;
        /// <summary>
        /// The text of the last result, as the results window shows it.
        /// </summary>
        [XmlIgnore]
        public string DisplayResult { get; private set; }

        /// <summary>
        /// The reticles as their contract; a list set here gives reticles of this kind.
        /// </summary>
        [XmlIgnore]
        public IList<IReticleData> ReticlesGeneric
        {
            get { return Reticles.Cast<IReticleData>().ToList(); }
            set { Reticles = value.Select(r => r as ReticleData ?? new ReticleData(r)).ToList(); }
        }

        public void SetResult(bool failed, string displayResult, int repeatIndex)
        {
            Failed = failed;
            DisplayResult = displayResult;
            if (failed)
                RepeatIndexLastDefect = repeatIndex;
        }
    }

    /// <summary>
    /// A reticle of a measurement zone: its centre in the reference image and the area around it
    /// where its edge is looked for.
    /// </summary>
    public class ReticleData : IReticleData
    {
        public int Id { get; set; }
        public int ParentId { get; set; }
        public Point Location { get; set; }
        public int ProcessingAreaWidth { get; set; } = 20;
        public int ProcessingAreaHeight { get; set; } = 20;

        public ReticleData()
        {
        }

        public ReticleData(IReticleData aOther)
        {
            Id = aOther.Id;
            ParentId = aOther.ParentId;
            Location = aOther.Location;
            ProcessingAreaWidth = aOther.ProcessingAreaWidth;
            ProcessingAreaHeight = aOther.ProcessingAreaHeight;
        }
    }
}
