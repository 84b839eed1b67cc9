/*
 * Hosts a defect roll-map control for trying it out: the window's public properties and both
 * NotifyUpdate calls pass straight to defectControl, button and combo-box input becomes calls on
 * that control, and focused or clicked defects are shown in lblDefect. Clicks on defects, user
 * waste zones and lanes, and the freeze, add-one and add-timer buttons, are raised again as the
 * window's own events, so outside code subscribes to the window rather than to the inner control.
 */
using System;
using System.Windows;
using TubeSystem.Objects;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using TubeContracts.Rollmap;

namespace TubeWpfControls
{
    public partial class nqWPFRollMapTestWindow : Window, nqIDefectsPresenter, IDefectBookmarksPresenter
    {
        public event DefectSelectionEventHandler DefectSelected;                        //Event to emanate out Defect selections.
        public event UserWasteZoneSelectionEventHandler UserWasteZoneSelected;        //Event to emanate out User Waste selections.
        public event LaneSelectionEventHandler LaneSelected;                            //Event to emanate out Lane Line selections.
        /// <summary>
        /// Raised after the freeze toggle, carrying the state the control had before it.
        /// </summary>
        public event FreezeEventHandler FreezeClicked;
        /// <summary>
        /// Raised by the AddTimer and AddOne buttons; the window does no other work for them.
        /// </summary>
        public event Action AddTimerClick;
        public event Action AddOneClick;


        public nqWPFRollMapTestWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds 50 pink 10 by 10 rectangles placed 20 apart at top 50, then adds ten lane defects
        /// through aDefectsData, passing 11 through 20 as the second argument.
        /// </summary>
        private void AddSomethingToVisual(DefectsData aDefectsData)
        {
            Rectangle rect;
            for (int i = 0; i < 50; i++)
            {
                rect = new Rectangle()
                {
                    Width = 10,
                    Height = 10,
                    Fill = Brushes.Pink
                };
                rect.SetValue(Canvas.LeftProperty, (double)(i * 20));
                rect.SetValue(Canvas.TopProperty, (double)(50.0));
            }
            // Adding lane defects
            for (int i = 0; i < 10; i++)
            {
                aDefectsData.AddLaneDefect(1, i + 11, 0, 0);
            }

        }

        // Properties
        public double InnerMargin
        {
            // Each of these properties reads and writes the matching member of defectControl and
            // keeps no state of its own.
            get => defectControl.InnerMargin;
            set => defectControl.InnerMargin = value;
        }
        public double Maximum
        {
            get => defectControl.Maximum;
            set => defectControl.Maximum = value;
        }
        public double Minimum
        {
            get => defectControl.Minimum;
            set => defectControl.Minimum = value;
        }
        public double Position
        {
            get => defectControl.Position;
            set => defectControl.Position = value;
        }
        public int ActiveLanes
        {
            get => defectControl.ActiveLanes;
            set => defectControl.ActiveLanes = value;
        }
        private void AddOne_Click(object sender, RoutedEventArgs e)
        {
            AddOneClick?.Invoke();
        }
        private void AddTimer_Click(object sender, RoutedEventArgs e)
        {
            AddTimerClick?.Invoke();
        }
        private void btnSeeLast_Click(object sender, RoutedEventArgs e)
        {
            // reserveValueSet reports the parse of tbxRetrospectValue into iRetroSpectValue, and
            // retrospectValueSet the parse of tbxRetrospectReserve into iReserveValue. Blank,
            // non-numeric or below-1 input in either box leaves the control unchanged. Example: 5
            // and 3 in those boxes call Retrospect(3, 5).
            int iReserveValue = -1;
            int iRetroSpectValue = -1;
            bool reserveValueSet = !string.IsNullOrWhiteSpace(tbxRetrospectValue.Text) && int.TryParse(tbxRetrospectValue.Text, out iRetroSpectValue);
            bool retrospectValueSet = !string.IsNullOrWhiteSpace(tbxRetrospectReserve.Text) && int.TryParse(tbxRetrospectReserve.Text, out iReserveValue);
            if (!reserveValueSet || !retrospectValueSet || iRetroSpectValue < 1 || iReserveValue < 1) return;

            defectControl.Retrospect(iReserveValue, iRetroSpectValue);
        }
        /// <summary>
        /// Reads the selected zoom item's text, drops trailing percent signs and returns a
        /// fraction: 150% gives 1.5, and text that does not parse gives 0.
        /// </summary>
        private double _getZoomValue()
        {
            double zoomValue = 0;
            double.TryParse(((cbxZoom.SelectedValue as ContentControl).Content as string).TrimEnd(new char[] { '%' }), out zoomValue);
            return zoomValue / 100;
        }
        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {

            defectControl.ZoomIn();
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            defectControl.ZoomOut();
        }

