using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TubeBase;
using TubeBase.SystemQueues;
using TubeContracts.Configuration;
using TubeWpfControls.DefectQueue.Model;
using TubeWpfControls.DefectQueue.Settings;
using TubeWpfControls.DefectQueue.Utilities;

namespace TubeWpfControls.DefectQueue
{
    /// <summary>
    /// The repeats on the web between the camera and the end of the visible range (VisibleWebRange
    /// mm over ControlLengthInWebDirection pixels), the newest at the camera. A repeat with an
    /// entry in the error queue is a defect: in DefectColorWithinTargetDistance while it has not
    /// reached the target, in DefectColorOutsideTargetDistance after. A selected defect is
    /// reported through DefectSelectedErrorEntry; the window decides and hands it back with
    /// SetSelectedRepeat, and it stays selected while it moves on.
    /// </summary>
    public partial class nqWPFDefectQueueControl : UserControl
    {
        public delegate void DefectSelectedErrorEntryDelegate(long aValue,
                                                              long aDatalinePrev, int aRegXPrev,
                                                              long aDataline, int aRegX, int aRegY,
                                                              double aRegQuality,
                                                              int repeatID,
                                                              bool isSkippable,
                                                              int internalRepeatIndex,
                                                              bool selectAnyway);

        public event DefectSelectedErrorEntryDelegate DefectSelectedErrorEntry;

        public static readonly DependencyProperty RepeatWidthProperty = DependencyProperty.Register("RepeatWidth", typeof(double), typeof(nqWPFDefectQueueControl));
        public static readonly DependencyProperty TargetXProperty = DependencyProperty.Register("TargetX", typeof(double), typeof(nqWPFDefectQueueControl));
        public static readonly DependencyProperty SelectedInfoProperty = DependencyProperty.Register("SelectedInfo", typeof(string), typeof(nqWPFDefectQueueControl));

        private readonly IDefectQueueSystemSettings designSettings;
        private nqErrorQueue errorQueue;
        private double cameraResolution;
        private long allLines;
        private long camToTarget;
        private double repeatLength_lines;
        /// <summary>
        /// The RepeatID (the roll's repeat counter) of the selected defect; -1 for none.
        /// </summary>
        private int selectedRepeatID = -1;

        public nqWPFDefectQueueControl()
        {
            InitializeComponent();
            // The window binds this control's transform to its own data context, so the bindings
            // inside look at the control from the root grid on.
            Root.DataContext = this;
            if (DesignerProperties.GetIsInDesignMode(this))
                designSettings = new nqWPFDefectQueueTestSettings();
        }

        /// <summary>
        /// The settings TubeScan hands the window (GD's, as loaded now); fixed ones in the designer.
        /// </summary>
        public IDefectQueueSystemSettings Settings => designSettings ?? GD.SystemSettings.DefectQueueConfiguration;

        public ObservableCollection<Repeat> Repeats { get; } = new ObservableCollection<Repeat>();

        public double RepeatWidth
        {
            get { return (double)GetValue(RepeatWidthProperty); }
            set { SetValue(RepeatWidthProperty, value); }
        }

        public double TargetX
        {
            get { return (double)GetValue(TargetXProperty); }
            set { SetValue(TargetXProperty, value); }
        }

        public string SelectedInfo
        {
            get { return (string)GetValue(SelectedInfoProperty); }
            set { SetValue(SelectedInfoProperty, value); }
        }

        private double PixelsPerMillimeter => Settings.VisibleWebRange > 0 ? Settings.ControlLengthInWebDirection / Settings.VisibleWebRange : 0;

        private double PixelsPerLine => cameraResolution * PixelsPerMillimeter;

        /// <param name="cameraResolution">mm a camera line covers on the web</param>
        public void InitializeControl(nqErrorQueue errorQueue, double cameraResolution)
        {
            this.errorQueue = errorQueue;
            this.cameraResolution = cameraResolution;
            RearrangeRepeatsAfterRepeatLengthChanged(Settings.RepeatLength);
        }

        private void ApplySettings()
        {
            Root.Width = Settings.ControlLengthInWebDirection;
            Root.Height = Settings.ControlLengthInLateralDirection;
            Resources["BackgroundBrush"] = BrushOf(Settings.BackgroundColor);
            Resources["RepeatBrush"] = BrushOf(Settings.RepeatColor);
            Resources["DefectWithinTargetDistanceBrush"] = BrushOf(Settings.DefectColorWithinTargetDistance);
            Resources["DefectOutsideTargetDistanceBrush"] = BrushOf(Settings.DefectColorOutsideTargetDistance);
            Resources["TargetPositionBrush"] = BrushOf(Settings.TargetPositionColor);
            Resources["SelectedBrush"] = BrushOf(Settings.SelectedColor);
            Resources["DirectionArrowBrush"] = BrushOf(Settings.DirectionArrowColor);
            double flip = Convert.ToDouble(new OrientationToScaleConverter().Convert(Settings.OrientationIndex, typeof(double), null, CultureInfo.InvariantCulture));
            SelectedInfoText.RenderTransform = new ScaleTransform(flip, flip);
        }

        private static Brush BrushOf(string color)
        {
            object converted = new RgbColorConverter().Convert(color, typeof(Color), null, CultureInfo.InvariantCulture);
            return new SolidColorBrush(converted is Color c ? c : Colors.Transparent);
        }

