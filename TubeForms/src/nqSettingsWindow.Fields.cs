/*
 * Creates the read-only text boxes of the diagnosis and fine inspection timing tabs and lays them
 * out. The boxes are public readonly fields: the main window writes values into them, and nothing
 * here fills them. Most timings come as minimum, average and maximum triples. Each triple goes
 * with its row name into TimingTable as part of one flat argument list, which is read four items
 * at a time. The nqSettingsWindow constructor calls CreateDiagnosisTable and CreateFITimingTable
 * to fill their tabs, and nqUCFITimingDetails builds a further table of the same kind that is
 * stacked under the FI timing table.
 */
using System.Windows.Forms;

namespace TubeForms
{
    /// <summary>
    /// The read-only fields of the diagnosis and fine inspection timing tabs; the main window
    /// writes the measured times into them.
    /// </summary>
    public partial class nqSettingsWindow
    {
        /// <summary>
        /// These initializers run before the constructor body, so each box exists when the Create
        /// methods place it. Each Box() call makes a new control, which matters because a control
        /// can have only one parent.
        /// </summary>
        public readonly TextBox tbxStripeTimeMin = Box(), textBox_stripeTimeAverage = Box(), tbxStripeTimeMax = Box();
        public readonly TextBox tbxGUIFrameTimeMin = Box(), textBox_GUIFrameTimeAverage = Box(), tbxGUIFrameTimeMax = Box();
        public readonly TextBox tbxHistogramTimeMin = Box(), textBox_histogramTimeAverage = Box(), tbxHistogramTimeMax = Box();
        public readonly TextBox textBox_registrationFineTuningTimeMin = Box(), textBox_registrationFineTuningTimeAverage = Box(), textBox_registrationFineTuningTimeMax = Box();
        public readonly TextBox textBox_InspectionMin = Box(), textBox_InspectionAverage = Box(), textBox_InspectionMax = Box();
        public readonly TextBox tbxThreadFrametimeMin = Box(), textBox_threadFrametimeAverage = Box(), tbxThreadFrametimeMax = Box();
        public readonly TextBox textBox_lineLagMin = Box(), textBox_lineLagAverage = Box(), textBox_lineLagMax = Box();
        /// <summary>
        /// The five registration values are single boxes, laid out in a two-column table rather
        /// than through TimingTable.
        /// </summary>
        public readonly TextBox tbxRegistrationX = Box(), tbxRegistrationY = Box(), textBox_RegistrationFineTuningX = Box(), textBox_RegistrationFineTuningY = Box(), textBox_FineRegistrationPrecision = Box();
        public readonly TextBox tbxFiMMBlurTimeMin = Box(), tbxFiMMBlurTimeAvg = Box(), tbxFiMMBlurTimeMax = Box();
        public readonly TextBox tbxFiMMSplitTimeMin = Box(), tbxFiMMSplitTimeAvg = Box(), tbxFiMMSplitTimeMax = Box();
        public readonly TextBox tbxFiMMMinMaxTimeMin = Box(), tbxFiMMMinMaxTimeAvg = Box(), tbxFiMMMinMaxTimeMax = Box();
        public readonly TextBox tbxFiMMErodeTimeMin = Box(), tbxFiMMErodeTimeAvg = Box(), tbxFiMMErodeTimeMax = Box();
        public readonly TextBox tbxFiMMDilateTimeMin = Box(), tbxFiMMDilateTimeAvg = Box(), tbxFiMMDilateTimeMax = Box();
        public readonly TextBox tbxFiMMSumTimeMin = Box(), tbxFiMMSumTimeAvg = Box(), tbxFiMMSumTimeMax = Box();
        public readonly TextBox tbxFiDDCompareTimeMin = Box(), tbxFiDDCompareTimeAvg = Box(), tbxFiDDCompareTimeMax = Box();
        public readonly TextBox tbxFiDDMorphTimeMin = Box(), tbxFiDDMorphTimeAvg = Box(), tbxFiDDMorphTimeMax = Box();
        public readonly TextBox tbxFiDDLaneMaskTimeMin = Box(), tbxFiDDLaneMaskTimeAvg = Box(), tbxFiDDLaneMaskTimeMax = Box();
        public readonly TextBox tbxFiDDBlobFilterTimeMin = Box(), tbxFiDDBlobFilterTimeAvg = Box(), tbxFiDDBlobFilterTimeMax = Box();
        public readonly TextBox tbxFiDDErrorAssignTimeMin = Box(), tbxFiDDErrorAssignTimeAvg = Box(), tbxFiDDErrorAssignTimeMax = Box();
        public readonly TextBox tbxFiDDSumTimeMin = Box(), tbxFiDDSumTimeAvg = Box(), tbxFiDDSumTimeMax = Box();

