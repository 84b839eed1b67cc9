using System.ComponentModel;
using System.Windows;
using TubeRollHistory;
using TubeSystem.Objects.Orders;

namespace TubeWpfControls.Workflow
{
    /// <summary>
    /// The net counters of the loaded order (job), roll by roll, in a window of their own titled
    /// with the order's name, or with the text given for no order. Closing only hides it, so
    /// TubeScan can show it again.
    /// </summary>
    public partial class WPFOrderNetCountersWindow : Window
    {
        private readonly string noOrderTitle;

        public WPFOrderNetCountersWindow(string noOrderTitle)
        {
            this.noOrderTitle = noOrderTitle;
            InitializeComponent();
            Title = noOrderTitle;
        }

        /// <summary>
        /// The new roll's counters are appended and the order stored. Its lanes come with the
        /// ticket's repeat configuration, so numberOfLanes (TubeScan's lane count) adds nothing.
        /// </summary>
        public void AddRoll(RollTicket rollTicket, int numberOfLanes)
        {
            NetCountersControl.AddRoll(rollTicket);
        }

        public void UpdateRollInspectionCounters(PdfRollDefectHistory rollDefectHistory, int rollNumber, int activeLanes, bool inspectionOffAsDefect)
        {
            NetCountersControl.UpdateRollInspectionCounters(rollDefectHistory, rollNumber, activeLanes, inspectionOffAsDefect);
        }

        public void Store(string orderName)
        {
            NetCountersControl.Store(orderName);
        }

        public void ResetOrderData(string newOrderName)
        {
            NetCountersControl.ResetOrderData(newOrderName);
            Title = newOrderName ?? noOrderTitle;
        }

        /// <summary>
        /// The order's stored counters; the number of the roll that comes next.
        /// </summary>
        public int ReloadOrderData(string newOrderName)
        {
            int nextRollNumber = NetCountersControl.ReloadOrderData(newOrderName);
            Title = newOrderName ?? noOrderTitle;
            return nextRollNumber;
        }

        public long TotalNettoLabels => NetCountersControl.TotalNettoLabels;

        public int TotalNettoRepeats => NetCountersControl.TotalNettoRepeats;

        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }
    }
}