        /// <summary>
        /// One repeat a slot over the visible range and one beyond, at most MaxRepeats.
        /// </summary>
        public void RearrangeRepeatsAfterRepeatLengthChanged(double repeatLength_mm)
        {
            ApplySettings();
            Repeats.Clear();
            repeatLength_lines = cameraResolution > 0 ? repeatLength_mm / cameraResolution : 0;
            RepeatWidth = repeatLength_mm * PixelsPerMillimeter;
            if (repeatLength_mm <= 0)
                return;
            int count = (int)Math.Min(Settings.MaxRepeats, Math.Ceiling(Settings.VisibleWebRange / repeatLength_mm) + 1);
            for (int i = 0; i < count; i++)
                Repeats.Add(new Repeat(i, 0));
        }

        public void ChangeTargetPosition(long camToTarget)
        {
            this.camToTarget = camToTarget;
            TargetX = camToTarget * PixelsPerLine;
        }

        /// <summary>
        /// Slot k holds repeat number repeatCounter - k; the newest (k = 0) ended at the processed
        /// line, so its edge nearer the camera lies allLines - processed lines past it. A defect's
        /// repeat lies where its error entry says (value: its first line), which reaches the
        /// target at allLines = value + camToTarget.
        /// </summary>
        public void UpdateQueueGUI(int repeatCounter, long allLines, long processed, double dynLength, long camToTarget)
        {
            this.allLines = allLines;
            ChangeTargetPosition(camToTarget);
            if (dynLength > 0)
                repeatLength_lines = dynLength;
            RepeatWidth = repeatLength_lines * PixelsPerLine;

            var defects = new Dictionary<int, nqErrorEntry>();
            if (errorQueue != null)
                foreach (nqErrorEntry entry in errorQueue)
                    defects[entry.RepeatID] = entry;

            foreach (Repeat repeat in Repeats)
            {
                long id = repeatCounter - repeat.InternalID;
                bool isDefect = defects.TryGetValue((int)id, out nqErrorEntry entry);
                double leading = isDefect ? allLines - entry.value : allLines - processed + (repeat.InternalID + 1) * repeatLength_lines;
                double x = (leading - repeatLength_lines) * PixelsPerLine;

                repeat.ID = id;
                if (Math.Abs(x - repeat.X) >= Settings.FineMovementThreshold)
                    repeat.UpdateCoordinates(x);
                repeat.IsVisible = id > 0 && x < Settings.ControlLengthInWebDirection;
                repeat.DistanceToTarget = (camToTarget - leading) * cameraResolution;
                repeat.ErrorEntry = entry;
                repeat.IsDefect = isDefect;
                repeat.IsActiveSignal = isDefect && repeat.DistanceToTarget > 0;
                repeat.IsSelected = isDefect && entry.RepeatID == selectedRepeatID;
            }
            ShowSelectedInfo();
        }

        private IEnumerable<Repeat> VisibleDefects => Repeats.Where(r => r.IsDefect && r.IsVisible);

        /// <summary>
        /// Reports the defect whose repeat is nearest the target, selected even while the web
        /// moves.
        /// </summary>
        public void CalculateNearestToTargetDefectImage(long allLines, long camToTarget)
        {
            Repeat nearest = VisibleDefects.OrderBy(r => Math.Abs(r.ErrorEntry.value + camToTarget - allLines)).FirstOrDefault();
            if (nearest != null)
                ReportSelection(nearest, true);
        }

        public void SetSelectedRepeat(int internalRepeatIndex, int repeatID)
        {
            selectedRepeatID = repeatID;
            foreach (Repeat repeat in Repeats)
                repeat.IsSelected = repeat.InternalID == internalRepeatIndex;
            ShowSelectedInfo();
        }

        /// <summary>
        /// The next defect nearer the camera than the selected one; without a selection the one
        /// nearest the target.
        /// </summary>
        public void SelectNewerDefect()
        {
            SelectNext(VisibleDefects.Where(r => r.ErrorEntry.RepeatID > selectedRepeatID).OrderBy(r => r.ErrorEntry.RepeatID));
        }

        public void SelectOlderDefect()
        {
            SelectNext(VisibleDefects.Where(r => r.ErrorEntry.RepeatID < selectedRepeatID).OrderByDescending(r => r.ErrorEntry.RepeatID));
        }

        private void SelectNext(IEnumerable<Repeat> candidates)
        {
            if (!Repeats.Any(r => r.IsSelected))
                CalculateNearestToTargetDefectImage(allLines, camToTarget);
            else if (candidates.FirstOrDefault() is Repeat next)
                ReportSelection(next, false);
        }

        private void Repeat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is Repeat repeat && repeat.IsDefect)
                ReportSelection(repeat, false);
        }

        private void ReportSelection(Repeat repeat, bool selectAnyway)
        {
            nqErrorEntry e = repeat.ErrorEntry;
            DefectSelectedErrorEntry?.Invoke(e.value, e.datalinePrev, e.RegXPrev, e.dataline, e.RegX, e.RegY, e.RegQuality,
                                             e.RepeatID, e.IsSkippable, repeat.InternalID, selectAnyway);
        }

        private void ShowSelectedInfo()
        {
            Repeat selected = Repeats.FirstOrDefault(r => r.IsSelected);
            SelectedInfo = selected == null ? null : string.Format("{0}: {1:0} mm", selected.ID, selected.DistanceToTarget);
        }
    }
}