        /// <summary>
        /// Shared with nqUCFITimingDetails, hence internal static. ReadOnly lets the user select
        /// and copy a value but not edit it.
        /// </summary>
        internal static TextBox Box()
        {
            return new TextBox { Width = 70, ReadOnly = true };
        }

        /// <summary>
        /// Builds the content of the diagnosis tab. Call it once: a second call would move the same
        /// boxes into a new panel.
        /// </summary>
        private Control CreateDiagnosisTable()
        {
            // TopDown with AutoScroll stacks the timing table over the registration table and
            // scrolls when the tab is too short for both.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            // Each row is a name followed by its Min, Avg and Max boxes in that order. A missing
            // or extra item shifts every later row and makes a cast in TimingTable throw.
            panel.Controls.Add(TimingTable(
                "Stripe time [µs]", tbxStripeTimeMin, textBox_stripeTimeAverage, tbxStripeTimeMax,
                "GUI frame time [µs]", tbxGUIFrameTimeMin, textBox_GUIFrameTimeAverage, tbxGUIFrameTimeMax,
                "Histogram time [µs]", tbxHistogramTimeMin, textBox_histogramTimeAverage, tbxHistogramTimeMax,
                "Registration fine tuning [µs]", textBox_registrationFineTuningTimeMin, textBox_registrationFineTuningTimeAverage, textBox_registrationFineTuningTimeMax,
                "Inspection [µs]", textBox_InspectionMin, textBox_InspectionAverage, textBox_InspectionMax,
                "Thread frame time [µs]", tbxThreadFrametimeMin, textBox_threadFrametimeAverage, tbxThreadFrametimeMax,
                "Line lag [mm]", textBox_lineLagMin, textBox_lineLagAverage, textBox_lineLagMax));
            // Controls.Add without a cell fills the two columns left to right and adds rows as
            // needed, so each label lands beside the box added right after it.
            var registration = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            registration.Controls.Add(new Label { Text = "Registration X", AutoSize = true });
            registration.Controls.Add(tbxRegistrationX);
            registration.Controls.Add(new Label { Text = "Registration Y", AutoSize = true });
            registration.Controls.Add(tbxRegistrationY);
            registration.Controls.Add(new Label { Text = "Fine tuning X", AutoSize = true });
            registration.Controls.Add(textBox_RegistrationFineTuningX);
            registration.Controls.Add(new Label { Text = "Fine tuning Y", AutoSize = true });
            registration.Controls.Add(textBox_RegistrationFineTuningY);
            registration.Controls.Add(new Label { Text = "Fine registration precision", AutoSize = true });
            registration.Controls.Add(textBox_FineRegistrationPrecision);
            panel.Controls.Add(registration);
            return panel;
        }

        private Control CreateFITimingTable()
        {
            // The same scrolling top-down stack as the diagnosis tab, with the detail control
            // placed below the table.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            // Twelve rows, so 48 arguments. The name prefixes group the min-max steps and the
            // defect detect steps.
            panel.Controls.Add(TimingTable(
                "Min-max: blur", tbxFiMMBlurTimeMin, tbxFiMMBlurTimeAvg, tbxFiMMBlurTimeMax,
                "Min-max: split", tbxFiMMSplitTimeMin, tbxFiMMSplitTimeAvg, tbxFiMMSplitTimeMax,
                "Min-max: min-max", tbxFiMMMinMaxTimeMin, tbxFiMMMinMaxTimeAvg, tbxFiMMMinMaxTimeMax,
                "Min-max: erode", tbxFiMMErodeTimeMin, tbxFiMMErodeTimeAvg, tbxFiMMErodeTimeMax,
                "Min-max: dilate", tbxFiMMDilateTimeMin, tbxFiMMDilateTimeAvg, tbxFiMMDilateTimeMax,
                "Min-max: sum", tbxFiMMSumTimeMin, tbxFiMMSumTimeAvg, tbxFiMMSumTimeMax,
                "Defect detect: compare", tbxFiDDCompareTimeMin, tbxFiDDCompareTimeAvg, tbxFiDDCompareTimeMax,
                "Defect detect: morph", tbxFiDDMorphTimeMin, tbxFiDDMorphTimeAvg, tbxFiDDMorphTimeMax,
                "Defect detect: lane mask", tbxFiDDLaneMaskTimeMin, tbxFiDDLaneMaskTimeAvg, tbxFiDDLaneMaskTimeMax,
                "Defect detect: blob filter", tbxFiDDBlobFilterTimeMin, tbxFiDDBlobFilterTimeAvg, tbxFiDDBlobFilterTimeMax,
                "Defect detect: error assign", tbxFiDDErrorAssignTimeMin, tbxFiDDErrorAssignTimeAvg, tbxFiDDErrorAssignTimeMax,
                "Defect detect: sum", tbxFiDDSumTimeMin, tbxFiDDSumTimeAvg, tbxFiDDSumTimeMax));
            // UCFITimingDetails1 is made by its field initializer, so it exists before the
            // constructor calls this method. It is added only here, so it lives on this tab alone.
            panel.Controls.Add(UCFITimingDetails1);
            return panel;
        }
    }

