/*
 * Holds order-level counts that are pushed in from outside through the Set methods rather than
 * computed, and reports the fixed description "Order" and roll number 0.
 */
using System;

namespace TubeSystem.Workflow.NetCounters
{
    [Serializable]
    public class OrderNetCounter : NetCounter
    {
        public OrderNetCounter()
        {
        }

        public void SetGoodLength(double value)
        {
            GoodLength_m = value;
        }

        public void SetTotalLength(double value)
        {
            TotalLength_m = value;
        }

        public void SetTotalLabels(long labels)
        {
            TotalLabels = labels;
        }

        /// <summary>
        /// These two setters are the only way an order counter changes the repeat counters that the
        /// base class keeps behind protected setters, and those counters feed the defective repeat
        /// count and the defect rate.
        /// </summary>
        public void SetInspectionGoodRepeatCounter(int value)
        {
            InspectionGoodRepeatCounter = value;
        }

        public void SetInspectionTotalRepeatCounter(int value)
        {
            InspectionTotalRepeatCounter = value;
        }

        public override String Description
        {
            get
            {
                return "Order";
            }
        }

        public override Int32 RollNumber
        {
            get
            {
                return 0;
            }
        }

        public double GoodLength_m
        {
            get;
            private set;
        }

        public double TotalLength_m
        {
            get;
            private set;
        }

        public Int64 TotalLabels
        {
            get;
            private set;
        }
    }
}
