/*
 * Hosts the defect-queue control in a window and drives it from a DispatcherTimer. On each tick
 * the window pulls line counts, target distance, average repeat length and repeat totals from its
 * owner through the Get…Event delegates, then runs at most one queued action from the
 * nextTimerAction flags in a fixed priority order, and refreshes the control if that was
 * requested. Public methods and button handlers only set flags, so their work happens on a later
 * tick. The window can also shrink to a small strip at a given screen spot and be restored by a
 * mouse press; it saves its sizes and style first and reapplies them on restore.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;

using System.Windows.Interop;
using TubeBase.SystemQueues;
using TubeContracts.Configuration;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using TubeBase;

namespace TubeWpfControls.DefectQueue
{
    public partial class nqWPFDefectQueueWindow : Window, INotifyPropertyChanged
    {
        #region --- member variables ---

        /// <summary>
        /// Angles in degrees that the view binds to; SetRotation sets them, and VisualMinimize
        /// zeroes the window and button angles for the strip.
        /// </summary>
        private double rotationButtons = 0;
        private double rotationControl = 0;
        private double rotationWindow = 0;

        /// <summary>
        /// Set when the control reports a selection, and used by selectRepeat on a later tick.
        /// </summary>
        private int _internalRepeatIndex;
        private int _repeatID;
        private int totalRepeatCounter;

        /// <summary>
        /// allLines is the accumulated line count read on the latest tick, and prevLines is the
        /// count at the last control update; if they differ, the web has moved.
        /// </summary>
        private long allLines;
        private long prevLines;
        private long processedLines;
        private long currentCameraToTarget_lines;

        private double dynRepeatHeightAverage;

        private bool webMoved;
        
        IDefectQueueSystemSettings settings;

        private DispatcherTimer uiUpdateTimer;
        /// <summary>
        /// Pending work as a set of flags. Each handler clears its own flag by toggling it with ^=,
        /// which clears it only because the handler runs when its flag is set.
        /// </summary>
        private TimerAction nextTimerAction;
        
        #endregion

        #region --- enums & structs ---

        //Minimize/Maximize
        const int GWL_STYLE = -16;        //Set new window style
        /// <summary>
        /// Clearing this style bit removes the title-bar system menu, and with it the caption
        /// buttons.
        /// </summary>
        const int WS_SYSMENU = 0x00080000;//Window style for displaying System menu
        //--

        int minimizedWindowIconLeft;
        int minimizedWindowIconTop;
        int minimizedWindowIconWidth;
        int minimizedWindowIconHeight;

        /// <summary>
        /// True while the window is shrunk to the strip. It stops VisualMinimize from saving the
        /// strip sizes as the normal sizes, and stops LocationChanged from storing the strip
        /// position.
        /// </summary>
        bool VisualMinimized = false;

        //minimize memory of changed display settings
        double mainGridRow0Height = 0;
        double mainGridRow0MinHeight = 0;
        double mainGridRow0MaxHeight = 0;
        //--used when miminize is set
        double mainGridActualWidth = 0;
        double mainGridActualHeight = 0;
        double windowActualWidth = 0;
        double windowMinWidth = 0;
        double windowMaxWidth = 0;
        double windowWidth = 0;
        double windowActualHeight = 0;
        double windowMinHeight = 0;
        double windowMaxHeight = 0;
        double windowHeight = 0;
        WindowStyle windowStyle;

        #endregion

        #region --- delegates ---

        /// <summary>
        /// The signature passed on to owners when a defect is chosen; it is the control's selection
        /// callback without the internal index and the selectAnyway flag.
        /// </summary>
        public delegate void DefectSelectedDelegate(long aValue,
                                                    long aDatalinePrev, int aRegXPrev,
                                                    long aDataline, int aRegX, int aRegY,
                                                    double aRegQuality,
                                                    int repeatID,
                                                    bool isSkippable);

        public delegate bool ResetClickedDelegate(bool isStateChangeRequired);
        public delegate int GetIntDelegate();
        public delegate long GetLongDelegate();
        public delegate double GetDoubleDelegate();

        #endregion

        #region --- events ---

        public event DefectSelectedDelegate DefectSelected;
        public event EventHandler ClearDefectAndRewinderControlQueuesEvent;

        /// <summary>
        /// These are polled on every tick and invoked without a null check, so each needs a handler
        /// before the timer starts; VisualRestore also calls GetCurrentTargetDistanceLinesEvent
        /// directly.
        /// </summary>
        public event GetLongDelegate GetAccumulatedLinesEvent;
        public event GetLongDelegate GetProcessedLinesEvent;
        public event GetLongDelegate GetCurrentTargetDistanceLinesEvent;
        public event GetIntDelegate GetRepeatCounterTotalEvent;
        public event GetDoubleDelegate GetAvgRepeatLengthEvent;

        #endregion

        #region --- windows forms init ---

        /// <summary>
        /// Win32 calls that Window_Loaded uses to edit the window's style bits directly.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        #endregion

        #region --- constructor, destructor ---
        /// <summary>
        /// left, top, width and height describe where the minimized strip goes, not the window
        /// itself; the window opens at the position saved in settings.
        /// </summary>
        public nqWPFDefectQueueWindow( int left, int top, int width, int height, IDefectQueueSystemSettings _settings, nqErrorQueue errorQueue, double cameraResolution )  
        {
            settings = _settings;

            InitializeComponent();
            // The window binds to its own rotation and WebMoved properties.
            this.DataContext = this;
            DefectQueueControl.InitializeControl(errorQueue, cameraResolution);
            // Must run after settings is assigned, because it reads the orientation; for 90° and
            // 270° it also swaps MaxWidth and MaxHeight.
            SetRotation();

            this.Left = settings.LastWindowPosLeft;
            this.Top = settings.LastWindowPosTop;

            // Background priority lets input and rendering go ahead of the ticks. The timer is not
            // started here and has no Tick handler until StartUpdateTimer.
            uiUpdateTimer = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(settings.IntervalInMs)
                
            };

            // VisualMinimize moves the window to this left and top and sizes its width to match
            // this width.
            minimizedWindowIconLeft = left;
            minimizedWindowIconTop = top;
            minimizedWindowIconWidth = width;
            minimizedWindowIconHeight = height;

            this.LocationChanged += new EventHandler(Window_LocationChanged);
            this.PreviewMouseDown += new MouseButtonEventHandler(NqWPFDefectQueueWindow_PreviewMouseDown);
            this.MouseDown += Window_MouseDown;

            // The control's selection callback only records the choice and queues selectRepeat;
            // the selection itself is applied on the next tick.
            DefectQueueControl.DefectSelectedErrorEntry += DefectQueueControl_DefectSelectedErrorEntry;
        }
        #endregion

        #region --- added ---

        private void UIUpdateTimer_Callback(object sender, EventArgs e)
        {
            allLines = GetAccumulatedLinesEvent();
            currentCameraToTarget_lines = GetCurrentTargetDistanceLinesEvent();
            dynRepeatHeightAverage = GetAvgRepeatLengthEvent();
            processedLines = GetProcessedLinesEvent();
            totalRepeatCounter = GetRepeatCounterTotalEvent();
            
            // Any change in accumulated lines since the last control update counts as movement and
            // queues an update for this tick. For example, prevLines 1200 and allLines 1250 mean
            // the web moved; if the two are equal, the buttons that need a still web respond.
            WebMoved = allLines != prevLines;

            if (webMoved)
            {
                nextTimerAction |= TimerAction.updateDefectControl;
            }

            // Only the first pending action in this order runs per tick; the others keep their
            // flags and run on later ticks, one per tick.
            if (nextTimerAction.HasFlag(TimerAction.changeTargetPosition))
            {
                changeTargetPosition();
            }
            else if (nextTimerAction.HasFlag(TimerAction.showNearestDefectImage))
            {
                calculateNearestToTargetDefectImage();
            }
            else if (nextTimerAction.HasFlag(TimerAction.changeRepeatLength))
            {
                changeRepeatLength();
            }
            else if (nextTimerAction.HasFlag(TimerAction.selectRepeat))
            {
                selectRepeat();
            }
            else if (nextTimerAction.HasFlag(TimerAction.selectNextDefect))
            {
                selectNextRepeat();
            }
            else if (nextTimerAction.HasFlag(TimerAction.selectPreviousDefect))
            {
                selectPreviousDefect();
            }
            else if (nextTimerAction.HasFlag(TimerAction.resetDefectControl))
            {
                resetDefectControl();
            }

            // Runs after the chosen action, so a moving web refreshes the control even when an
            // action also ran; selectRepeat clears this flag, so no update follows a selection in
            // the same tick.
            if (nextTimerAction.HasFlag(TimerAction.updateDefectControl))
                updateDefectControl();
        }

        private void changeTargetPosition()
        {
            DefectQueueControl.ChangeTargetPosition(currentCameraToTarget_lines);

            // On a still web, the nearest defect image is looked up on the next tick; on a moving
            // web, an update is requested instead.
            if (!webMoved)
            {
                nextTimerAction |= TimerAction.showNearestDefectImage;
            }
            else
            {
                nextTimerAction |= TimerAction.updateDefectControl;
            }

            nextTimerAction ^= TimerAction.changeTargetPosition;
        }

        private void calculateNearestToTargetDefectImage()
        {
            // updateDefectControl toggles its flag. If the flag was clear, this sets it, and the
            // check at the end of the tick then runs the update once more and clears the flag
            // again.
            updateDefectControl();

            DefectQueueControl.CalculateNearestToTargetDefectImage(allLines, currentCameraToTarget_lines);

            nextTimerAction ^= TimerAction.showNearestDefectImage;
        }

        private void changeRepeatLength()
        {
            // Reads RepeatLength from settings when the tick runs, so callers change the settings
            // first and then call SetNewRepeatLength.
            DefectQueueControl.RearrangeRepeatsAfterRepeatLengthChanged(settings.RepeatLength);
            
            nextTimerAction ^= TimerAction.changeRepeatLength;
        }

        private void selectRepeat()
        {
            // Uses the index and ID stored by the control's selection callback.
            DefectQueueControl.SetSelectedRepeat(_internalRepeatIndex, _repeatID);

            nextTimerAction ^= TimerAction.selectRepeat;
            // Drops any pending update, so the same tick does not refresh the control right after
            // the selection.
            nextTimerAction &= ~TimerAction.updateDefectControl;
        }

        private void selectNextRepeat()
        {
            DefectQueueControl.SelectNewerDefect();

            nextTimerAction ^= TimerAction.selectNextDefect;
        }

        private void selectPreviousDefect()
        {
            DefectQueueControl.SelectOlderDefect();

            nextTimerAction ^= TimerAction.selectPreviousDefect;
        }

        private void resetDefectControl()
        {
            updateDefectControl();

            nextTimerAction ^= TimerAction.resetDefectControl;
        }

        private void updateDefectControl()
        {
            // Fetches fresh values instead of the ones cached at the start of the tick; allLines
            // and the target distance still come from that tick's cache.
            var dynLength = GetAvgRepeatLengthEvent();
            var processed = GetProcessedLinesEvent();
            var repeatCounter = GetRepeatCounterTotalEvent();

            DefectQueueControl.UpdateQueueGUI(repeatCounter,
                                              allLines,
                                              processed,
                                              dynLength, 
                                              currentCameraToTarget_lines);

            // Recording allLines here makes the next tick report no movement unless more lines
            // arrive.
            prevLines = allLines;

            nextTimerAction ^= TimerAction.updateDefectControl;
        }

        public void StopUpdateTimer()
        {
            if (IsTimerRunning)
            {
                uiUpdateTimer.Stop();
                // The handler is unhooked on stop, so a later StartUpdateTimer attaches it only
                // once.
                uiUpdateTimer.Tick -= UIUpdateTimer_Callback;
            }
        }

        public void StartUpdateTimer()
        {
            if (!IsTimerRunning)
            {
                // Removing before adding keeps exactly one subscription, even if the handler is
                // still attached.
                uiUpdateTimer.Tick -= UIUpdateTimer_Callback;
                uiUpdateTimer.Tick += UIUpdateTimer_Callback;

                uiUpdateTimer.Start();
            }
        }

        public bool IsTimerRunning => uiUpdateTimer.IsEnabled;

        public void VisualMinimize()
        {
            if (VisualMinimized == false) //only change display options if display is not already changed
            {
                // Skipped while the window has no size yet, since the scale factors below divide
                // by actual sizes.
                if ((this.ActualHeight > 0) && (this.ActualWidth > 0))
                {
                    ButtonRotation = 0;
                    RotationWindow = 0;

                    Grid mainGrid = GridMain;
                    RowDefinition mainGridRow0 = mainGrid.RowDefinitions[0]; //definitiv nicht hardcoden, irgendwas ändert die Reihenfolge der Definitionen!

                    // The row named MainRow is searched for by name; if it is absent, the method
                    // leaves the window unchanged.
                    bool found = false;
                    foreach (RowDefinition def in mainGrid.RowDefinitions)
                    {
                        if (object.Equals(def.Name, "MainRow"))
                        {
                            mainGridRow0 = def;
                            found = true;
                            break;
                        }
                    }
                    if (found == false) return;

                    // The width scale makes the grid as wide as the strip, and the height scale
                    // brings the main row to 24 units. For example, a 600-wide grid and a 120-wide
                    // strip give 0.2, so MinWidth = 600 × 0.2 = 120; a 300-high row gives 0.08, so
                    // the row becomes 24.
                    double width0Scale = (double)minimizedWindowIconWidth / (double)mainGrid.ActualWidth;  //what is required to be shown
                    double height0Scale = (double)24 / (double)mainGridRow0.ActualHeight;   //what is required to be shown

                    //save current setting for restore after usage
                    this.windowStyle = WindowStyle;
                    mainGridActualWidth = mainGrid.ActualWidth;
                    mainGridActualHeight = mainGrid.ActualHeight;

                    windowActualWidth = this.ActualWidth;
                    windowMinWidth = this.MinWidth;
                    windowMaxWidth = this.MaxWidth;
                    windowWidth = this.Width;

                    windowActualHeight = this.ActualHeight;
                    windowMinHeight = this.MinHeight;
                    windowMaxHeight = this.MaxHeight;
                    windowHeight = this.Height;

                    //apply changes
                    this.WindowStyle = WindowStyle.None;

                    mainGridRow0Height = mainGridRow0.ActualHeight;
                    mainGridRow0MaxHeight = mainGridRow0.MaxHeight;
                    mainGridRow0MinHeight = mainGridRow0.MinHeight;

                    double factorializedHeight = mainGridRow0Height * height0Scale;
                    // Setting min and max to the same value pins the row at that height.
                    mainGridRow0.MinHeight = mainGridRow0.MaxHeight = factorializedHeight;
                    mainGridRow0.Height = new GridLength(factorializedHeight);

                    GridUserInteraction.Visibility = System.Windows.Visibility.Collapsed;
                    this.MinWidth = mainGridActualWidth * width0Scale;
                    this.MaxWidth = this.MinWidth;
                    this.Width = this.MinWidth;

                    this.Height = factorializedHeight + 10;  //10 is to nearly fit
                    this.MaxHeight = factorializedHeight + 10;  //10 is to nearly fit

                    this.VisualMinimized = true;

                    Left = minimizedWindowIconLeft;
                    Top = minimizedWindowIconTop;
                }
            }
        }

        public void VisualRestore(bool showNearestDefectImage)
        {
            // Returns only when both sizes are non-positive, while VisualMinimize needs both to be
            // positive.
            if ((this.ActualHeight <= 0) && (this.ActualWidth <= 0)) return;

            // The request is queued even when the window is not minimized.
            if (showNearestDefectImage)
            {
                nextTimerAction |= TimerAction.showNearestDefectImage;
            }

            if (VisualMinimized)
            {
                // Reapplies the rotations that VisualMinimize zeroed; for 90° and 270° this also
                // swaps the size limits again.
                SetRotation();

                // Calls the delegate directly instead of using the cached distance, so the target
                // is current at restore time.
                DefectQueueControl.ChangeTargetPosition(GetCurrentTargetDistanceLinesEvent());

                Grid mainGrid = GridMain;
                RowDefinition mainGridRow0 = mainGrid.RowDefinitions[0]; //definitiv nicht hardcoden, irgendwas ändert die Reihenfolge der Definitionen!

                bool found = false;
                foreach (RowDefinition def in mainGrid.RowDefinitions)
                {
                    if (object.Equals(def.Name, "MainRow"))
                    {
                        mainGridRow0 = def;
                        found = true;
                        break;
                    }
                }
                if (found == false) return;

                // Limits are restored before sizes, so the larger sizes are not clamped by the
                // strip's limits; height and width are set again below from the saved grid sizes.
                this.MaxHeight = windowMaxHeight;
                this.MinHeight = windowMinHeight;
                this.Height = windowHeight;

                this.MinWidth = windowMinWidth;
                this.MaxWidth = windowMaxWidth;
                this.MinWidth = windowMinWidth;
                this.Width = windowActualWidth;

                GridUserInteraction.Visibility = System.Windows.Visibility.Visible;
                mainGridRow0.MinHeight = this.mainGridRow0MinHeight;
                mainGridRow0.MaxHeight = this.mainGridRow0MaxHeight;
                mainGridRow0.Height = new GridLength(this.mainGridRow0Height);

                this.WindowStyle = windowStyle;

                this.Height = mainGridActualHeight;
                this.Width = mainGridActualWidth;
                // Returns the window to the last position saved while it was not minimized.
                this.Top = settings.LastWindowPosTop;
                this.Left = settings.LastWindowPosLeft;

                VisualMinimized = false;
            }
        }

        #endregion

        #region --- event handler ---
        /// <summary>
        /// Dragging with the left button anywhere on the window moves it.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //after window is loaded, remove min- and restore-buttons
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Clears only the system-menu bit and keeps every other style bit as read.
            SetWindowLong(hwnd, GWL_STYLE,
                          GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            VisualMinimize();
        }

        private void ButtonReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset is ignored while the web moves; the queue reset itself runs on a later tick.
            if (webMoved == false)
            {
                ClearDefectAndRewinderControlQueuesEvent?.Invoke(this, null);
                ResetQueue();
            }
        }

        private void ButtonSkip_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// A press anywhere on the strip restores the window without asking for the nearest defect
        /// image; as a preview event, this runs before child controls handle the press.
        /// </summary>
        private void NqWPFDefectQueueWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (VisualMinimized)
            {
                VisualRestore(false);
            }
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (VisualMinimized == false)
            {
                // Only the normal window position is stored, never the strip position.
                settings.LastWindowPosLeft = (int)Left;
                settings.LastWindowPosTop = (int)Top;
            }
        }

        private void DefectQueueControl_DefectSelectedErrorEntry(long aValue,
                                                                 long aDatalinePrev, int aRegXPrev,
                                                                 long aDataline, int aRegX, int aRegY,
                                                                 double aRegQuality,
                                                                 int repeatID,
                                                                 bool isSkippable,
                                                                 int internalRepeatIndex,
                                                                 bool selectAnyway)
        {
            // While the web moves, a selection is accepted only when the control passes
            // selectAnyway.
            if ((webMoved == false) || selectAnyway)
            {
                nextTimerAction |= TimerAction.selectRepeat;

                _internalRepeatIndex = internalRepeatIndex;
                _repeatID = repeatID;

                DefectSelected?.Invoke(aValue,
                                       aDatalinePrev, aRegXPrev,
                                       aDataline, aRegX, aRegY, aRegQuality,
                                       repeatID, isSkippable);
            }
        }
       
        private void ButtoNextDefect_Click(object sender, RoutedEventArgs e)
        {
            if (webMoved == false)
            {
                // For 0° and 90°, Next maps to the older defect; for 180° and 270°, which
                // SetRotation turns by 180°, it maps to the newer one.
                switch ((nqOrientationIndex)settings.OrientationIndex)
                {
                    case nqOrientationIndex.a0:
                    case nqOrientationIndex.a90:
                        {
                            nextTimerAction |= TimerAction.selectPreviousDefect;
                        }
                        break;

                    case nqOrientationIndex.a180:
                    case nqOrientationIndex.a270:
                        {
                            nextTimerAction |= TimerAction.selectNextDefect;
                        }
                        break;

                    default: break;
                }
            }
        }

        private void btnPreviousDefect_Click(object sender, RoutedEventArgs e)
        {
            if (webMoved == false)
            {
                // This is the mirror of the Next button: for 0° and 90° it selects the newer
                // defect, and for 180° and 270° the older one.
                switch ((nqOrientationIndex)settings.OrientationIndex)
                {
                    case nqOrientationIndex.a0:
                    case nqOrientationIndex.a90:
                        {
                            nextTimerAction |= TimerAction.selectNextDefect;
                        }
                        break;

                    case nqOrientationIndex.a180:
                    case nqOrientationIndex.a270:
                        {
                            nextTimerAction |= TimerAction.selectPreviousDefect;
                        }
                        break;

                    default: break;
                }
            }
        }
        #endregion

        #region --- properties ---
        /// <summary>
        /// The window turns 90° and the buttons 270° for both 90° and 270°, and the control turns
        /// 180° for 180° and 270°. Each call with 90° or 270° swaps MaxWidth and MaxHeight, using
        /// tmp to hold the old width.
        /// </summary>
        public void SetRotation()
        {
            double aRot = 0;
            double aRotW = 0;
            double aRotB = 0;

            var orientation = (nqOrientationIndex)settings.OrientationIndex;

            double tmp = MaxWidth;
            switch (orientation)
            {
                case nqOrientationIndex.a0:
                    break;
                case nqOrientationIndex.a180:
                    aRot = 180;
                    break;
                case nqOrientationIndex.a90:
                    aRotW = 90;
                    aRotB = 270;
                    MaxWidth = MaxHeight;
                    MaxHeight = tmp;
                    break;
                case nqOrientationIndex.a270:
                    aRotW = 90;
                    aRotB = 270;
                    aRot = 180;
                    MaxWidth = MaxHeight;
                    MaxHeight = tmp;
                    break;
            }

            ButtonRotation = aRotB;
            RotationControl = aRot;
            RotationWindow = aRotW;
        }

        /// <summary>
        /// Only queues the reset; on a later tick it runs as a control update.
        /// </summary>
        public void ResetQueue()
        {
            nextTimerAction |= TimerAction.resetDefectControl;
        }

        public void SetNewRepeatLength()
        {
            // schedule control update
            nextTimerAction |= TimerAction.changeRepeatLength;
        }

        public void SetNewTargetPosition()
        {
            nextTimerAction |= TimerAction.changeTargetPosition;
        }

        /// <summary>
        /// This setter and the other two rotation setters notify on every set, even for the same
        /// value.
        /// </summary>
        public double RotationWindow
        {
            get { return rotationWindow; }
            set
            {
                rotationWindow = value;

                NotifyPropertyChanged("RotationWindow");
            }
        }

        public double ButtonRotation
        {
            get { return rotationButtons; }
            set
            {
                rotationButtons = value;
                NotifyPropertyChanged("ButtonRotation");
            }
        }

        public double RotationControl
        {
            get { return rotationControl; }
            set
            {
                rotationControl = value;
                NotifyPropertyChanged("RotationControl");
            }
        }
        
        /// <summary>
        /// Notifies only on an actual change, unlike the rotation properties.
        /// </summary>
        public bool WebMoved
        {
            get { return webMoved; }
            set 
            {
                if (webMoved != value)
                {
                    webMoved = value; 
                    NotifyPropertyChanged("WebMoved");
                }
            }
        }
        #endregion

        #region --- INotifyPropertyChanged ---
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        /// <summary>
        /// CallerMemberName fills in the property name when none is passed; the properties here
        /// pass it explicitly.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
