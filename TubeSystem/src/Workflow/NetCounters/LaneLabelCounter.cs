/*
 * Keeps one lane's count of good labels found by inspection. It derives the lane's net label count
 * by adding the lane's total difference from the net counters.
 */
using System;
using TubeRollHistory;

namespace TubeSystem.Workflow.NetCounters
{
    [Serializable]
    public class LaneLabelCounter
    {
        private int m_inspectionGoodLabelCount = 0;
        private int m_Lane = 0;
        public int InspectionGoodLabelCount
        {
            get { return m_inspectionGoodLabelCount; }
            set { m_inspectionGoodLabelCount = value; }
        }

        public int NettoLabelCount { get; set; }

        public LaneLabelCounter()
        {
        }

        public LaneLabelCounter(int Lane)
        {
            m_Lane = Lane;
        }

        public int UpdateInspectionLabelCount(PdfRollDefectHistory rollDefectHistory, bool InspectionOffAsDefect)
        {
            int defectsWithinUserWasteZone =  rollDefectHistory.GetGoodLabelCounterOfLane(m_Lane, InspectionOffAsDefect);
            // Keeps the larger value, so the stored count never decreases: stored 10 with history
            // 8 returns 10, while history 12 stores and returns 12.
            if (m_inspectionGoodLabelCount < defectsWithinUserWasteZone)
            {
                m_inspectionGoodLabelCount = defectsWithinUserWasteZone;
                return defectsWithinUserWasteZone;
            }
            else
                return m_inspectionGoodLabelCount;

        }

        public int UpdateNettoLabelCount(WebNetCountersSupport netCounters)
        {
            int NettoLabelCount = 0;
            if (netCounters.IsLaneActive(m_Lane) == true)
                NettoLabelCount = (int)(m_inspectionGoodLabelCount + netCounters.Lanes[m_Lane].TotalDifference);

            this.NettoLabelCount = NettoLabelCount;

            return NettoLabelCount;
        }

        public void Reset()
        {
            m_inspectionGoodLabelCount = 0;
            NettoLabelCount = 0;
        }

        /// <summary>
        /// Only retargets later updates; the stored counts are kept.
        /// </summary>
        public void UpdateLaneIndex(int lane)
        {
            m_Lane = lane;
        }

        public override string ToString()
        {
            return NettoLabelCount.ToString();
        }
    }
}
