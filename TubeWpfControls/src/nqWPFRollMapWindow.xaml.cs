/*
 * A WPF window that hosts a roll-map control named defectControl. It passes most presenter
 * properties through to that control and republishes the control's clicks and zone definitions as
 * its own events. The window can shrink onto a fixed icon rectangle given to the constructor
 * (VisualMinimize) and later return to its saved width, style and position (VisualRestore); click
 * events are not republished while it is shrunk. Height is pinned and recomputed during arrange
 * after the control reports a size change. Closing is deferred while the control's background
 * worker is still running: the close is cancelled and the worker is handed the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TubeBase;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using System.Runtime.InteropServices;
using System.ComponentModel;
using TubeWpfControls.RollMap;
using TubeResources;
using TubeContracts.Rollmap;

namespace TubeWpfControls
{
    /// <summary>
    /// Interaction logic for nqWPFRollMapWindow.xaml
    /// </summary>
    public partial class nqWPFRollMapWindow : Window, TubeWpfControls.RollMap.IHasSyncBackgroundWorker, nqIDefectsPresenter, IDefectBookmarksPresenter
    {
        #region Fields

        /// <summary>
        /// Screen rectangle the window moves to and takes the size of when visually minimized.
        /// SetCalculatedHeight also divides by it to get the scale of the shrunk map.
        /// </summary>
        private int minimizedWindowIconLeft;
        private int minimizedWindowIconTop;
        private int minimizedWindowIconWidth;
        private int minimizedWindowIconHeight;

        /// <summary>
        /// Win32 style index and style bits. Only WS_SYSMENU is used: it is cleared when the source
        /// initializes, which removes the system menu and its caption buttons from the title bar.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        private const int MaximizeIcon = 0x10000;
        private const int MinimizeIcon = 0x20000;

        /// <summary>
        /// Win32 imports for reading and writing the window style word through GWL_STYLE.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int SetWindowLong(IntPtr hwnd, int index, int value);

        //Gets informations about a specific window.
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        /// <summary>
        /// Volatile, so a value written on one thread is seen by reads on another.
        /// </summary>
        public volatile CloseAction CloseAction = CloseAction.DrawIconized;

        /// <summary>
        /// Set when defectControl reports a size change, which makes ArrangeOverride recompute the
        /// height. Only the minimized branch of SetCalculatedHeight clears it. In the normal state,
        /// therefore, the height is recomputed on every arrange after the first size change.
        /// </summary>
        private bool sizeChanged;
        /// <summary>
        /// True between VisualMinimize and VisualRestore. Both methods return early if the window
        /// is already in the target state, so the saved width, style and position are not
        /// overwritten by a second call.
        /// </summary>
        private bool VisualMinimized;
        private bool CurrentlyRestored;
        /// <summary>
        /// Position, width and WindowStyle saved by VisualMinimize and put back by VisualRestore.
        /// </summary>
        private double lastLeft;
        private double lastTop;
        private double windowWidth;
        private WindowStyle windowStyle;
        private double VisualScale = 1.0;
        private bool isActivated = true;
        /// <summary>
        /// Raised by the null-reset button with the argument false; the button handler ignores the
        /// bool result.
        /// </summary>
        public NullResetClickedDelegate NullResetClicked;

        public delegate bool NullResetClickedDelegate(bool stateChangeRequested);

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Stores the icon rectangle, wires the control's events and fills both combo boxes. The
        /// production-state panel is hidden unless the production license check passes. The
        /// roll-change subscription on the system provider is removed again in OnClosing.
        /// </summary>
        public nqWPFRollMapWindow(int minimizedWindowIconLeft, int minimizedWindowIconTop, int minimizedWindowIconWidth, int minimizedWindowIconHeight)
        {
            this.minimizedWindowIconLeft = minimizedWindowIconLeft;
            this.minimizedWindowIconTop = minimizedWindowIconTop;
            this.minimizedWindowIconWidth = minimizedWindowIconWidth;
            this.minimizedWindowIconHeight = minimizedWindowIconHeight;

            SourceInitialized += nqWPFRollMapWindow_SourceInitialized;

            InitializeComponent();
            if (!TubeBase.tsProductionLicense.IsQLinkPress)
            {
                PanelProductionState.Visibility = Visibility.Hidden;
            }
            defectControl.PropertyChanged += defectControl__PropertyChanged; // sizeChanged event needed
            defectControl.PreviewMouseDown += defectControl_PreviewMouseDown;
            defectControl.UserWasteZoneDefined += defectControl_UserWasteZoneDefined;
            defectControl.UserWasteZoneChanged += defectControl_UserWasteZoneChanged;
            defectControl.DefectFocused += defectControl_DefectFocused;
            defectControl.DefectClicked += defectControl_DefectClicked;
            defectControl.EventClicked += defectControl_ExtraTrackClicked;
            defectControl.UserWasteZoneClicked += defectControl_UserWasteZoneClicked;
            defectControl.LaneClicked += defectControl_LaneClicked;
            // Enum.GetNames lists names in value order. cbxLaneArrangement_SelectionChanged casts
            // SelectedIndex straight back to LaneArrangement, which is only correct while the enum
            // values run 0, 1, 2, and so on.
            cbxLaneArrangement.ItemsSource = Enum.GetNames(typeof(LaneArrangement));
            // cbxRollDirection_SelectionChanged casts the selected index directly to
            // RollDirection, so the order of GUINames must match the enum values.
            cbxRollDirection.ItemsSource = RollDirection.GUINames();

            GD.SystemProvider.RollChanged += new SenderHandler(RollChanged);

        }


        #endregion Constructors

        #region Methods

        /// <summary>
        /// May be called off the UI thread. In that case it re-enters itself through
        /// Dispatcher.Invoke, which blocks until it is done, so the text block is only touched on
        /// the UI thread.
        /// </summary>
        private void RollChanged()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(RollChanged));
            }
            else
            {
                // While producing, shows the formatted message with the current roll counter;
                // otherwise shows the fixed text "Production".
                textProduction.Text = GD.Production.State.IsInProduction ? string.Format(UserMessages.PRODUCTION_OF_ROLL, GD.Production.RollCounter) : "Production";
            }
        }

        /// <summary>
        /// Runs once because it unsubscribes itself. The window handle exists by this point, so the
        /// style word can be read and written back without the system-menu bit.
        /// </summary>
        private void nqWPFRollMapWindow_SourceInitialized(object sender, EventArgs e)
        {
            SourceInitialized -= nqWPFRollMapWindow_SourceInitialized;
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            int windowLong = GetWindowLong(windowHandle, GWL_STYLE);
            SetWindowLong(windowHandle, GWL_STYLE, windowLong & ~WS_SYSMENU);
        }

        /// <summary>
        /// A true argument sets the flag and a false one never clears it, but arrange is
        /// invalidated either way.
        /// </summary>
        private void defectControl__PropertyChanged(bool _sizeChanged)
        {
            if (_sizeChanged)
            {
                sizeChanged = true;
            }
            InvalidateArrange();
        }

        /// <summary>
        /// The base arrange runs first, so the ActualHeight values read by SetCalculatedHeight
        /// reflect the new layout.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            Size retVal = base.ArrangeOverride(arrangeBounds);
            if (sizeChanged)
            {
                SetCalculatedHeight();
            }
            return retVal;
        }


        /// <summary>
        /// Pins MinHeight, MaxHeight and Height to one value so the window cannot be resized
        /// vertically. In the normal state the value is the content height plus caption and
        /// resize-frame borders, grid margins and 4 extra units. When minimized, the control is
        /// scaled so its height fills the icon height, and that height becomes the window height.
        /// </summary>
        private void SetCalculatedHeight()
        {
            double brdr = SystemParameters.ResizeFrameVerticalBorderWidth + SystemParameters.WindowCaptionHeight;
            double brdr2 = SystemParameters.ResizeFrameHorizontalBorderHeight;
            double desiredHeight = 0;
            if (!VisualMinimized)
            {
                // The vertical border counts twice, once for the top edge and once for the bottom;
                // the caption height is already included in brdr.
                desiredHeight = defectControl.ActualHeight + rw_1.ActualHeight + brdr + 2 * brdr2 + MainGrid.Margin.Bottom + MainGrid.Margin.Top + 4;
            }
            else
            {
                // Width and height scales are independent, so the shrunk map can be stretched
                // unevenly. For example, an icon of 120 by 60 over a control of 480 by 240 gives
                // scales of 0.25 and 0.25.
                double scaleMinWidth = ((double)minimizedWindowIconWidth) / defectControl.ActualWidth;
                double scaleMinHeight = ((double)minimizedWindowIconHeight) / defectControl.ActualHeight;

                double mScale = scaleMinHeight;
                // If the current vertical scale already equals the target, nothing is resized and
                // another arrange pass is requested instead; sizeChanged stays true.
                if (mScale != defectControl.LayoutTransform.Value.M22)
                {
                    defectControl.LayoutTransform = Transform.Identity;
                    defectControl.LayoutTransform = new ScaleTransform(scaleMinWidth, mScale);
                    desiredHeight = minimizedWindowIconHeight;
                    sizeChanged = false;
                }
                else
                {
                    InvalidateArrange();
                    return;
                }
            }
            MinHeight = desiredHeight;
            MaxHeight = desiredHeight;
            Height = desiredHeight;
        }

        /// <summary>
        /// Saves width, style and position, hides the buttons, scales the control, then sizes the
        /// window to the icon rectangle and moves it there without a border. VisualMinimized is set
        /// before SetCalculatedHeight so that call takes the minimized branch.
        /// </summary>
        public void VisualMinimize()
        {
            if (VisualMinimized) return;
            VisualMinimized = true;
            windowWidth = Width;
            windowStyle = WindowStyle;
            ButtonGrid.Visibility = Visibility.Hidden;
            buttonFullScale.Visibility = Visibility.Hidden;
            SetCalculatedHeight();
            MinWidth = minimizedWindowIconWidth;
            MaxWidth = MinWidth;
            Width = MinWidth;
            WindowStyle = WindowStyle.None;

            lastTop = Top;
            lastLeft = Left;
            this.Left = minimizedWindowIconLeft;
            this.Top = minimizedWindowIconTop;
        }

        /// <summary>
        /// Reverses VisualMinimize: it restores the width, clears the transform, shows the buttons
        /// and brings back the saved style. It then recomputes the height through the normal branch
        /// and moves the window back to the saved position.
        /// </summary>
        public void VisualRestore()
        {
            if (!VisualMinimized) return;
            VisualMinimized = false;
            VisualScale = 1.0;
            MinWidth = MaxWidth = windowWidth;
            Width = windowWidth;
            defectControl.LayoutTransform = Transform.Identity;
            ButtonGrid.Visibility = Visibility.Visible;
            buttonFullScale.Visibility = Visibility.Visible;
            WindowStyle = windowStyle;
            SetCalculatedHeight();
            Top = lastTop;
            Left = lastLeft;
        }

        #endregion Methods

        #region Properties

        #region IHasSyncBackgroundWorker Members

        /// <summary>
        /// The IHasSyncBackgroundWorker members all delegate to defectControl, which owns the
        /// worker.
        /// </summary>
        public RollMap.SyncBackgroundWorker backgroundWorker
        {
            get { return ((IHasSyncBackgroundWorker)defectControl).backgroundWorker; }
        }

        public void StopWorker()
        {
            ((IHasSyncBackgroundWorker)defectControl).StopWorker();
        }
        public void StartWorker()
        {
            ((IHasSyncBackgroundWorker)defectControl).StartWorker();
        }

        public void PauseWorker()
        {
            ((IHasSyncBackgroundWorker)defectControl).PauseWorker();
        }
        public void ResumeWorker()
        {
            ((IHasSyncBackgroundWorker)defectControl).ResumeWorker();
        }

        #endregion

        /// <summary>
        /// While the worker is still running, the close is cancelled, the worker is asked to
        /// cancel, and SetClosePendig is given this window for the close to follow. The roll-change
        /// handler is removed in both branches; a new delegate for the same method and target still
        /// removes the earlier subscription.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            GD.SystemProvider.RollChanged -= new SenderHandler(RollChanged);
            if (!backgroundWorker.Completed)
            {
                backgroundWorker.CancelAsync();
                e.Cancel = true;
                backgroundWorker.SetClosePendig(this);
            }
            else
            {
                base.OnClosing(e);
            }
        }

        #endregion Properties



        #region IDefectsPresenter Members (and defectControl handlers)

        /// <summary>
        /// The four selection events are raised only while the window is not minimized and
        /// CurrentlyRestored is false. If nothing is subscribed, the click is dropped.
        /// </summary>
        public event DefectSelectionEventHandler DefectSelected;

        public event EventSelectionEventHandler EventSelected;

        public event UserWasteZoneSelectionEventHandler UserWasteZoneSelected;

        public event LaneSelectionEventHandler LaneSelected;

        void defectControl_DefectFocused(int lane, double defectPosition)
        {
        }

        void defectControl_DefectClicked(SelectedDefectEntry selectedEntry)
        {
            if (!VisualMinimized && !CurrentlyRestored && DefectSelected != null)
            {
                DefectSelected(selectedEntry);
            }
        }
        void defectControl_ExtraTrackClicked(double errorPosition, int track, int eventStorageIndex, int lane, int defectStorageIndex)
        {
            if (!VisualMinimized && !CurrentlyRestored && EventSelected != null)
            {
                EventSelected(errorPosition, track, eventStorageIndex, lane, defectStorageIndex);
            }
        }

        void defectControl_UserWasteZoneClicked(nqUserWasteZone selected, nqUserWasteZone unselected)
        {
            if (!VisualMinimized && !CurrentlyRestored && UserWasteZoneSelected != null)
            {
                UserWasteZoneSelected(selected, unselected);
            }
        }

        void defectControl_LaneClicked(int selected, int unselected)
        {
            if (!VisualMinimized && !CurrentlyRestored && LaneSelected != null)
            {
                LaneSelected(selected, unselected);
            }
        }

        /// <summary>
        /// In the normal state a press freezes the map, shows the 100% zoom button and marks the
        /// freeze button as pressed; unlike Freeze(), it does not raise FreezeClicked. While
        /// minimized, a press restores the window instead.
        /// </summary>
        void defectControl_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!VisualMinimized && !CurrentlyRestored)
            {
                defectControl.Freeze(true, false);
                btnZoom100.Visibility = Visibility.Visible;
                btnFreeze.PressReleaseState = nqWPFPressReleaseButton.State.Pressed;
                return;
            }
            VisualRestore();
            CurrentlyRestored = false;
        }

        /// <summary>
        /// Zone definitions and changes are forwarded even while the window is minimized, unlike
        /// the click events.
        /// </summary>
        void defectControl_UserWasteZoneDefined(UserWasteZoneDefinitionEventArgs e)
        {
            if (UserWasteZoneDefined != null)
            {
                UserWasteZoneDefined(e);
            }
        }

        void defectControl_UserWasteZoneChanged(UserWasteZoneDefinitionEventArgs e)
        {
            if (UserWasteZoneChanged != null)
            {
                UserWasteZoneChanged(e);
            }
        }

        /// <summary>
        /// The properties in this region hold no state of their own and pass straight through to
        /// defectControl.
        /// </summary>
        public bool BookmarksVisibility
        {
            get { return defectControl.BookmarksVisibility; }
            set { defectControl.BookmarksVisibility = value; }
        }

        public LaneArrangement LaneArrangement
        {
            get { return defectControl.LaneArrangement; }
            set { defectControl.LaneArrangement = value; }
        }
        public RollDirection RollDirection
        {
            get { return defectControl.RollDirection; }
            set { defectControl.RollDirection = value; }
        }

        public int MinDefectVisualWidth
        {
            get { return defectControl.MinDefectVisualWidth; }
            set { defectControl.MinDefectVisualWidth = value; }
        }

        public System.Windows.Media.Brush AcceptedDefectBrush
        {
            get { return defectControl.AcceptedDefectBrush; }
            set { defectControl.AcceptedDefectBrush = value;}
        }

        /// <summary>
        /// DefaultValue only informs designers and serializers; it does not set the value, which
        /// always comes from defectControl.
        /// </summary>
        [System.ComponentModel.DefaultValue(4)]
        public double AcceptedDefectHeight
        {
            get { return defectControl.AcceptedDefectHeight; }
            set { defectControl.AcceptedDefectHeight = value; }
        }

        public nqRollMapMarkerCollection Markers
        {
            get { return defectControl.mMarkers; }
        }

        protected override void OnPreviewMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDoubleClick(e);
        }

        //and DefectDataControl specific double Properties
        public double InnerMargin
        {
            get { return defectControl.InnerMargin; }
            set { defectControl.InnerMargin = value; }
        }

        public double Maximum
        {
            get { return defectControl.Maximum; }
            set { defectControl.Maximum = value; }
        }
        public double Minimum
        {
            get { return defectControl.Minimum; }
            set { defectControl.Minimum = value; }
        }

        public double Position
        {
            get { return defectControl.Position; }
            set { defectControl.Position = value; }
        }

        public int ActiveLanes
        {
            get { return defectControl.ActiveLanes; }
            set { defectControl.ActiveLanes = value; }
        }

        public RollTicket ActiveRoll
        {
            get { return defectControl.ActiveRoll; }
            set { defectControl.ActiveRoll = value; }
        }

        public int ExtraTracks
        {
            get { return defectControl.ExtraTracks; }
            set { defectControl.ExtraTracks = value; }
        }

        public string[] TrackNames
        {
            get { return defectControl.TrackNames; }
            set { defectControl.TrackNames = value; }
        }

        public bool IsDraggingZoomEnabled
        {
            get { return defectControl.IsDraggingZoomEnabled; }
            set { defectControl.IsDraggingZoomEnabled = value; }
        }

        public bool IsDraggingUserWasteZoneEnabled
        {
            get { return defectControl.IsDraggingUserWasteZoneEnabled; }
            set { defectControl.IsDraggingUserWasteZoneEnabled = value; }
        }

        public bool IsDraggingUserIgnoreZoneEnabled
        {
            get { return defectControl.IsDraggingUserIgnoreZoneEnabled; }
            set { defectControl.IsDraggingUserIgnoreZoneEnabled = value; }
        }

        public bool IsDraggingLaneEnabled
        {
            get { return defectControl.IsDraggingLaneEnabled; }
            set { defectControl.IsDraggingLaneEnabled = value; }
        }
        #endregion IDefectsPresenter Members

        #region NullReset

        /// <summary>
        /// Re-selects the last recorded error. Nothing happens if the error position is negative,
        /// or if neither the lane and defect-index pair nor the track and event-index pair is fully
        /// non-negative. Example: position 12.5, lane 2, defect index 7 and track -1 counts as a
        /// defect. DefectSelected is then raised if subscribed, and the control highlights lane 2
        /// at 12.5.
        /// </summary>
        public void NavigateToLastPosition(DefectsData aDefectsData)
        {
            if (aDefectsData._lastErrorPosition >= 0)
            {
                bool hasDefect = aDefectsData._lastLaneNumber >= 0 && (aDefectsData._lastDefectStorageIndex >= 0);
                bool hasEvent = aDefectsData._lastTrackNumber >= 0 && (aDefectsData._lastEventStorageIndex >= 0);

                if (hasDefect || hasEvent)
                {
                    if (DefectSelected != null)
                    {
                        DefectSelected(new SelectedDefectEntry(aDefectsData._lastDefectEntry, aDefectsData._lastLaneNumber, aDefectsData._lastTrackNumber));
                    }
                    defectControl.ShowAndReplaceSelectedDefectAndEventVisuals(aDefectsData._lastLaneNumber, aDefectsData._lastErrorPosition);
                }
            }
        }

        public event FreezeEventHandler FreezeClicked;

        public event ReleaseEventHandler EvtRelease;


        public event UserWasteZoneDefinitionEventHandler UserWasteZoneDefined;

        public event UserWasteZoneDefinitionEventHandler UserWasteZoneChanged;

        /// <summary>
        /// Subscribers act first, then the selection highlight is hidden, as btnNul_Click also
        /// does.
        /// </summary>
        public void Release()
        {
            if (EvtRelease != null)
            {
                EvtRelease();
            }
            defectControl.HideSelectedDefectAndEventVisuals();
        }
        #endregion NullReset
        #region Production State Display

        /// <summary>
        /// The button content is the resource named for the state; FindResource throws if that
        /// resource is missing.
        /// </summary>
        public void setProductionState(bool isInProduction)
        {
            btnProductionState.Content = FindResource(isInProduction ? "ProductionButtonImage" : "MakeReadyButtonImage");
        }

        #endregion

        #region event handling

        //event object referencing control
        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            defectControl.ZoomIn();
        }
        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            defectControl.ZoomOut();
        }


        private void btnZoom100_Click(object sender, RoutedEventArgs e)
        {
            defectControl.Zoom100();
            defectControl.NavigateViewToMaximum();
        }

        private void cbxLaneArrangement_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            defectControl.LaneArrangement = (LaneArrangement)cbxLaneArrangement.SelectedIndex;
        }

        private void cbxRollDirection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            defectControl.RollDirection = (RollDirection)cbxRollDirection.SelectedIndex;
        }
        /// <summary>
        /// Toggles on the control's own IsFrozen state rather than the button's state, so it stays
        /// correct after a mouse press has frozen the map.
        /// </summary>
        private void btnFreeze_Click(object sender, RoutedEventArgs e)
        {
            if (defectControl.IsFrozen)
            {
                UnFreeze();
            }
            else
            {
                Freeze();
            }
        }

        /// <summary>
        /// FreezeClicked receives the inverse of the new frozen state: true here on unfreeze, false
        /// in Freeze().
        /// </summary>
        private void UnFreeze()
        {
            defectControl.Freeze(false, true);

            if (FreezeClicked != null)
            {
                FreezeClicked(true);
            }
            btnFreeze.PressReleaseState = nqWPFPressReleaseButton.State.Released;
        }
        private void Freeze()
        {
            defectControl.Freeze(true, true);
            btnZoom100.Visibility = Visibility.Visible;

            if (FreezeClicked != null)
            {
                FreezeClicked(false);
            }

            btnFreeze.PressReleaseState = nqWPFPressReleaseButton.State.Pressed;
        }
        /// <summary>
        /// Swaps DownUp and UpDown; any other arrangement is written back unchanged.
        /// </summary>
        private void btnUpDownLanes_Click(object sender, RoutedEventArgs e)
        {
            var newLaneArr = defectControl.LaneArrangement;
            if (newLaneArr == LaneArrangement.DownUp)
                newLaneArr = LaneArrangement.UpDown;
            else if (newLaneArr == LaneArrangement.UpDown)
                newLaneArr = LaneArrangement.DownUp;
            defectControl.LaneArrangement = newLaneArr;
        }

        /// <summary>
        /// Swaps LeftRight and RightLeft; any other direction is written back unchanged.
        /// </summary>
        private void btnLeftRightLanes_Click(object sender, RoutedEventArgs e)
        {
            var newDirection = defectControl.RollDirection;
            if (newDirection == RollDirection.LeftRight)
                newDirection = RollDirection.RightLeft;
            else if (newDirection == RollDirection.RightLeft)
                newDirection = RollDirection.LeftRight;
            defectControl.RollDirection = newDirection;
        }

        /// <summary>
        /// OK shrinks the window onto its icon rectangle rather than closing it.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            VisualMinimize();
        }

        private void btnNul_Click(object sender, RoutedEventArgs e)
        {
            if (NullResetClicked != null)
            {
                NullResetClicked(false);
            }
            defectControl.HideSelectedDefectAndEventVisuals();
        }
        #endregion event handling


        #region IDefectBookmarksPresenter Members

        /// <summary>
        /// Explicit interface implementations, so callers reach these through the interface type,
        /// not through the window.
        /// </summary>
        void IDefectBookmarksPresenter.NotifyUpdate(bool aReverseDirection, IDefectBookmarksData aDefectBookmarksData)
        {
            if (defectControl != null)
            {
                defectControl.NotifyUpdate(aReverseDirection, aDefectBookmarksData);
            }
        }

        #endregion

        #region IDefectsPresenter Members

        void nqIDefectsPresenter.NotifyUpdate(DefectsData aDefectsData, NotifyAction aNotifyAction)
        {
            defectControl.NotifyUpdate(aDefectsData, aNotifyAction);
        }

        #endregion

        #region Production State

        private void btnProductionState_Click(object sender, RoutedEventArgs e)
        {
            GD.SystemProvider.RaiseRequestProductionStateChangeEvent();
        }

        #endregion

        /// <summary>
        /// Toggling full scale also unfreezes a frozen map, which raises FreezeClicked(true).
        /// </summary>
        private void buttonFullScale_Click(object sender, RoutedEventArgs e)
        {
            defectControl.ToggleFullScale(buttonFullScale);
            if (defectControl.IsFrozen)
            {
                UnFreeze();
            }
        }
    }
}
