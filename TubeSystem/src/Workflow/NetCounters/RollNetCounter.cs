/*
 * Tracks counts for one roll, holding a cloned RollTicket and a private WebNetCountersSupport copy
 * of the latest workflow counters for that roll. Netto label totals are summed from the per-lane
 * counters against that copy, and inspection totals come from a PdfRollDefectHistory. Lengths and
 * label totals are derived from the repeat counters and the ticket's repeat configuration.
 */
using System;
using System.Collections.Generic;
using TubeRollHistory;
using TubeSystem.Objects.Orders;
using System.Xml.Serialization;
using TubeInterop;

namespace TubeSystem.Workflow.NetCounters
{
    [Serializable]
    public class RollNetCounter : NetCounter
    {
        private WebNetCountersSupport workflowCounters;
        /// <summary>
        /// Leaves Roll null; members that read Roll need an instance built from a ticket.
        /// </summary>
        public RollNetCounter()
        {
            this.workflowCounters = new WebNetCountersSupport();
        }

        public RollNetCounter(RollTicket rollDescription)
        {
            this.workflowCounters = new WebNetCountersSupport();
            this.Roll = rollDescription.Clone();
        }

        public void UpdateWorkflowCounters(WebNetCountersSupport newCounter)
        {
            // Counters for another roll are ignored. Because workflowCounters is typed
            // WebNetCountersSupport, the overload that also copies the lanes and the ticket is
            // chosen.
            if (this.Roll.RollId.Equals(newCounter.rollDescription.RollId))
            {
                newCounter.CopyTo(this.workflowCounters);
            }
        }

        public void UpdateInspectionCounters(PdfRollDefectHistory rollDefectHistory, Int32 activeLanes,Boolean InspectionOffAsDefect)
        {
            Int32 goodRepeatCounter = rollDefectHistory.GetGoodRepeatCounterTotal(InspectionOffAsDefect);
            Int32 repeatCounter = rollDefectHistory.RepeatCounterTotal;
            // Repeat totals only rise here: a history reporting fewer repeats than already
            // recorded leaves the counter unchanged.
            if (goodRepeatCounter > this.InspectionGoodRepeatCounter)
            {
                this.InspectionGoodRepeatCounter = goodRepeatCounter;
            }
            if (repeatCounter > this.InspectionTotalRepeatCounter)
            {
                this.InspectionTotalRepeatCounter = repeatCounter;
            }

            lock (m_lock)
            {
                Int32 sum = 0;
                for (int k = 0; k < activeLanes; k++)
                {
                    sum += m_CountersPerLane[k].UpdateInspectionLabelCount(rollDefectHistory, InspectionOffAsDefect);
                }
                this.InspectionGoodLabelCounter = sum;
            }
        }

        public void UpdateNettoCounters(Int32 activeLanes)
        {
            lock (m_lock)
            {
                Int32 sum = 0;
                for (int k = 0; k < activeLanes; k++)
                {
                    sum += m_CountersPerLane[k].UpdateNettoLabelCount(this.workflowCounters);
                }
                this.NettoLabelCounter = sum;
                // Whole repeats from labels: 1200 netto labels with 4 images per lane on 3 lanes
                // give 1200 / 12 = 100. The integer division drops any partial repeat, and both
                // config values must be nonzero.
                this.NettoRepeatCounter = sum / (Roll.RepeatConfig.ImagesPerLane * Roll.RepeatConfig.LaneCount);
            }
        }

        [XmlIgnore]
        public Int64 TotalLabels
        {
            get
            {
                return this.InspectionTotalRepeatCounter * Roll.RepeatConfig.LaneCount * Roll.RepeatConfig.ImagesPerLane;
            }
        }

        [XmlIgnore]
        public Double GoodLength_m
        {
            get
            {
                // Example: 100 netto repeats with a RepeatHeight of 250 give 100 * 250 / 1000 =
                // 25.
                return this.NettoRepeatCounter * Roll.RepeatConfig.RepeatHeight / (1000);
            }
        }

        [XmlIgnore]
        public Double TotalLength_m
        {
            get
            {
                return this.InspectionTotalRepeatCounter * Roll.RepeatConfig.RepeatHeight / (1000);
            }
        }

        public RollTicket Roll
        {
            get;
            private set;
        }

        public override String Description
        {
            get
            {
                return Roll.RollName;
            }
        }

        public override Int32 RollNumber
        {
            get
            {
                return Roll.RollNumber;
            }
        }
    }
}
