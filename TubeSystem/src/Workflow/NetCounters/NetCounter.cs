/*
 * Keeps web-wide label and repeat counts together with a fixed set of 32 per-lane LaneLabelCounter
 * entries. The per-lane setters change one lane and shift the matching total by the difference
 * under m_lock, so each total stays equal to the sum of its lanes without a full re-sum.
 * Subclasses supply Description and RollNumber and write the repeat counters through their
 * protected setters. The defective repeat count and the defect rate are computed on each read and
 * are excluded from XML serialization.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using TubeInterop;

namespace TubeSystem.Workflow.NetCounters
{
    [Serializable]
    public abstract class NetCounter
    {
        /// <summary>
        /// Shared with subclasses, which take it around their own per-lane update loops so that
        /// those loops and the delta setters here do not interleave.
        /// </summary>
        protected object m_lock = new object();
        public ObservableCollection<LaneLabelCounter> m_CountersPerLane;
        

        public NetCounter()

        {
            m_CountersPerLane = new ObservableCollection<LaneLabelCounter>();
            // Lane indices 0 to 31 are valid for every lane-indexed method; other values make the
            // collection indexer throw ArgumentOutOfRangeException.
            for (int i = 0; i < 32; i++)
            {
                m_CountersPerLane.Add(new LaneLabelCounter(i));
            }
        }

        /// <summary>
        /// Only the per-lane counters and three totals are zeroed; NettoRepeatCounter and
        /// InspectionTotalRepeatCounter keep their values.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < m_CountersPerLane.Count; i++)
            {
                m_CountersPerLane[i].Reset();
            }
            NettoLabelCounter = 0;
            InspectionGoodLabelCounter = 0;
            InspectionGoodRepeatCounter = 0;
        }

        public void SetInspectionCounter(int value, int lane)
        {
            lock (m_lock)
            {
                // Adds the change rather than the new value: lane 2 at 10 with a total of 50, set
                // to 15, moves the total by 5 to 55. The old lane value must be read before it is
                // overwritten, so the order of these two lines matters.
                InspectionGoodLabelCounter += (value - m_CountersPerLane[lane].InspectionGoodLabelCount);
                m_CountersPerLane[lane].InspectionGoodLabelCount = value;
            }
        }

        public void SetNettoCounter(int value, int lane)
        {
            lock (m_lock)
            {
                NettoLabelCounter += (value - m_CountersPerLane[lane].NettoLabelCount);
                m_CountersPerLane[lane].NettoLabelCount = value;
            }
        }

        /// <summary>
        /// Overwrites the total directly, so afterwards it need not match the sum of the lanes.
        /// </summary>
        public void SetNettoLabelCounter(long value)
        {
            NettoLabelCounter = value;
        }

        public void SetNettoRepeatCounter(int value)
        {
            NettoRepeatCounter = value;
        }

        public int GetInspectionLabelCounter(int lane)
        {
            return m_CountersPerLane[lane].InspectionGoodLabelCount;
        }
        
        public int GetNettoLabelCounter(int lane)
        {
            return m_CountersPerLane[lane].NettoLabelCount;
        }
        
        public void UpdateLaneCounterIndices()
        {
            for (int k = 0; k < CountersPerLane.Count; k++)
            {
                CountersPerLane[k].UpdateLaneIndex(k);
            }
        }
        public abstract String Description
        {
            get;
        }

        public long NettoLabelCounter 
        {
            get;
            protected set;
        }
        
        public int NettoRepeatCounter
        {
            get;
            protected set;
        }
        
        public int InspectionGoodLabelCounter
        {
            get;
            protected set;
        }

        public int InspectionGoodRepeatCounter
        {
            get;
            protected set;
        }

        public int InspectionTotalRepeatCounter
        {
            get;
            protected set;
        }

        [XmlIgnore]
        public int InspectionDefectiveRepeatCounter
        {
            get
            {
                return InspectionTotalRepeatCounter - InspectionGoodRepeatCounter;
            }
        }

        [XmlIgnore]
        public double DefectRate
        {
            get
            {
                // Share of inspected repeats that did not end up netto, in percent: 200 inspected
                // and 180 netto give 20 / 200 * 100 = 10. With no inspected repeats the double
                // division yields NaN or infinity instead of throwing.
                return (double)(InspectionTotalRepeatCounter - NettoRepeatCounter) / (double)InspectionTotalRepeatCounter * 100;
            }
        }

        public abstract Int32 RollNumber
        {
            get;
        }

        /// <summary>
        /// Returns the same instance as the public field m_CountersPerLane, so a change made
        /// through either one is seen through both.
        /// </summary>
        public ObservableCollection<LaneLabelCounter> CountersPerLane
        {
            get
            {
                return m_CountersPerLane;
            }
        }
    }
}