    /// <summary>
    /// The times of the fine inspection's filter and image steps.
    /// </summary>
    public class nqUCFITimingDetails : UserControl
    {
        /// <summary>
        /// Built with the settings window's Box helper so they match its other timing boxes, and
        /// created before the constructor body places them.
        /// </summary>
        public readonly TextBox tbxFiDetailsFilterTotalMin = nqSettingsWindow.Box(), tbxFiDetailsFilterTotalAvg = nqSettingsWindow.Box(), tbxFiDetailsFilterTotalMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsFilterPostProcessMin = nqSettingsWindow.Box(), tbxFiDetailsFilterPostProcessAvg = nqSettingsWindow.Box(), tbxFiDetailsFilterPostProcessMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsImageTotalMin = nqSettingsWindow.Box(), tbxFiDetailsImageTotalAvg = nqSettingsWindow.Box(), tbxFiDetailsImageTotalMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsImageBuildObjectsMapMin = nqSettingsWindow.Box(), tbxFiDetailsImageBuildObjectsMapAvg = nqSettingsWindow.Box(), tbxFiDetailsImageBuildObjectsMapMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsImageResetObjectsInfoMin = nqSettingsWindow.Box(), tbxFiDetailsImageResetObjectsInfoAvg = nqSettingsWindow.Box(), tbxFiDetailsImageResetObjectsInfoMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsImageCollectObjectsInfoMin = nqSettingsWindow.Box(), tbxFiDetailsImageCollectObjectsInfoAvg = nqSettingsWindow.Box(), tbxFiDetailsImageCollectObjectsInfoMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsImageProcessBlobsMin = nqSettingsWindow.Box(), tbxFiDetailsImageProcessBlobsAvg = nqSettingsWindow.Box(), tbxFiDetailsImageProcessBlobsMax = nqSettingsWindow.Box();
        public readonly TextBox tbxFiDetailsImageSortMin = nqSettingsWindow.Box(), tbxFiDetailsImageSortAvg = nqSettingsWindow.Box(), tbxFiDetailsImageSortMax = nqSettingsWindow.Box();

        public nqUCFITimingDetails()
        {
            // AutoSize lets the control grow to fit its table inside the FI tab's flow layout
            // instead of keeping the default size.
            AutoSize = true;
            // Eight rows in the same name, Min, Avg, Max order. The boxes stay reachable through
            // this control's fields for whoever writes the times.
            Controls.Add(nqSettingsWindow.TimingTable(
                "Filter total", tbxFiDetailsFilterTotalMin, tbxFiDetailsFilterTotalAvg, tbxFiDetailsFilterTotalMax,
                "Filter post process", tbxFiDetailsFilterPostProcessMin, tbxFiDetailsFilterPostProcessAvg, tbxFiDetailsFilterPostProcessMax,
                "Image total", tbxFiDetailsImageTotalMin, tbxFiDetailsImageTotalAvg, tbxFiDetailsImageTotalMax,
                "Build objects map", tbxFiDetailsImageBuildObjectsMapMin, tbxFiDetailsImageBuildObjectsMapAvg, tbxFiDetailsImageBuildObjectsMapMax,
                "Reset objects info", tbxFiDetailsImageResetObjectsInfoMin, tbxFiDetailsImageResetObjectsInfoAvg, tbxFiDetailsImageResetObjectsInfoMax,
                "Collect objects info", tbxFiDetailsImageCollectObjectsInfoMin, tbxFiDetailsImageCollectObjectsInfoAvg, tbxFiDetailsImageCollectObjectsInfoMax,
                "Process blobs", tbxFiDetailsImageProcessBlobsMin, tbxFiDetailsImageProcessBlobsAvg, tbxFiDetailsImageProcessBlobsMax,
                "Sort", tbxFiDetailsImageSortMin, tbxFiDetailsImageSortAvg, tbxFiDetailsImageSortMax));
        }
    }
}