        /// <summary>
        /// SelectedIndex is cast straight to the enum, so the combo items must stay in the enum's
        /// order; the same holds for the roll direction box.
        /// </summary>
        private void cbxLaneArrangement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            defectControl.LaneArrangement = (RollMap.LaneArrangement)cbxLaneArrangement.SelectedIndex;
        }
        private void cbxRollDirection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            defectControl.RollDirection = (RollMap.RollDirection)cbxRollDirection.SelectedIndex;
        }
        private void defectControl_DefectFocused(int lane, double defectPosition)
        {
            // The lane is shown one-based, so lane 0 appears as L:1.
            lblDefect.Content = $"Focus: L:{lane+1}, D{defectPosition}";
        }

        private void defectControl_DefectClicked(SelectedDefectEntry selectedEntry)
        {
            lblDefect.Content = $"Click: L:{selectedEntry.Lane+1}, D{selectedEntry.DefectPosition}";
            DefectSelected?.Invoke(selectedEntry);
        }

        /// <summary>
        /// Same label and forwarding as a defect click, but shows the track number, also one-based.
        /// </summary>
        private void defectControl_ExtraTrackClicked(SelectedDefectEntry selectedEntry)
        {
            lblDefect.Content = $"Click: T:{selectedEntry.Track+1}, D{selectedEntry.DefectPosition}";
            DefectSelected?.Invoke(selectedEntry);
        }
        /// <summary>
        /// Forward events to outside
        /// </summary>
        private void defectControl_UserWasteZoneClicked(nqUserWasteZone selected, nqUserWasteZone unselected)
        {
            UserWasteZoneSelected?.Invoke(selected, unselected);
        }
        /// <summary>
        /// Forward events to outside
        /// </summary>
        private void defectControl_LaneClicked(int selected, int unselected)
        {
            LaneSelected?.Invoke(selected, unselected);
        }
        /// <summary>
        /// The state is read first, so the control toggles to the opposite state and subscribers
        /// receive the previous value; the second Freeze argument is passed as false.
        /// </summary>
        private void Freeze_Click(object sender, RoutedEventArgs e)
        {
            var oldState = defectControl.IsFrozen;
            defectControl.Freeze(!oldState, false);
            FreezeClicked?.Invoke(oldState);
        }

        // Interfaces
        public void NotifyUpdate(bool aReverseDirection, IDefectBookmarksData aDefectBookmarksData)
        {
            // Skips the call while defectControl is still null.
            if (defectControl != null)
                defectControl.NotifyUpdate(aReverseDirection, aDefectBookmarksData);
        }
        /// <summary>
        /// Explicit implementation, so this overload is reachable only through an
        /// nqIDefectsPresenter reference.
        /// </summary>
        void nqIDefectsPresenter.NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
        {
            defectControl.NotifyUpdate(aDefectsData, aNotifyAction);
        }

        private void defectControl_ExtraTrackClicked(double errorPosition, int track, int eventStorageIndex, int lane, int defectStorageIndex)
        {
        }
    }
}
