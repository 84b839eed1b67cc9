using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TubeWpfControls.SimulationTools
{
    /// <summary>
    /// TubeScan's simulation tool: steps the stripe camera one frame or plays it, syncs the
    /// workflow's stop target (one or four stop distances after it), dumps the final stop queue and
    /// shows the repeat of the input stream that starts at a line. What it reads through its events
    /// (camera state, lines, statistics) is refreshed twice a second while it is shown.
    /// </summary>
    public partial class nqSimulationToolWindow : Window
    {
        public event Action EvtStripeForward;
        public event Action EvtPlayCamera;
        public event GetString EvtDumpFinalStop;
        public event GetCameraState EvtGetCameraState;
        public event GetLine EvtGetAccumulatedCameraLine;
        public event GetLine EvtGetCameraToTargetLines;
        public event GetLine EvtGetCameraToWasteLines;
        public event GetStatisticParams EvtGetStatisticParams;
        public event SyncTarget EvtSyncTarget;
        public event SyncTarget4 EvtSyncTarget4;
        public event GetBitmap EvtGetBitmap;

        private readonly DispatcherTimer refreshTimer;

        public nqSimulationToolWindow()
        {
            InitializeComponent();
            refreshTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
            refreshTimer.Tick += (sender, e) => RefreshValues();
            IsVisibleChanged += (sender, e) => refreshTimer.IsEnabled = IsVisible;
            Closed += (sender, e) => refreshTimer.Stop();
        }

        private void RefreshValues()
        {
            CameraStateText.Text = EvtGetCameraState?.Invoke().ToString();
            AccumulatedLineText.Text = EvtGetAccumulatedCameraLine?.Invoke().ToString();
            CameraToTargetText.Text = EvtGetCameraToTargetLines?.Invoke().ToString();
            CameraToWasteText.Text = EvtGetCameraToWasteLines?.Invoke().ToString();
            if (EvtGetStatisticParams != null)
            {
                EvtGetStatisticParams(out long lastInspectedLine, out long lastInspectedRepeat, out double repeatAverageHeight);
                LastInspectedLineText.Text = lastInspectedLine.ToString();
                LastInspectedRepeatText.Text = lastInspectedRepeat.ToString();
                RepeatAverageHeightText.Text = repeatAverageHeight.ToString("0.0");
            }
        }

        private void StripeForwardButton_Click(object sender, RoutedEventArgs e)
        {
            EvtStripeForward?.Invoke();
        }

        private void PlayCameraButton_Click(object sender, RoutedEventArgs e)
        {
            EvtPlayCamera?.Invoke();
        }

        private void DumpFinalStopButton_Click(object sender, RoutedEventArgs e)
        {
            FinalStopText.Text = EvtDumpFinalStop?.Invoke();
        }

        private void SyncTargetButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadLong(SyncDistance1Box, out long distance))
                return;
            GetTarget(out long targetLine, out double targetRepeat);
            EvtSyncTarget?.Invoke(targetLine, targetRepeat, distance);
        }

        private void SyncTarget4Button_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadLong(SyncDistance1Box, out long distance1) || !TryReadLong(SyncDistance2Box, out long distance2)
                || !TryReadLong(SyncDistance3Box, out long distance3) || !TryReadLong(SyncDistance4Box, out long distance4))
                return;
            GetTarget(out long targetLine, out double targetRepeat);
            EvtSyncTarget4?.Invoke(targetLine, targetRepeat, distance1, targetLine, targetRepeat, distance2,
                targetLine, targetRepeat, distance3, targetLine, targetRepeat, distance4);
        }

        /// <summary>
        /// The target is the line now at the camera plus the camera's distance to the target; its
        /// repeat is counted on from the last inspected line and repeat at the average repeat height.
        /// </summary>
        private void GetTarget(out long targetLine, out double targetRepeat)
        {
            targetLine = (EvtGetAccumulatedCameraLine?.Invoke() ?? 0) + (EvtGetCameraToTargetLines?.Invoke() ?? 0);
            targetRepeat = 0;
            if (EvtGetStatisticParams != null)
            {
                EvtGetStatisticParams(out long lastInspectedLine, out long lastInspectedRepeat, out double repeatAverageHeight);
                targetRepeat = lastInspectedRepeat + (targetLine - lastInspectedLine) / repeatAverageHeight;
            }
        }

        private void ShowBitmapButton_Click(object sender, RoutedEventArgs e)
        {
            if (TryReadLong(BitmapLineBox, out long line))
                SimulationImage.Source = EvtGetBitmap?.Invoke(line);
        }

        /// <summary>
        /// A box that holds no whole number gets the focus, and nothing is sent.
        /// </summary>
        private static bool TryReadLong(TextBox aBox, out long aValue)
        {
            if (long.TryParse(aBox.Text, out aValue))
                return true;
            aBox.Focus();
            aBox.SelectAll();
            return false;
        }
    }
}
