/*
 * Drives the traversing camera from a borderless Windows Forms panel. A hosted WPF element shows a
 * cylinder image built from reference image sequences, and the operator drags a detail rectangle
 * over it; calibration settings turn that rectangle's X into stepper motor targets. The form also
 * places and zooms a separate live window on the secondary monitor. Acquisition, image and system
 * events arrive on other threads; each handler checks for a handle and for closing, then re-enters
 * itself on the UI thread through Invoke. Shared state such as newSequenceUpdateBehavior,
 * skipNextReferenceSequence, progressBarValue and a stopwatch decides whether an arriving sequence
 * is shown, re-centred or re-zoomed. A calibration mode swaps the user panel for a grid of
 * supporting points, whose edits are exported back into the global calibration settings and move
 * the motor.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AuxiliaryFunctions;
using ImageUI;
using ImageUI.WpfControls;
using Native;
using TubeBase;
using TubeContracts.Enums;
using TubeControls;
using TubeForms;
using TubeHardware;
using TubeResources;
using TubeSystem;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using WindowsRectangle = System.Windows.Rect;
using WindowsSize = System.Windows.Size;
using WindowsPoint = System.Windows.Point;
using ImageControl = ImageUI.WpfControls.TraversingCameraControlElementHost;
using PixelFormats = System.Windows.Media.PixelFormats;

namespace TubeScan
{
    /// <summary>
    /// The form keeps one WPF live window, handed in by the caller, above other windows. It writes
    /// its results into the global settings objects rather than holding its own copies, so other
    /// windows see changes at once.
    /// </summary>
    public class TraversingCameraControlWindow : global::System.Windows.Forms.Form
    {
        /// <summary>
        /// Tested as flags with a bitwise AND against CompleteUpdate. NoUpdate is zero and is read
        /// as "sequence already applied".
        /// </summary>
        [Flags()]
        private enum SequenceImageUpdateBehavior
        {
            NoUpdate = 0,
            /// <summary>
            /// Set by AdjustLengthOffset. The next applied sequence re-centres the detail view but
            /// skips Zoom, because the CompleteUpdate bit is not set.
            /// </summary>
            UpdateWithoutZoomReset = 1,
            /// <summary>
            /// Set as the start value, by ForceSequenceImageUpdate, on job load and on every
            /// cylinder change. The next applied sequence also calls Zoom on the element host.
            /// </summary>
            CompleteUpdate = 2,
        }

        /// <summary>
        /// Null until the first sequence is applied. HandleCylinderImageChange then creates it once
        /// and afterwards only rearranges it, and its Source is what the element host shows as the
        /// cylinder image.
        /// </summary>
        private TubeBase.nqDynamicWriteableBitmap m_cylinderWriteableBitmap = null;
        /// <summary>
        /// Starts at CompleteUpdate, so the first sequence after start-up bypasses the update
        /// throttle and resets the zoom.
        /// </summary>
        private SequenceImageUpdateBehavior newSequenceUpdateBehavior = SequenceImageUpdateBehavior.CompleteUpdate;
        /// <summary>
        /// Holds the element host's size from just before the switch to full size. It stays empty
        /// until the first such switch and is written back when the host leaves full size.
        /// </summary>
        private System.Drawing.Size controlSizeRegular;

        /// <summary>
        /// Lower bound for the zoom-out button in ConfigureComponents.
        /// ChangeTraversingCameraWindowWPFZoom itself divides by 1.25 without clamping to this
        /// value.
        /// </summary>
        private const double MinTraversingCameraWindowWPFZoom = 0.25;

        /// <summary>
        /// Upper bound for the zoom-in button in ConfigureComponents. The zoom itself is only
        /// multiplied by 1.25, so a step from just below 1 can end above it.
        /// </summary>
        private const double MaxTraversingCameraWindowWPFZoom = 1;

        /// <summary>
        /// Upper clamp used by ChangeTraversingCameraAoiZoom. The lower clamp is the current window
        /// zoom.
        /// </summary>
        private const double MaxTraversingCameraAoiZoom = 4;

        private static readonly Size panel_AoiLocation_ButtonSize = new Size(90, 72);

        private const int panel_AoiLocation_ButtonGapSize = 10;

        private static readonly Brush partialLineAverageZoneBrush = new SolidBrush(Color.FromArgb(64, 255, 0, 0));

        // Scaling factor between WPF window location and Control location of scaled down TraversingCamera window
        private double panel_WindowLocationSelection_ScaleFactorX;
        private double panel_WindowLocationSelection_ScaleFactorY;

        /// <summary>
        /// True only between MouseDown and MouseUp on the thumbnail rectangle. MouseMove drags the
        /// live window only while it is set.
        /// </summary>
        private bool mouseDownWindowLocation = false;
        /// <summary>
        /// Screen coordinates from Control.MousePosition. MouseMove replaces them after every move,
        /// so each move applies only the delta since the previous one.
        /// </summary>
        private int mouseDownPositionX;
        private int mouseDownPositionY;



        /// <summary>
        /// The live window passed to the constructor. This form sets its position, size and
        /// visibility, and reads its CameraImage for the detail view and for saving.
        /// </summary>
        TraversingCameraWindowWPF traversingCameraWindowWPF;
        /// <summary>
        /// Replaced by a new source for every motor target. It is cancelled only while the previous
        /// drive task has not yet completed.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;
        /// <summary>
        /// The most recent drive task. It is checked so that a new target can cancel a drive still
        /// running.
        /// </summary>
        private Task traversingCameraStepperMotorSetTargetPositionInMMTask = null;

        /// <summary>
        /// The shared configuration singleton. The same instance is given to the element host and
        /// the adjust window, so sizes and positions agree between them.
        /// </summary>
        TraversingCameraConfiguration traverseSettings = TraversingCameraConfiguration.Instance;

        /// <summary>
        /// The main form. It is told when this window hides, and it is asked to update its repeat
        /// information after a cylinder change.
        /// </summary>
        TubeScanMain parent;
        /// <summary>
        /// A percentage from 0 to 100. The acquisition thread writes it and timerProgress_Tick
        /// reads it on the UI thread; the timer also sets it to the bar maximum while the throttle
        /// waits.
        /// </summary>
        int progressBarValue;
        /// <summary>
        /// Vertical centre of the detail view in sequence lines. It starts at half the sequence
        /// height, is reset to that on the first applied sequence, and follows the Y of each
        /// non-calibration drag.
        /// </summary>
        int traversingCameraImageCenterY;


        /// <summary>
        /// True while a reference sequence is only partly acquired. It is updated on every sequence
        /// callback, before any other check.
        /// </summary>
        bool referenceImageSequenceAcquisitionPending;
        /// <summary>
        /// Built in Initialize and set back to null when the adjust window closes. The adjust
        /// button then builds a new one.
        /// </summary>
        TubeForms.nqTraverseImageAdjust traverseImageAdjustWindow;

        /// <summary>
        /// Toggled by the calibrate button. While true, drags record supporting-point offsets
        /// instead of moving the motor, and new camera image events are ignored.
        /// </summary>
        bool calibrationActive = false;
        /// <summary>
        /// Created in Load. ImportCalibrationSettings and all grid handlers use it, so they need
        /// Load to have run first.
        /// </summary>
        TraversingCameraCalibrationPositionViewer calibrationPositionViewer;
        /// <summary>
        /// Set in the Shown handler. Until then, grid selection events that occur while the grid is
        /// filled are ignored.
        /// </summary>
        bool windowWasShownOnce = false;
        /// <summary>
        /// Raised around code that changes the grid selection itself, so the selection handler does
        /// not treat the change as an operator choice.
        /// </summary>
        bool suppressDataGridViewEvent = false;
        /// <summary>
        /// While set, ApplyCalibrationChange returns before it stores a position or moves the
        /// motor.
        /// </summary>
        bool suppressPositioningOnRowSelection = false;
        /// <summary>
        /// Zero after a reset, minus half the sequence height after a first sequence, or derived
        /// from the Y of a drag.
        /// </summary>
        int lineOffsetAfterMovingDetailImage = 0;
        /// <summary>
        /// A one-shot flag. Only CreateReferenceImageAndRefreshView reads and clears it, so it
        /// affects the blocking copy path only.
        /// </summary>
        bool skipNextReferenceSequence = false;
        /// <summary>
        /// Started on the first throttled sequence and restarted after each applied one.
        /// timerProgress_Tick reads it to keep the bar full while the throttle waits.
        /// </summary>
        Stopwatch referenceSequenceImageUpdateStopWatch = new Stopwatch();

        /// <summary>
        /// A 32 bpp bitmap the size of one traversing camera image. It is allocated at the end of
        /// Initialize, filled by UpdateBitmapData and drawn into the debug picture box.
        /// </summary>
        Bitmap traversingCameraReferenceBitmap;

        /// <summary>
        /// InitializeComponent must run first, because every later step reads designer controls.
        /// The WPF window is stored before Initialize, which binds its CameraImage and positions
        /// it.
        /// </summary>
        public TraversingCameraControlWindow(TraversingCameraWindowWPF traversingCameraWindowWPF, TubeScanMain aParent)
        {
            InitializeComponent();
            nqComboBox_Cylinder.ExpandWidthOnDropDown = true;
            this.traversingCameraWindowWPF = traversingCameraWindowWPF;
            this.traversingCameraWindowWPF.Topmost = true;
            Activated += TraversingCameraControlWindow_Activated;
            parent = aParent;
            // Initialize also subscribes to the global events, so from here on callbacks can
            // arrive, including ones from other threads.
            Initialize();
        }

        /// <summary>
        /// Makes the next applied sequence bypass the throttle, re-centre the detail view and
        /// re-zoom. The flag is cleared again as soon as that sequence has been applied.
        /// </summary>
        public void ForceSequenceImageUpdate()
        {
            newSequenceUpdateBehavior = SequenceImageUpdateBehavior.CompleteUpdate;
        }

        /// <summary>
        /// Each call adds one more subscription. Initialize calls it once, and FormClosing removes
        /// one through DetachFromTraversingCameraImageEvent.
        /// </summary>
        public void AttachToTraversingCameraImageEvent()
        {
            GD.Vision.TraversingCameraNewImageEvent += GD_Vision_NewTraversingCameraImageEvent;
        }

        public void DetachFromTraversingCameraImageEvent()
        {
            GD.Vision.TraversingCameraNewImageEvent -= GD_Vision_NewTraversingCameraImageEvent;
        }

        /// <summary>
        /// Follows the calibration panel's visibility, not calibrationActive. Just showing the
        /// panel therefore turns the sequence throttle off.
        /// </summary>
        private bool PositionCalibrationModeEnabled { get { return panelCalibration.Visible; } }

        /// <summary>
        /// In calibration mode this returns zero, so every incoming sequence is shown at once and
        /// the timer shows no wait.
        /// </summary>
        private int SecondsToWaitForSequenceUpdate
        {
            get
            {
                if (PositionCalibrationModeEnabled)
                    return 0;
                else
                    return traverseSettings.UserInterface.ReferenceSequenceUpdateTimerIntervalInSeconds;
            }
        }

        /// <summary>
        /// True after a sequence has been applied, until ForceSequenceImageUpdate or a cylinder or
        /// length change asks for a new full update.
        /// </summary>
        private bool ReferenceSequenceTakenOnce { get { return newSequenceUpdateBehavior == SequenceImageUpdateBehavior.NoUpdate; } }
        /// <summary>
        /// Debug controls are re-evaluated on every activation, in addition to the
        /// ToggleDebugButtons event.
        /// </summary>
        private void TraversingCameraControlWindow_Activated(object sender, EventArgs e)
        {
            ShowDebugControls(GD.Production.ShowDebugButtons);
        }

        /// <summary>
        /// The viewer must exist before ImportCalibrationSettings fills the grid through it.
        /// </summary>
        private void TraversingCameraControlWindow_Load(object sender, EventArgs e)
        {
            calibrationPositionViewer = new TraversingCameraCalibrationPositionViewer(dataGridViewPositionCalibration);
            ImportCalibrationSettings();
            // Shows the current cylinder's length offset, or the global LengthOffset_mm when no
            // cylinder is current, to three decimals.
            label_LengthOffset_mm.Text = GD.Settings.CurrentCylinderSetting != null ? GD.Settings.CurrentCylinderSetting.LengthOffset_mm.ToString("0.000") : GD.Settings.LengthOffset_mm.ToString("0.000");

            // The form is sized for the primary monitor first, so the drop-down height below can
            // use the final form height.
            TubeScanMain.SetPrimaryMonitorFormSize(this);
            nqComboBox_Cylinder.DropDownHeight = this.Height;
        }

        /// <summary>
        /// The adjust window's ZoomPanel becomes the element host's detail zoom panel. Its
        /// FormClosed handler clears the field, so a later click builds a fresh window.
        /// </summary>
        void InitializeTCAdjustWindow()
        {
            traverseImageAdjustWindow = new nqTraverseImageAdjust()
            {
                OnTraversingCameraZoomChanged = TraversingCameraZoomChangedHandler,
                OnToggleRotation = ToggleRotationHandler,
                TraverseSettings = traverseSettings
            };
            traversingCameraControlElementHost1.DetailZoomAreaPanel = traverseImageAdjustWindow.ZoomPanel;
            traverseImageAdjustWindow.FormClosed += TraverseImageAdjustWindowFormClosed;

            // Called after all callbacks and settings are in place, so anything it raises finds
            // them set.
            traverseImageAdjustWindow.Initialize();
        }
        /// <summary>
        /// The order matters. The display control is bound before the adjust window takes its zoom
        /// panel, and the scale factors are computed before Layout_panel_WindowLocation uses them.
        /// </summary>
        private void Initialize()
        {
            InitializeTraversingCameraDisplayControl();
            InitializeTCAdjustWindow();
            checkBoxDebugBlockingCylinderView.Checked = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.UseBlockingApproachForCylinderImageCopy;
            // On a portrait primary monitor with no second monitor, the monitor panel is narrowed
            // and the camera panel moves to the right of the counter label.
            if (!nqPresentation.PrimaryMonitorIsLandscape && !nqPresentation.SecondMonitorAvailable)
            {
                var l = label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset;
                panel_MonitorControl.Width = 166;
                l.Left = 138;

                panel_CameraPosition.Left = l.Left + l.Width + 34;
            }

            // Maps secondary-monitor pixels to the thumbnail panel. For example, a 200 px panel on
            // a 1920 px monitor gives about 0.104.
            panel_WindowLocationSelection_ScaleFactorX = (double)panel_WindowLocationSelection.Width / (double)nqPresentation.SecondaryMonitorRectangle.Width;
            panel_WindowLocationSelection_ScaleFactorY = (double)panel_WindowLocationSelection.Height / (double)nqPresentation.SecondaryMonitorRectangle.Height;
            // Selecting the stored cylinder here goes through SetIndexProgrammatically, so
            // start-up does not run the change handler, which would discard the sequence and
            // deactivate inspection.
            this.Refresh_comboBox_Cylinder_Items();
            ConfigureComponents();
            // Disables the stabilization button until the first sequence is applied.
            // ApplyNewCylinderImage and CreateReferenceImageAndRefreshView enable it again.
            SetUIStateNeedReferenceImageSequenceGrab();
            // Drives the motor to the stored image centre X right at start-up.
            SendTargetPositionToStepperMotor();
            // Passing true also lays out the WPF live window through
            // LayoutTraversingCameraWindowWPF.
            Layout_panel_WindowLocation(true);
            LayoutTraversingCameraWindowWPF();
            // Called once directly, so the counter label can show the current value before any
            // change event. It returns early if the handle does not exist yet.
            this.SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged();
            GD.SystemProvider.TraversingCamera.NumberOfReferenceImagesTakenSinceLastProgramResetChanged += SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
            GD.SystemProvider.TraversingCamera.ImageStabilizationEnabledChanged += SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged;
            GD.SystemProvider.TraversingCamera.RegistrationAreaChanged += SystemProvider_TraversingCamera_RegistrationAreaChanged;
            GD.SystemProvider.TraversingCamera.CalibrationReady += SystemProvider_TraversingCamera_CalibrationReady;
            GD.SystemProvider.ToggleDebugButtons += SystemProvider_ToggleDebugButtons;
            GD.SystemProvider.DiscardReferenceImageSequenceEvent += OnDiscardReferenceImageSequence;
            GD.SystemProvider.RepeatLengthChangedEvent += OnRepeatLengthChanged;
            GD.SystemProvider.TCLiveWindowPositionChangedEvent += SystemProvider_TCLiveWindowPositionChangedEvent;
            this.AttachToTraversingCameraImageEvent();
            // Runs before stabilization is switched on below. If stabilization was off, this adds
            // a reference image request.
            GrabNewTraversingCameraReferenceImage();
            GD.TCProduction.ImageStabilizationEnabled = true;
            GD.SystemProvider.TraversingCamera.ImageSequenceReady += OnReferenceImageSequenceReady;
            GD.SystemProvider.LoadNewJobFinishedEvent += OnLoadNewJobFinished;
            GD.SystemProvider.TraversingCamera.CameraPositionCalibrationActivated += OnCalibrationActivated;
            label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.BringToFront();
            // Setting Text raises TextChanged, which parses the text and writes the same threshold
            // back into the settings.
            textBox_AveragingSimilarityThreshold.Text = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.AveragingSimilarityThreshold.ToString();
            // The bitmap uses the camera image width and height, so UpdateBitmapData can lock the
            // settings' image rectangle inside it.
            traversingCameraReferenceBitmap = new Bitmap(traverseSettings.TraversingCameraImageWidth, traverseSettings.TraversingCameraImageHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        }

        void OnRepeatLengthChanged()
        {
            // A new repeat length re-zooms the cylinder view in the element host.
            this.traversingCameraControlElementHost1.Zoom();
        }

        /// <summary>
        /// Public, and also called each time the window becomes visible. The grid is then rebuilt
        /// from the saved supporting points, replacing any rows that were not exported.
        /// </summary>
        public void ImportCalibrationSettings()
        {
            // Unhooking the handler during the import stops the reloaded rows from driving the
            // motor through selection changes.
            dataGridViewPositionCalibration.SelectionChanged -= dataGridViewPositionCalibration_SelectionChanged;
            calibrationPositionViewer.Import(GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints);
            dataGridViewPositionCalibration.SelectionChanged += dataGridViewPositionCalibration_SelectionChanged;
        }

        private void OnCalibrationActivated()
        {
            // Setting Visible forces the handle to be created when the call comes in before the
            // window was ever shown. That is only possible on the UI thread, so a call from
            // another thread without a handle is dropped.
            if (!IsHandleCreated)
            {
                if (InvokeRequired)
                {
                    return;
                }
                Visible = true;
                if (!IsHandleCreated)
                {
                    return;
                }
            }
            if (_closing)
            {
                return;
            }
            if (InvokeRequired)
            {
                try
                {
                    // The re-entered call repeats the handle and closing checks, this time on the
                    // UI thread.
                    this.Invoke(new global::System.Action(() => { OnCalibrationActivated(); }));
                }
                catch (global::System.ObjectDisposedException) { }
                return;
            }

            // Showing the calibration panel changes the grid selection. The flag keeps that from
            // being read as an operator row choice, which would move the motor.
            suppressDataGridViewEvent = true;
            Visible = true;
            // Showing the calibration panel also makes PositionCalibrationModeEnabled true, which
            // turns the sequence throttle off.
            SetCalibrationControlsVisibleState(true);
            suppressDataGridViewEvent = false;
        }

        /// <summary>
        /// Exactly one of the calibration and user panels is visible. Column widths are recomputed
        /// each time, because they depend on the grid's current width and first cell.
        /// </summary>
        private void SetCalibrationControlsVisibleState(bool visible)
        {
            panelCalibration.Visible = visible;
            panelUserMode.Visible = !visible;
            ArrangeDataGridViewColumns();
        }

        private void ArrangeDataGridViewColumns()
        {
            // With no rows there is no cell to measure, so a left edge of 42 px stands in for the
            // row header width.
            Rectangle rectangle = new Rectangle(42, 0, 0, 0);
            if (dataGridViewPositionCalibration.RowCount > 0)
            {
                rectangle = dataGridViewPositionCalibration.GetCellDisplayRectangle(0, 0, true);
            }
            // The width left after the row header is split evenly over the columns. For example,
            // 442 px with a 42 px header and 4 columns gives 100 px each. Columns 0 to 3 must
            // exist.
            int w = (dataGridViewPositionCalibration.Width - rectangle.Left) / dataGridViewPositionCalibration.Columns.Count;
            // Headers and widths are rewritten on every call, so the four columns always have
            // equal widths.
            dataGridViewPositionCalibration.Columns[0].HeaderText = "X-Position";
            dataGridViewPositionCalibration.Columns[0].Width = w;
            dataGridViewPositionCalibration.Columns[1].HeaderText = "Y-Position";
            dataGridViewPositionCalibration.Columns[1].Width = w;
            dataGridViewPositionCalibration.Columns[2].HeaderText = "X-Offset";
            dataGridViewPositionCalibration.Columns[2].Width = w;
            dataGridViewPositionCalibration.Columns[3].HeaderText = "Y-Offset";
            dataGridViewPositionCalibration.Columns[3].Width = w;
        }

        /// <summary>
        /// Public. It asks the element host to raise its detail view location notification again.
        /// </summary>
        public void ApplyWebViewingSettings()
        {
            this.traversingCameraControlElementHost1.ForceOnDetailViewLocationChanged();
        }

        private void button_Close_Click(object sender, EventArgs e)
        {
            // Leaving through Close always returns to user mode and saves the calibration points
            // before hiding.
            SetCalibrationControlsVisibleState(false);
            FinishPositionCalibration();
            Hide();
            // The main form is notified only after this window is hidden.
            parent.AfterTraversingCameraControlWindowHide();
        }

        /// <summary>
        /// Saves the whole calibration settings object. The supporting points in it are the ones
        /// last exported from the grid.
        /// </summary>
        private void FinishPositionCalibration()
        {
            GD.SaveTCCalibrationSettings();
        }

        /// <summary>
        /// Handles the event raised when a job has finished loading. The motor is driven to the new
        /// job's stored centre X before the cylinder selection is restored.
        /// </summary>
        private void OnLoadNewJobFinished(bool doRestartLiveView)
        {
            this.SendTargetPositionToStepperMotor();
            // The second-to-last combo entry is the single-image choice and the last entry opens
            // the editor, so Count - 2 picks "single image" when there is no cylinder or the
            // cylinder is not found.
            if (GD.Settings.CurrentCylinderSetting == null)
                this.nqComboBox_Cylinder.SelectedIndex = this.nqComboBox_Cylinder.Items.Count - 2;
            else
            {
                // A complete update is flagged only when a cylinder is current. The single-image
                // branch leaves the flag as it was.
                this.newSequenceUpdateBehavior = SequenceImageUpdateBehavior.CompleteUpdate;
                int index = this.GetCylinderSettingsByName(GD.Settings.CurrentCylinderSetting.Name);
                if (index < 0)
                    this.nqComboBox_Cylinder.SelectedIndex = this.nqComboBox_Cylinder.Items.Count - 2;
                else
                {
                    // The index is set without raising SelectedIndexChanged, so loading a job does
                    // not count as an operator change of the cylinder.
                    VisualHelper.SetIndexProgrammatically(nqComboBox_Cylinder, new global::System.EventHandler(nqComboBox_Cylinder_SelectedIndexChanged), index);
                    // Re-zooms at once, so the view matches the newly selected cylinder before any
                    // sequence arrives.
                    this.traversingCameraControlElementHost1.Zoom();
                    // Adds a reference image request only while stabilization is off.
                    GrabNewTraversingCameraReferenceImage();
                }
            }
        }

        /// <summary>
        /// Settings are assigned first, because UpdateDetailImagePosition reads them through
        /// CalculateTraversingImagePosition.
        /// </summary>
        void InitializeTraversingCameraDisplayControl()
        {
            this.traversingCameraControlElementHost1.Settings = this.traverseSettings;
            // Starts the centre at half the sequence height. For example, a 1000-line sequence
            // gives 500.
            traversingCameraImageCenterY = traverseSettings.ReferenceImageSequenceHeight / 2;


            traversingCameraControlElementHost1.DetailImage = traversingCameraWindowWPF.CameraImage;
            UpdateDetailImagePosition();
            // These callbacks connect the element host's drag, AOI zoom, click and resize events
            // back to this form.
            traversingCameraControlElementHost1.OnDetailViewPositionChangedAction = OnDetailViewPositionChanged;
            traversingCameraControlElementHost1.OnAoiZoomSettingsChanged = OnAoiZoomSettingsChanged;
            traversingCameraControlElementHost1.OnDetailHit = OnDetailHitTest;
            traversingCameraControlElementHost1.ControlResizeAction = OnWpfControlSizeChanged;
            SetZoomAreaOnDetailView(false);
        }

        /// <summary>
        /// A click on the detail image raises the global request for a new reference image.
        /// </summary>
        private void OnDetailHitTest()
        {
            GD.SystemProvider.TraversingCamera.RaiseForceTakeNewreRerenceImageEvent();
        }

        /// <summary>
        /// Returns a new rectangle with the location and size from
        /// CalculateTraversingImagePosition.
        /// </summary>
        private WindowsRectangle GetValidTraversingImagePosition(int yPosition_lines)
        {
            Size traversingCameraImageSize = this.traverseSettings.CylinderImageSize;
            WindowsRectangle position = CalculateTraversingImagePosition(yPosition_lines);
            return new WindowsRectangle(position.Location, position.Size);
        }

        /// <summary>
        /// Returns true when the target lies inside the motor range. The out value is always set,
        /// either to the converted target or to the clamped bound.
        /// </summary>
        private bool ValidateTraversePosition(ImageUI.WpfControls.DetailViewLocationChangedArguments args, out double stepperMotorPosition)
        {
            // Converts the end-point tolerance from millimetres to motor steps. For example, 0.5
            // mm at 0.01 mm per step gives 50 steps of clearance at each end.
            double tolerance_mm_in_stepperMotorSteps = GD.SystemSettings.TraversingCameraCalibrationSettings.StepperMotorEndPointToleranceInMillimeter / GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.TraverseResolution_mm;
            // The calibration settings map the image X of the new detail centre to motor steps.
            stepperMotorPosition = TransposeImageCoordinateToStepperMotorPosition((int)args.NewCenterPosition.X);
            // In simulation the requested position is replaced by the lower tolerance bound and
            // always accepted.
            if (GD.StartParams.UseSimulation)
            {
                stepperMotorPosition = tolerance_mm_in_stepperMotorSteps;
                return true;
            }
            short MaxPositionX = GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.MaxPositionX;

            // Out-of-range targets are clamped into [tolerance, MaxPositionX - tolerance].
            // Returning false tells the caller to map the clamped step value back to an image X.
            if (stepperMotorPosition < tolerance_mm_in_stepperMotorSteps)
            {
                stepperMotorPosition = tolerance_mm_in_stepperMotorSteps;
                return false;
            }
            else if (stepperMotorPosition > MaxPositionX - tolerance_mm_in_stepperMotorSteps)
            {
                stepperMotorPosition = MaxPositionX - tolerance_mm_in_stepperMotorSteps;
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// The adjust window may have been closed, which sets the field to null.
        /// </summary>
        void OnAoiZoomSettingsChanged()
        {
            if (traverseImageAdjustWindow == null)
            {
                return;
            }

            this.traverseImageAdjustWindow.UpdateControls();
        }

        /// <summary>
        /// Called by the element host after the operator moves the detail view. UpdateControls runs
        /// at the end in both modes.
        /// </summary>
        void OnDetailViewPositionChanged(ImageUI.WpfControls.DetailViewLocationChangedArguments args)
        {
            // Replaced below by the back-mapped X when the target was clamped, so the stored
            // position matches where the motor actually goes.
            int x = (int)args.NewCenterPosition.X;

            // In calibration mode a drag records a supporting-point offset and does not move the
            // motor.
            if (this.calibrationActive)
            {
                StoreCalibrationOffset(args);
            }
            else
            {
                double stepperMotorPosition;
                bool withinBounds = ValidateTraversePosition(args, out stepperMotorPosition);

                if (!withinBounds)
                {
                    x = GD.SystemSettings.TraversingCameraCalibrationSettings.ImagePositionFromStepperPosition(stepperMotorPosition, this.traverseSettings);
                }

                // Set before the position is sent, so a sequence arriving while the motor moves is
                // ignored. It is set again afterwards because a sequence may have consumed it in
                // between.
                this.skipNextReferenceSequence = true;
                // Clears the grid selection, so no calibration row stays highlighted after a free
                // drag.
                dataGridViewPositionCalibration.ClearSelection();
                int y = (int)args.NewCenterPosition.Y;

                // With swapped Y the offset counts from the bottom of the sequence (y - height);
                // otherwise it counts from the top as -y.
                lineOffsetAfterMovingDetailImage = traverseSettings.SwapYPosition ? y - traverseSettings.ReferenceImageSequenceHeight : -y;
                // The drag's Y becomes the new detail centre in sequence lines.
                traversingCameraImageCenterY = y;
                Resolution traversingCameraResolution = new Resolution(traverseSettings.StripeCameraResolution);
                // Converts the vertical drag from stripe-camera subpixels to millimetres and
                // divides by the static stripe correction factor. The sign is flipped for swapped
                // Y so the trigger offset moves the same way as the image.
                double change_mm = traversingCameraResolution.FromSubPixelToMillimeter(args.Offset.Y) / GD.Settings.StripeCamera_StaticStripeCorrectionFactor;
                ChangeTraversingCameraTriggerOffset_mm(traverseSettings.SwapYPosition ? -change_mm : change_mm);
                // Stored before the motor command, because the parameterless
                // SendTargetPositionToStepperMotor reads this global centre X.
                this.StoreTraversingCameraPosition(x);
                SendTargetPositionToStepperMotor();
                this.skipNextReferenceSequence = true;
            }
            this.UpdateControls();
        }

        /// <summary>
        /// The single place that writes the global centre X, which the parameterless motor send
        /// reads back.
        /// </summary>
        private void StoreTraversingCameraPosition(int xPosition)
        {
            GD.Settings.TraversingCameraImagePositionCenterX = xPosition;
        }

        /// <summary>
        /// Marshals to the UI thread, then builds a supporting point from the real motor steps and
        /// the pre-drag image position.
        /// </summary>
        private void StoreCalibrationOffset(ImageUI.WpfControls.DetailViewLocationChangedArguments args)
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { StoreCalibrationOffset(args); })); } catch (global::System.ObjectDisposedException) { }
                return;
            }

            // The actual motor steps are read at the moment of the drag, so the supporting point
            // pairs the real traverse position with the image position before the drag.
            nqTraversingCameraCalibrationPosition position = new nqTraversingCameraCalibrationPosition
            {

                XTraverse_steps = (int)GD.Vision.TraversingCameraStepperMotor.GetActualPositionInSteps(),
                XOffset = (int)args.Offset.X,
                XPosition = (int)args.PreviousCenterPosition.X,
                YPosition = (int)args.PreviousCenterPosition.Y
            };

            // The X offset travels inside the position object, while the Y offset is passed to the
            // viewer separately.
            calibrationPositionViewer.UpdateRow(position, (int)args.Offset.Y);
            // The previous X is stored and no motor command is sent, so the camera stays where it
            // was during calibration.
            StoreTraversingCameraPosition(position.XPosition);
        }

        /// <summary>
        /// Refreshes the length offset label each time the form is first shown.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            label_LengthOffset_mm.Text = GD.Settings.CurrentCylinderSetting != null ? GD.Settings.CurrentCylinderSetting.LengthOffset_mm.ToString("0.000") : GD.Settings.LengthOffset_mm.ToString("0.000");
        }

        private void TraversingCameraControlWindow_FormClosing(object sender, global::System.Windows.Forms.FormClosingEventArgs e)
        {
            // The cylinder-image and other system events are unhooked here, so a closed window no
            // longer receives callbacks.
            GD.SystemProvider.TraversingCamera.NumberOfReferenceImagesTakenSinceLastProgramResetChanged -= SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged;
            GD.SystemProvider.TraversingCamera.ImageStabilizationEnabledChanged -= SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged;
            GD.SystemProvider.TraversingCamera.RegistrationAreaChanged -= SystemProvider_TraversingCamera_RegistrationAreaChanged;
            GD.SystemProvider.ToggleDebugButtons -= SystemProvider_ToggleDebugButtons;
            GD.SystemProvider.DiscardReferenceImageSequenceEvent -= OnDiscardReferenceImageSequence;
            this.DetachFromTraversingCameraImageEvent();
            GD.SystemProvider.TraversingCamera.ImageSequenceReady -= OnReferenceImageSequenceReady;
            GD.SystemProvider.TraversingCamera.CameraPositionCalibrationActivated -= OnCalibrationActivated;
            GD.SystemProvider.LoadNewJobFinishedEvent -= OnLoadNewJobFinished;
        }

        /// <summary>
        /// Shows the number of reference images taken since the last reset. The handle and closing
        /// checks come first, and a call from another thread re-enters through Invoke. Invoke
        /// blocks the calling thread until the UI thread has run it, and an ObjectDisposedException
        /// from a form disposed in between is swallowed.
        /// </summary>
        private void SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged()
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { SystemProvider_TraversingCamera_NumberOfReferenceImagesTakenSinceLastProgramResetChanged(); })); } catch (global::System.ObjectDisposedException) { }
            }
            else
            {
                // Reads the count from the production object, not from the event, so every call
                // shows the latest value.
                this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.Text = GD.TCProduction.NumberOfReferenceImagesTakenSinceLastProgramReset.ToString();
            }

        }

        /// <summary>
        /// A change in stabilization goes through UpdateControls, which swaps the tracking button
        /// image and locks or unlocks the tracking steps.
        /// </summary>
        private void SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged()
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged(); })); } catch (global::System.ObjectDisposedException) { }
            }
            else
            {
                UpdateControls();
            }

        }

        /// <summary>
        /// The element host is given only the area's left edge and width.
        /// </summary>
        private void SystemProvider_TraversingCamera_RegistrationAreaChanged(Rectangle registrationArea)
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { SystemProvider_TraversingCamera_RegistrationAreaChanged(registrationArea); })); } catch (global::System.ObjectDisposedException) { }
            }
            else
            {
                // Only the horizontal extent of the registration area is passed on.
                this.traversingCameraControlElementHost1.ChangeRegistrationArea(registrationArea.Left, registrationArea.Width);
            }
        }

        /// <summary>
        /// The reported position is not used. The motor is driven again to the stored centre X,
        /// converted through the now-ready calibration.
        /// </summary>
        private void SystemProvider_TraversingCamera_CalibrationReady(double currentPositionInMm)
        {
            SendTargetPositionToStepperMotor();
        }

#pragma warning disable 0168
        /// <summary>
        /// Runs on the acquisition thread, so the pending flag is updated before any handle or
        /// closing check and stays current even while the window cannot show anything.
        /// </summary>
        private void OnReferenceImageSequenceReady(ExclusiveNativeBuffer referenceImageSequence, int currentImage, int totalImages, bool complete, ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns)
        {
            this.referenceImageSequenceAcquisitionPending = !complete;

            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            // A sequence that was not requested is dropped here, after the pending flag has been
            // updated.
            if (!GD.TCProduction.TakeNewReferenceImageSequence)
            {
                return;
            }

            // Progress is stored as a percentage and shown later by timerProgress_Tick. For
            // example, image 3 of 12 gives 25. The value is kept even when the frame itself is
            // dropped below.
            this.progressBarValue = (int)((double)currentImage / (double)totalImages * 100);

            // Only the first partial frame and the complete sequence are passed on to the UI
            // thread. Every other partial frame only moves the progress value, which avoids an
            // Invoke per image.
            if (!complete && currentImage > 1)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                // Invoke blocks the acquisition thread until the UI thread has finished the copy,
                // or until the form is disposed.
                try { this.Invoke(new global::System.Action(() => { OnReferenceImageSequenceReady(referenceImageSequence, currentImage, totalImages, complete, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns); })); } catch (global::System.ObjectDisposedException) { }
            }
            else
            {
                // Only a complete sequence rebuilds the cylinder image. The checkbox setting
                // chooses between copying synchronously here and queuing the copy through a task.
                if (complete == true)
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    if (GD.SystemSettings.TraversingCameraConfiguration.CameraImage.UseBlockingApproachForCylinderImageCopy)
                    {
                        // The blocking path runs the skip flag and the update throttle before it
                        // copies.
                        this.CreateReferenceImageAndRefreshView(referenceImageSequence, ringBuffer, repeatTopLine, ledCodeTopLine, usedRows, usedColumns);
                    }
                    else
                    {
                        // The non-blocking path starts a task that calls ApplyNewCylinderImage.
                        // That method marshals back to the UI thread and has no skip or throttle
                        // check.
                        this.ProcessCylinderImage(ringBuffer, ledCodeTopLine, usedRows, usedColumns);
                    }
                    timer.Stop();
                    // Shows how long the copy call took on this thread. In the non-blocking path
                    // this covers only starting the task, not the copy.
                    labelDebugCylinderTime.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.00} ms", timer.Elapsed.TotalMilliseconds);

                    return;
                }
            }
        }

        /// <summary>
        /// The flag is only ever raised here, never cleared.
        /// </summary>
        private void GrabNewTraversingCameraReferenceImage()
        {
            // Uses OR so a request that is already pending is kept. A new request is added only
            // while stabilization is off.
            GD.TCProduction.TakeReferenceImage |= !GD.TCProduction.ImageStabilizationEnabled;
        }

        private void SystemProvider_ToggleDebugButtons(bool doShowControls)
        {
            ShowDebugControls(doShowControls);
        }

        /// <summary>
        /// The debug panel, the blocking-copy checkbox and the timing label always share one
        /// visibility.
        /// </summary>
        private void ShowDebugControls(bool doShowControls)
        {
            panel_Debug.Visible = doShowControls;
            checkBoxDebugBlockingCylinderView.Visible = doShowControls;
            labelDebugCylinderTime.Visible = doShowControls;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GD_Vision_NewTraversingCameraImageEvent(int newTraversingCameraImageIndex, int registrationY)
        {
            if (this.calibrationActive)
            {
                return;
            }
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { GD_Vision_NewTraversingCameraImageEvent(newTraversingCameraImageIndex, registrationY); })); } catch (global::System.ObjectDisposedException) { }
            }
            else
            {
                // Index 0 is the reference image. It is copied only while the debug panel shows
                // it.
                bool isReferenceImage = newTraversingCameraImageIndex == 0;
                if (this.panel_Debug.Visible && isReferenceImage)
                {
                    // The reference buffer is read, whatever index is passed.
                    ShowReferenceImage(newTraversingCameraImageIndex);
                    pictureBox_TCReferenceImage.Invalidate();
                }


            }
        }

        private void ShowReferenceImage(int imageIndex)
        {
            // The shared reference buffer is read under its lock so the producer cannot overwrite
            // it while it is being copied.
            lock (GD.Memory.TraversingCameraReferenceImageLock)
            {
                this.UpdateBitmapData(GD.Memory.TraversingCameraReferenceImage);
            }
        }

        /// <summary>
        /// The lock rectangle comes from settings and must lie inside the bitmap. The bitmap was
        /// created with the width and height from the same settings.
        /// </summary>
        private void UpdateBitmapData(ExclusiveNativeBuffer aBuffer)
        {
            // The bitmap's pixels are locked for the native copy and always unlocked, even if the
            // copy throws.
            System.Drawing.Imaging.BitmapData data = this.traversingCameraReferenceBitmap.LockBits(this.traverseSettings.TraversingCameraImageRectangle, System.Drawing.Imaging.ImageLockMode.ReadWrite, this.traversingCameraReferenceBitmap.PixelFormat);
            try
            {
                aBuffer.ToIntPtr(data.Scan0);
            }
            finally
            {
                if (data != null)
                {
                    this.traversingCameraReferenceBitmap.UnlockBits(data);
                }
            }
        }

        /// <summary>
        /// Draws a 2 px red frame as two nested 1 px rectangles. The -1 and -3 are needed because
        /// DrawRectangle covers one pixel beyond the given width and height.
        /// </summary>
        private void panel_WindowLocation_Paint(object sender, global::System.Windows.Forms.PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;

            graphics.DrawRectangle(Pens.Red, 0, 0, panel_WindowLocation.Width - 1, panel_WindowLocation.Height - 1);
            graphics.DrawRectangle(Pens.Red, 1, 1, panel_WindowLocation.Width - 3, panel_WindowLocation.Height - 3);
        }

        private void PaintAoiLocationOnControl(Graphics graphics, int fovleft, int fovTop, int fovWidth, int fovHeight, int aoiLeft, int aoiTop, int aoiWidth, int aoiHeight)
        {
            graphics.DrawRectangle(Pens.Red, (int)(fovleft), (int)(fovTop), (int)(fovWidth - 1), (int)(fovHeight - 1));
            graphics.DrawRectangle(Pens.Blue, (int)(fovleft + aoiLeft + 1), (int)(fovTop + aoiTop + 1), (int)(aoiWidth - 3), (int)(aoiHeight - 3));
        }

        /// <summary>
        /// Copies the view window settings into the controls: the show/hide image, the thumbnail
        /// visibility and the zoom button states. The last call refreshes the
        /// stabilization-dependent controls.
        /// </summary>
        private void ConfigureComponents()
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { ConfigureComponents(); })); } catch (global::System.ObjectDisposedException) { }
                return;
            }
            button_ShowWindow.Image = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled ? TubeScan.Properties.Resources.butShowVideo : TubeScan.Properties.Resources.butHideVideo;
            panel_WindowLocation.Visible = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled;
            // The zoom-in button stays enabled while the zoom is below 1, and the zoom-out button
            // while it is above 0.25.
            button_WindowZoomIn.Enabled = (GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom < MaxTraversingCameraWindowWPFZoom);
            button_WindowZoomOut.Enabled = (GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom > MinTraversingCameraWindowWPFZoom);
            SystemProvider_TraversingCamera_ImageStabilizationEnabledChanged();
        }

        /// <summary>
        /// Returns at once. The task only calls ApplyNewCylinderImage, which marshals itself back
        /// onto the UI thread.
        /// </summary>
        private void ProcessCylinderImage(ExclusiveNativeBuffer ringBuffer, int ledCodeTopLine, int usedRows, int usedColumns)
        {
            Task.Factory.StartNew(() => ProcessCylinderImageAsync(ringBuffer, ledCodeTopLine, usedRows, usedColumns));
        }

        /// <summary>
        /// A null ring buffer ends the task without changing the view.
        /// </summary>
        private void ProcessCylinderImageAsync(ExclusiveNativeBuffer ringBuffer, int ledCodeTopLine, int usedRows, int usedColumns)
        {
            if (ringBuffer == null)
            {
                return;
            }
            this.ApplyNewCylinderImage(ringBuffer, ledCodeTopLine, usedRows, usedColumns);
        }

        /// <summary>
        /// Builds the cylinder image from the ring buffer on the UI thread. It has the same steps
        /// as CreateReferenceImageAndRefreshView, but no skip or throttle checks.
        /// </summary>
        private void ApplyNewCylinderImage(ExclusiveNativeBuffer ringBuffer, int ledCodeTopLine, int usedRows, int usedColumns)
        {
            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { ApplyNewCylinderImage(ringBuffer, ledCodeTopLine, usedRows, usedColumns); })); } catch (global::System.ObjectDisposedException) { }
                return;
            }
            int cylinderImageHeight = this.traverseSettings.CylinderImageSize.Height;
            // The snapshot covers usedRows rows of the ring buffer, starting at ledCodeTopLine.
            ExclusiveNativeSnapshootBuffer snapShot = ringBuffer.CreateCircularSnapShot(ledCodeTopLine, usedRows);
            // Rotates the circular snapshot so the used rows end up around the vertical middle of
            // the cylinder image. For example, a height of 2000 with 800 used rows shifts by 200.
            snapShot.Shift(cylinderImageHeight / 2 - usedRows);

            // Creates the target bitmap or resizes it before the pixels are written, because the
            // cylinder image size can change with the selected cylinder.
            this.HandleCylinderImageChange();

            // The snapshot is locked only around the pixel write into the writeable bitmap.
            snapShot.Lock();
            snapShot.WritePixels4BppCircular(ref m_cylinderWriteableBitmap, usedColumns, cylinderImageHeight);
            snapShot.Unlock();
            // The host is given the bitmap's Source again after every write.
            this.traversingCameraControlElementHost1.CylinderImage = m_cylinderWriteableBitmap.Source;
            if (GD.Settings.GenerateDebugImages)
            {
                // The name joins "Shift_", a timestamp with a 12-hour hour field and milliseconds,
                // and the sequence file name.
                string fileName = Path.Combine(nqDirectory.pathDebug, "Shift_" + DateTime.Now.ToString("yyyyMMdd_hhmmss@fff") + "_" + nqFile.ReferenceImageSequenceFileName);
                ImageFileHandler.SaveBmp(m_cylinderWriteableBitmap.Source, fileName);
            }
            // The view is re-centred and, for a complete update, re-zoomed only for the first
            // sequence after a reset. Later sequences keep the operator's detail position.
            if (ReferenceSequenceTakenOnce == false)
            {
                if ((this.newSequenceUpdateBehavior & SequenceImageUpdateBehavior.CompleteUpdate) > 0)
                    traversingCameraControlElementHost1.Zoom();

                lineOffsetAfterMovingDetailImage = 0;
                int imageVerticalCenter = this.traverseSettings.ReferenceImageSequenceHeight / 2;
                traversingCameraImageCenterY = imageVerticalCenter;
                // The offset ends up as minus half the sequence height. For example, a height of
                // 1000 gives a centre of 500 and an offset of -500.
                lineOffsetAfterMovingDetailImage = -imageVerticalCenter;
            }
            this.UpdateDetailImagePosition();
            this.traversingCameraControlElementHost1.Redraw();
            this.button_TraversingCameraImageStabilizationEnabled.Enabled = true;
            // Marks the sequence as taken once, which turns on the update throttle in
            // CreateReferenceImageAndRefreshView.
            this.newSequenceUpdateBehavior = SequenceImageUpdateBehavior.NoUpdate;
        }

        /// <summary>
        /// Used when blocking copy is chosen. Apart from the skip flag and the throttle, it follows
        /// the same steps as ApplyNewCylinderImage.
        /// </summary>
        private void CreateReferenceImageAndRefreshView(ExclusiveNativeBuffer aReferenceImageSequence, ExclusiveNativeBuffer ringBuffer, int repeatTopLine, int ledCodeTopLine, int usedRows, int usedColumns)
        {
            if (ringBuffer == null)
            {
                return;
            }
            // A sequence taken while the detail view was being dragged still shows the old camera
            // position, so it is dropped once and the flag is cleared.
            if (skipNextReferenceSequence)
            {
                skipNextReferenceSequence = false;
                return;
            }
            // In calibration mode this is zero, so every sequence that gets here is applied.
            int secondsToWaitForSequenceUpdate = this.SecondsToWaitForSequenceUpdate;
            bool doApplySequenceUpdateDelay = secondsToWaitForSequenceUpdate > 0;

            // The throttle applies only outside calibration mode and only after one sequence has
            // been shown. Before that, every sequence updates the view.
            if (doApplySequenceUpdateDelay)
            {
                if (!referenceSequenceImageUpdateStopWatch.IsRunning)
                {
                    referenceSequenceImageUpdateStopWatch.Start();
                }
                // Elapsed.Seconds is the seconds part of the TimeSpan, 0 to 59. For example, with
                // a 10 s interval, a sequence 4 s after the last update returns here, and one
                // after 12 s is applied. Before the first applied sequence,
                // ReferenceSequenceTakenOnce is false and nothing is held back.
                if (referenceSequenceImageUpdateStopWatch.Elapsed.Seconds < secondsToWaitForSequenceUpdate && ReferenceSequenceTakenOnce)
                    return;
            }
            Size cylinderImageSize = this.traverseSettings.CylinderImageSize;
            ExclusiveNativeSnapshootBuffer snapShot = ringBuffer.CreateCircularSnapShot(ledCodeTopLine, usedRows);
            // Applies the same shift as ApplyNewCylinderImage: half the cylinder image height
            // minus the used rows.
            snapShot.Shift(cylinderImageSize.Height / 2 - usedRows);

            // The bitmap is created or resized before writing, because the cylinder image size can
            // change with the selected cylinder.
            this.HandleCylinderImageChange();

            snapShot.Lock();
            snapShot.WritePixels4BppCircular(ref m_cylinderWriteableBitmap, usedColumns, cylinderImageSize.Height);
            snapShot.Unlock();
            this.traversingCameraControlElementHost1.CylinderImage = m_cylinderWriteableBitmap.Source;
            if (GD.Settings.GenerateDebugImages)
            {
                string fileName = Path.Combine(nqDirectory.pathDebug, "Shift_" + DateTime.Now.ToString("yyyyMMdd_hhmmss@fff") + "_" + nqFile.ReferenceImageSequenceFileName);
                ImageFileHandler.SaveBmp(m_cylinderWriteableBitmap.Source, fileName);
            }
            if (ReferenceSequenceTakenOnce == false)
            {
                if ((this.newSequenceUpdateBehavior & SequenceImageUpdateBehavior.CompleteUpdate) > 0)
                    traversingCameraControlElementHost1.Zoom();

                lineOffsetAfterMovingDetailImage = 0;
                int imageVerticalCenter = this.traverseSettings.ReferenceImageSequenceHeight / 2;
                traversingCameraImageCenterY = imageVerticalCenter;
                lineOffsetAfterMovingDetailImage = -imageVerticalCenter;
            }
            this.UpdateDetailImagePosition();
            this.traversingCameraControlElementHost1.Redraw();
            this.button_TraversingCameraImageStabilizationEnabled.Enabled = true;
            // From here on ReferenceSequenceTakenOnce is true, so later sequences are throttled.
            this.newSequenceUpdateBehavior = SequenceImageUpdateBehavior.NoUpdate;

            // Restarting after a successful update makes the next wait start from this point.
            if (doApplySequenceUpdateDelay)
            {
                referenceSequenceImageUpdateStopWatch.Restart();
            }
        }
        private void SaveBitmap(nqDynamicWriteableBitmap bitmapToWrite, string fileName)
        {
            ImageFileHandler.SaveBmp(bitmapToWrite.Source, fileName);
        }

        /// <summary>
        /// Recomputes the detail rectangle from the settings and hands it to the element host.
        /// </summary>
        private void UpdateDetailImagePosition()
        {
            WindowsRectangle position = GetValidTraversingImagePosition(this.traversingCameraImageCenterY);

            this.traversingCameraControlElementHost1.SetDetailImagePosition(position);
        }
#pragma warning restore 0168
        /// <summary>
        /// X centres the camera image on the stored centre X. Y starts at the middle of the
        /// cylinder image and is then corrected by the calibration settings.
        /// </summary>
        private WindowsRectangle CalculateTraversingImagePosition(int yPosition_lines)
        {
            Size traversingCameraImageSizeInReferenceImageCoordinates = this.traverseSettings.TraversingCameraImageSizeInReferenceImageCoordinates;
            // Centres the camera image on the stored centre X. For example, a centre of 3000 and a
            // width of 800 give a left edge of 2600.
            int xPosition = this.traverseSettings.TraversingCameraImageCenterX - traversingCameraImageSizeInReferenceImageCoordinates.Width / 2;

            Size cylinderImageSize = this.traverseSettings.CylinderImageSize;
            // Before calibration, the image is centred vertically. For example, a cylinder height
            // of 2000 and an image height of 400 give 800.
            int yPosition = cylinderImageSize.Height / 2 - traversingCameraImageSizeInReferenceImageCoordinates.Height / 2;
            yPosition = GD.SystemSettings.TraversingCameraCalibrationSettings.CalculateYPosition(yPosition);
            return new WindowsRectangle(xPosition, yPosition, traversingCameraImageSizeInReferenceImageCoordinates.Width, traversingCameraImageSizeInReferenceImageCoordinates.Height);
        }

        /// <summary>
        /// Maps the live window's monitor position and zoomed size onto the thumbnail panel, using
        /// the factors computed in Initialize.
        /// </summary>
        private void Layout_panel_WindowLocation(bool updateTCLiveWindow = true)
        {
            nqSystemSettingTraversingCamera.nqViewWindow ViewWindow = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow;
            nqSystemSettingTraversingCamera.nqCameraImage CameraImage = GD.SystemSettings.TraversingCameraConfiguration.CameraImage;

            double scaleFactorX = panel_WindowLocationSelection_ScaleFactorX;
            double scaleFactorY = panel_WindowLocationSelection_ScaleFactorY;

            // With a factor of 0.1, a location X of 960 gives a left edge of 96. A zoom of 0.5 on
            // a 1280 px image gives a width of 64.
            panel_WindowLocation.Left = (int)(ViewWindow.ViewLocationX * scaleFactorX);
            panel_WindowLocation.Top = (int)(ViewWindow.ViewLocationY * scaleFactorY);
            panel_WindowLocation.Width = (int)(ViewWindow.ViewZoom * CameraImage.ImageWidth * scaleFactorX);
            panel_WindowLocation.Height = (int)(ViewWindow.ViewZoom * CameraImage.ImageHeight * scaleFactorY);

            // The parent panel is refreshed, so the area the rectangle left is repainted.
            panel_WindowLocationSelection.Refresh();

            if (updateTCLiveWindow)
                LayoutTraversingCameraWindowWPF();
        }

        private void LayoutTraversingCameraWindowWPF()
        {
            SetTCLiveWindowVisibility();
            // LeftOffset is added only to the real window position. The thumbnail uses the stored
            // X without it.
            traversingCameraWindowWPF.Left = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX + traversingCameraWindowWPF.LeftOffset;
            traversingCameraWindowWPF.Top = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY;
            traversingCameraWindowWPF.MinWidth = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
            traversingCameraWindowWPF.MinHeight = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;
            // The size is set equal to the minimum, so the live window always has the zoomed image
            // size.
            traversingCameraWindowWPF.Width = traversingCameraWindowWPF.MinWidth;
            traversingCameraWindowWPF.Height = traversingCameraWindowWPF.MinHeight;
        }

        /// <summary>
        /// A disabled view hides the WPF window; it does not close it.
        /// </summary>
        private void SetTCLiveWindowVisibility()
        {
            this.traversingCameraWindowWPF.Visibility = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Rebuilds the cylinder list from the sorted settings and selects the stored cylinder
        /// without raising the change handler.
        /// </summary>
        private void Refresh_comboBox_Cylinder_Items()
        {
            nqComboBox_Cylinder.Items.Clear();
            int selectedIndex = -1;
            int indexCounter = 0;
            // Names are compared with exact string equality.
            foreach (nqCylinderSetting cylinder in GD.SystemSettings.CylinderSettings.ToSortedList())
            {
                nqComboBox_Cylinder.Items.Add(cylinder.Name);
                if (cylinder.Name == GD.Settings.TraversingCameraSelectedCylinderName)
                {
                    selectedIndex = indexCounter;
                }
                ++indexCounter;
            }

            // These two entries must stay last, because other code finds them by position as Count
            // - 2 and Count - 1.
            nqComboBox_Cylinder.Items.Add(UserMessages.SINGLE_IMAGE);
            nqComboBox_Cylinder.Items.Add(UserMessages.EDIT);
            if (selectedIndex >= 0)
            {
                VisualHelper.SetIndexProgrammatically(nqComboBox_Cylinder, new global::System.EventHandler(nqComboBox_Cylinder_SelectedIndexChanged), selectedIndex);
            }
            else
            {
                // Falls back to the single-image entry when the stored cylinder name is not in the
                // list.
                VisualHelper.SetIndexProgrammatically(nqComboBox_Cylinder, new global::System.EventHandler(nqComboBox_Cylinder_SelectedIndexChanged), nqComboBox_Cylinder.Items.Count - 2);
            }
        }

        /// <summary>
        /// Clamps the desired top-left corner so the zoomed live window stays on the secondary
        /// monitor, and writes it into the view window settings.
        /// </summary>
        private void ChangeTraversingCameraWindowWPFLocation(int desiredX, int desiredY)
        {
            //Prevent TraversingCameraWindow from being moved outside monitor
            int minXPosition = (int)(nqPresentation.SecondaryMonitorRectangle.Width - GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth);
            int minYPosition = (int)(nqPresentation.SecondaryMonitorRectangle.Height - GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight);

            // The bound is the monitor width minus the zoomed window width. For example, 1920 -
            // 0.5 * 1280 = 1280, so a desired X of 1500 becomes 1280. A negative bound means the
            // window is wider than the monitor, so X may range from that bound to 0.
            if (minXPosition < 0)
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX = AuxMath.LimitValue(desiredX, minXPosition, 0);
            }
            else
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX = AuxMath.LimitValue(desiredX, 0, minXPosition);
            }

            if (minYPosition < 0)
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY = AuxMath.LimitValue(desiredY, minYPosition, 0);
            }
            else
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY = AuxMath.LimitValue(desiredY, 0, minYPosition);
            }
        }

        /// <summary>
        /// Scales the zoom by 1.25 while keeping the window centre in place, then re-clamps the
        /// position.
        /// </summary>
        private void ChangeTraversingCameraWindowWPFZoom(bool increaseZoom)
        {
            double factor = 1.25;
            //Keep center of image at its position.
            int centerX = (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationX + GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth / 2.0);
            int centerY = (int)(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewLocationY + GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight / 2.0);

            if (increaseZoom)
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * factor;
            }
            else
            {
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom / factor;
            }

            ChangeTraversingCameraWindowWPFLocation(
                (int)(centerX - (GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth / 2.0)),
                (int)(centerY - (GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom * GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight / 2.0)));
            ZoomChanged();
        }

        /// <summary>
        /// Scales the AOI zoom by 1.25, clamped between the current window zoom and 4.
        /// </summary>
        private void ChangeTraversingCameraAoiZoom(bool increaseZoom)
        {
            double factor = 1.25;
            if (increaseZoom)
            {
                // The AOI zoom never goes below the window zoom and never above 4.
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom = AuxMath.LimitValue(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom * factor, GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom, MaxTraversingCameraAoiZoom);
            }
            else
            {
                // For example, an AOI zoom of 0.6 with a window zoom of 0.5 gives 0.48 on zooming
                // out, which is clamped to 0.5.
                GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom = AuxMath.LimitValue(GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.AoiZoom / factor, GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewZoom, MaxTraversingCameraAoiZoom);
            }

            ZoomChanged();
        }

        /// <summary>
        /// Button states are updated first, then the detail rectangle, then the thumbnail and the
        /// live window.
        /// </summary>
        private void ZoomChanged()
        {
            ConfigureComponents();
            UpdateDetailImagePosition();
            Layout_panel_WindowLocation(true);
        }

        private void SendTargetPositionToStepperMotor(double stepperMotorPosition)
        {
            // In GUI simulation nothing is sent, and the position label keeps its colour.
            if (GD.StartParams.TcGuiSimulation)
            {
                return;
            }

            // A new target supersedes a drive still in progress. The old token is cancelled before
            // a new source and task replace it.
            if (traversingCameraStepperMotorSetTargetPositionInMMTask != null && !traversingCameraStepperMotorSetTargetPositionInMMTask.IsCompleted)
            {
                cancellationTokenSource.Cancel();
            }
            // Cyan marks "driving". SetCameraPosition resets it to transparent only when the drive
            // reports it has finished.
            this.label_InputCameraPosition_mm.BackColor = System.Drawing.Color.Cyan;
            // The started event is raised before the drive task exists, with the target in steps.
            GD.SystemProvider.TraversingCamera.RaiseStepperMotorStartedEvent(stepperMotorPosition);
            cancellationTokenSource = new CancellationTokenSource();
            // The callback runs on the motor task's thread and is marshalled to the UI thread in
            // ActualiseStepperMotorTargetPosition.
            this.traversingCameraStepperMotorSetTargetPositionInMMTask = Task.Run(() => GD.Vision.TraversingCameraStepperMotor.SetTargetPositionInSteps(0, stepperMotorPosition, cancellationTokenSource.Token, this.ActualiseStepperMotorTargetPosition), cancellationTokenSource.Token);
        }

        /// <summary>
        /// Converts the global centre X to steps. Callers must store the centre X first.
        /// </summary>
        private void SendTargetPositionToStepperMotor()
        {
            double stepperMotorPosition = TransposeImageCoordinateToStepperMotorPosition(GD.Settings.TraversingCameraImagePositionCenterX);
            SendTargetPositionToStepperMotor(stepperMotorPosition);
        }

        /// <summary>
        /// The calibration settings map an image X to a motor position in steps.
        /// </summary>
        private double TransposeImageCoordinateToStepperMotorPosition(int imageXCoordinate)
        {
            return GD.SystemSettings.TraversingCameraCalibrationSettings.StepperPositionFromImagePosition(imageXCoordinate, this.traverseSettings);
        }

        /// <summary>
        /// Runs on the UI thread and shows the position in millimetres to three decimals.
        /// </summary>
        private void SetCameraPosition(double aPositionInMm, bool finishedDrive)
        {
            // The position label is updated on every callback. Only the final callback clears the
            // driving colour.
            this.label_InputCameraPosition_mm.Text = aPositionInMm.ToString("0.000");

            if (finishedDrive)
            {
                this.label_InputCameraPosition_mm.BackColor = System.Drawing.Color.Transparent;
            }
        }

        private void ActualiseStepperMotorTargetPosition(double aPositionInMm, bool finishedDrive, int currentTryCounter)
        {
            // The stopped event is raised before any handle check, so listeners are told even when
            // the window is hidden or closing.
            if (finishedDrive)
            {
                GD.SystemProvider.TraversingCamera.RaiseStepperMotorStoppedEvent(aPositionInMm);
            }

            if (!this.IsHandleCreated)
            {
                // Without a handle, the label is still set when the call is on the owning thread.
                // A call from another thread is dropped.
                if (!InvokeRequired)
                {
                    SetCameraPosition(aPositionInMm, finishedDrive); //GD is not created in unit tests. Hence avoid using it.
                }
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { ActualiseStepperMotorTargetPosition(aPositionInMm, finishedDrive, currentTryCounter); })); } catch (global::System.ObjectDisposedException) { }
                return;
            }
            SetCameraPosition(aPositionInMm, finishedDrive);
        }

        /// <summary>
        /// Raises a trigger offset change, together with the distance between images, the
        /// full-resolution mode flag and the encoder resolution.
        /// </summary>
        private void ChangeTraversingCameraTriggerOffset_mm(double delta_mm)
        {
            GD.SystemProvider.TraversingCamera.RaiseChangeTriggerOffsetInMmEvent(delta_mm, GD.Settings.TraversingCamera_DistanceBetweenImages_mm, GD.Settings.TraversingCamera_IsHardwareFullResolutionMode, GD.SystemSettings.TraversingCamera_EncoderResolution_mm);
        }

        /// <summary>
        /// Another part of the program moved the live window, so the thumbnail and the window are
        /// laid out again.
        /// </summary>
        private void SystemProvider_TCLiveWindowPositionChangedEvent()
        {
            this.Layout_panel_WindowLocation(true);
        }

        /// <summary>
        /// Starts a thumbnail drag from the current screen position of the mouse.
        /// </summary>
        private void panel_WindowLocation_MouseDown(object sender, global::System.Windows.Forms.MouseEventArgs e)
        {
            mouseDownWindowLocation = true;
            mouseDownPositionX = global::System.Windows.Forms.Control.MousePosition.X;
            mouseDownPositionY = global::System.Windows.Forms.Control.MousePosition.Y;
        }

        private void panel_WindowLocation_MouseMove(object sender, global::System.Windows.Forms.MouseEventArgs e)
        {
            if (mouseDownWindowLocation)
            {
                nqSystemSettingTraversingCamera.nqViewWindow ViewWindow = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow;

                var currentMousePosition = global::System.Windows.Forms.Control.MousePosition;
                int currentPositionX = currentMousePosition.X;
                int currentPositionY = currentMousePosition.Y;

                // Mouse movement in the thumbnail is divided by the scale factor to turn it into
                // monitor pixels. The reference point is moved on each time, so steps are not
                // counted twice.
                double dx = (currentPositionX - mouseDownPositionX) / panel_WindowLocationSelection_ScaleFactorX;
                // For example, a 10 px mouse move with a factor of about 0.104 moves the window
                // about 96 monitor pixels.
                double dy = (currentPositionY - mouseDownPositionY) / panel_WindowLocationSelection_ScaleFactorY;

                ChangeTraversingCameraWindowWPFLocation(
                    (int)(ViewWindow.ViewLocationX + dx),
                    (int)(ViewWindow.ViewLocationY + dy));


                mouseDownPositionX = currentPositionX;
                mouseDownPositionY = currentPositionY;

                // The thumbnail and the live window are laid out again on every move, so both
                // follow the drag.
                Layout_panel_WindowLocation(true);
            };
        }


        private void panel_WindowLocation_MouseUp(object sender, global::System.Windows.Forms.MouseEventArgs e)
        {
            mouseDownWindowLocation = false;
        }

        private void button_AoiZoomOut_Click(object sender, EventArgs e)
        {
            ChangeTraversingCameraAoiZoom(false);
        }

        private void button_AoiZoomIn_Click(object sender, EventArgs e)
        {
            ChangeTraversingCameraAoiZoom(true);
        }

        private void button_WindowZoomOut_Click(object sender, EventArgs e)
        {
            ChangeTraversingCameraWindowWPFZoom(false);
            // The AOI zoom follows the window zoom, so its lower bound, which is the window zoom,
            // stays met.
            ChangeTraversingCameraAoiZoom(false);
        }

        private void button_WindowZoomIn_Click(object sender, EventArgs e)
        {
            ChangeTraversingCameraWindowWPFZoom(true);
            // The window zoom changes first, so the AOI clamp already uses the new window zoom as
            // its lower bound.
            ChangeTraversingCameraAoiZoom(true);
        }

        /// <summary>
        /// Toggles the live view. ConfigureComponents updates the button image and thumbnail, and
        /// LayoutTraversingCameraWindowWPF shows or hides the WPF window.
        /// </summary>
        private void button_ShowWindow_Click(object sender, EventArgs e)
        {
            GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled = !GD.SystemSettings.TraversingCameraConfiguration.ViewWindow.ViewEnabled;
            this.ConfigureComponents();
            this.LayoutTraversingCameraWindowWPF();
        }

        /// <summary>
        /// Returns the combo index of the first entry whose text equals the name, or -1 if there is
        /// none.
        /// </summary>
        private int GetCylinderSettingsByName(string name)
        {
            foreach (var o in nqComboBox_Cylinder.Items)
            {
                if (o.ToString() == name)
                    return nqComboBox_Cylinder.Items.IndexOf(o);
            }
            return -1;
        }

        /// <summary>
        /// Returns whether a cylinder name is set after the editor closes, and so whether the
        /// caller should show the current cylinder's offset.
        /// </summary>
        private bool ValidateCylinderAfterEdit(nqCylinderSetting cylinder)
        {
            if (cylinder == null)
            {
                // With no cylinder returned, the stored name stays valid only if it still exists.
                // A name that no longer exists is cleared, and false keeps the length label
                // unchanged.
                if (GD.Settings.TraversingCameraSelectedCylinderName == null)
                {
                    return false;
                }
                if (GD.SystemSettings.CylinderSettings.ElementFromName(GD.Settings.TraversingCameraSelectedCylinderName) == null)
                {
                    GD.Settings.TraversingCameraSelectedCylinderName = null;
                    return false;
                }
                return true;
            }
            GD.Settings.TraversingCameraSelectedCylinderName = cylinder.Name;
            return true;
        }

        /// <summary>
        /// Handles an operator choice in the cylinder list. The last entry opens the editor, the
        /// one before it selects single image, and any other entry selects that cylinder.
        /// </summary>
        private void nqComboBox_Cylinder_SelectedIndexChanged(object sender, EventArgs e)
        {
            long numberOfLabelsOnCylinder = GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder;



            int selectedCylinderIndex = nqComboBox_Cylinder.SelectedIndex;
            if (selectedCylinderIndex >= 0)
            {
                // The "edit" entry opens the selection dialog. The list is rebuilt afterwards in
                // both cases, so the edit entry never stays selected.
                if (selectedCylinderIndex == nqComboBox_Cylinder.Items.Count - 1)
                {
                    nqSelectCylinderWindow w = new nqSelectCylinderWindow();
                    // Cancelling the dialog reloads the cylinder settings, undoing any edits made
                    // inside it.
                    if (nqWindowManager.Instance.ShowModal(w) == DialogResult.OK)
                    {
                        // Flags a full update with zoom reset and turns off inspection before the
                        // cylinder changes the sequence height.
                        this.HandleReferenceImageSequenceHeightWillBeChanged(true);
                        if (this.ValidateCylinderAfterEdit(w.SelectedCylinder))
                        {
                            nqCylinderSetting cylinder = GD.Settings.CurrentCylinderSetting;
                            double length_mm = cylinder.LengthOffset_mm;
                            this.label_LengthOffset_mm.Text = length_mm.ToString("0.000");
                        }
                        // The distance-between-images event is raised with
                        // OnlyCylinderOffsetChanged, whichever entry was chosen.
                        GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl.OnlyCylinderOffsetChanged);
                        GD.SaveCylinderSettings();
                    }
                    else
                    {
                        //Sets cylinder to latest state
                        GD.LoadCylinderSettings();
                    }
                    // The rebuilt list is selected programmatically, so this handler is not
                    // entered again.
                    Refresh_comboBox_Cylinder_Items();
                }
                else
                {
                    // Any choice other than the editor flags a complete update and deactivates
                    // inspection before the new cylinder applies.
                    HandleReferenceImageSequenceHeightWillBeChanged(true);
                    if (selectedCylinderIndex == nqComboBox_Cylinder.Items.Count - 2)
                    {
                        GD.Settings.TraversingCameraSelectedCylinderName = null;
                        this.label_LengthOffset_mm.Text = GD.Settings.LengthOffset_mm.ToString("0.000");
                    }
                    else
                    {
                        // The selected entry's display text is stored as the cylinder name.
                        GD.Settings.TraversingCameraSelectedCylinderName = nqComboBox_Cylinder.SelectedItem.ToString();
                        nqCylinderSetting cylinder = GD.Settings.CurrentCylinderSetting;
                        double length_mm = cylinder.LengthOffset_mm;
                        this.label_LengthOffset_mm.Text = length_mm.ToString("0.000");
                    }
                    GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl.OnlyCylinderOffsetChanged);

                }
                // Every cylinder change makes the shown reference sequence invalid, so a new grab
                // is requested.
                GD.SystemProvider.RaiseDiscardReferenceImageEvent();
                // The main form's repeat information is updated after every cylinder change.
                parent.UpdateRepeatInfo();
            }
        }

        /// <summary>
        /// Returns the view to the "waiting for a sequence" state: offset reset, detail view
        /// repositioned, stabilization button disabled and controls refreshed.
        /// </summary>
        private void SetUIStateNeedReferenceImageSequenceGrab()
        {
            this.lineOffsetAfterMovingDetailImage = 0;
            this.UpdateDetailImagePosition();
            this.button_TraversingCameraImageStabilizationEnabled.Enabled = false;
            traversingCameraControlElementHost1.Redraw();
            this.UpdateControls();
        }

        private void HandleCylinderImageChange()
        {
            Size cylinderImageSize = traverseSettings.CylinderImageSize;

            // The cylinder bitmap always uses 32-bit BGR pixels.
            System.Windows.Media.PixelFormat pixelFormat = PixelFormats.Bgr32;

            // The bitmap is reused and only rearranged, so the WPF source object can stay in place
            // between updates.
            if (m_cylinderWriteableBitmap == null)
            {
                m_cylinderWriteableBitmap = new nqDynamicWriteableBitmap(cylinderImageSize.Width, cylinderImageSize.Height, GD.SystemParametersDpiX, GD.SystemParametersDpiY, pixelFormat, null);
            }
            else
            {
                m_cylinderWriteableBitmap.ReArrange(cylinderImageSize.Width, cylinderImageSize.Height, GD.SystemParametersDpiX, GD.SystemParametersDpiY, pixelFormat, null);
            }
        }



        /// <summary>
        /// Handles the global discard event, which this form also raises on every cylinder change,
        /// and marshals the reset to the UI thread.
        /// </summary>
        private void OnDiscardReferenceImageSequence()
        {
            if (!this.IsHandleCreated)
            {
                return;
            }
            if (_closing)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { OnDiscardReferenceImageSequence(); })); } catch (global::System.ObjectDisposedException) { }
            }
            else
            {
                this.SetUIStateNeedReferenceImageSequenceGrab();
            }
        }

        /// <summary>
        /// Turning off live inspection first keeps it from running on a sequence whose height is
        /// about to change.
        /// </summary>
        private void HandleReferenceImageSequenceHeightWillBeChanged(bool resetZoom)
        {

            this.newSequenceUpdateBehavior = resetZoom ? SequenceImageUpdateBehavior.CompleteUpdate : SequenceImageUpdateBehavior.UpdateWithoutZoomReset;
            //Deactivate live view until changes are finished!
            GD.SystemProvider.RaiseDeactivateInspectionEvent(true);
        }

        /// <summary>
        /// Moves the distance between images by one encoder impulse per press and turns the new
        /// distance into a length offset.
        /// </summary>
        private void AdjustLengthOffset(int aValue)
        {
            int delta = aValue;

            HandleReferenceImageSequenceHeightWillBeChanged(false);

            // Keeps the new distance at or below the maximum. For example, a current value of 995,
            // a maximum of 1000 and a delta of 10 gives a delta of 5.
            if (GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses + delta > GD.Settings.TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses)
            {
                // Clamps so that the new distance does not exceed the maximum.
                delta = (int)GD.Settings.TraversingCamera_MaxDistanceBetweenImages_EncoderImpulses - GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses;
            }

            if (GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses + delta < 0)
            {
                delta = (int)GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses;
            }
            // One button press moves the distance by one encoder impulse. The offset is the new
            // distance minus the repeat length of the cylinder, or minus the physical repeat
            // height for a single image.
            double newLength_mm = GD.Settings.TraversingCamera_DistanceBetweenImages_mm + delta * GD.SystemSettings.TraversingCamera_EncoderResolution_mm;
            double lengthOffset = 0;
            if (GD.Settings.CurrentCylinderSetting != null)
            {
                nqCylinderSetting cylinder = GD.Settings.CurrentCylinderSetting;
                double repeatHeight_mm = (double)cylinder.UserEnteredLength_mm;
                lengthOffset = newLength_mm - repeatHeight_mm;
                cylinder.LengthOffset_mm = lengthOffset;
            }
            else if (this.nqComboBox_Cylinder.SelectedIndex == this.nqComboBox_Cylinder.Items.Count - 2)
            {
                double repeatHeight_mm = (double)GD.Settings.PhysicalRepeatHeight_mm;
                lengthOffset = newLength_mm - repeatHeight_mm;
                GD.Settings.LengthOffset_mm = lengthOffset;
            }
            this.label_LengthOffset_mm.Text = lengthOffset.ToString("0.000");
            // The event carries LengthOffsetChanged, so listeners know the length offset was the
            // part that changed.
            GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl.LengthOffsetChanged);
        }

        private void button_IncrementLengthOffset_mm_Click(object sender, EventArgs e)
        {
            this.AdjustLengthOffset(1);
        }

        private void button_DecrementLengthOffset_mm_Click(object sender, EventArgs e)
        {
            this.AdjustLengthOffset(-1);
        }

        /// <summary>
        /// Toggles stabilization in the production object.
        /// </summary>
        private void button_TraversingCameraImageStabilizationEnabled_Click(object sender, EventArgs e)
        {
            if (GD.TCProduction.ImageStabilizationEnabled)
            {
                GD.TCProduction.ImageStabilizationEnabled = false;
            }
            else
            {
                GD.TCProduction.ImageStabilizationEnabled = true;
                // Turning stabilization back on also asks for a fresh reference image to stabilize
                // against.
                GD.TCProduction.TakeReferenceImage = true;
            }
        }

        /// <summary>
        /// Saves the live window's current camera image as a PNG in the debug images folder. It
        /// does nothing when there is no window or no image.
        /// </summary>
        private void button_SaveTCimage_Click(object sender, EventArgs e)
        {
            if (traversingCameraWindowWPF == null)
            {
                return;
            }

            if (traversingCameraWindowWPF.CameraImage == null)
            {
                return;
            }
            string fileName = CreateDebugImageFilename();
            if (File.Exists(fileName))
            {
                // Waits 2 ms so the millisecond part of the timestamp differs and the existing
                // file is not overwritten.
                Thread.Sleep(2);
                fileName = CreateDebugImageFilename();
            }
            ImageFileWriter.SaveWriteableAsPng(traversingCameraWindowWPF.CameraImage, string.Format(fileName));
        }

        /// <summary>
        /// Creates the Images folder under the debug path if it is missing, and returns a
        /// timestamped PNG path inside it.
        /// </summary>
        private string CreateDebugImageFilename()
        {
            string fileDirectory = string.Format(System.IO.Path.Combine(nqDirectory.pathDebug, "Images"));
            if (!Directory.Exists(fileDirectory))
            {
                Directory.CreateDirectory(fileDirectory);

            }
            return System.IO.Path.Combine(fileDirectory, this.GetTimeStamp() + "_TCImage.png");
        }

        /// <summary>
        /// Builds year-month-day_hour-minute-second-millisecond with zero padding and a 24-hour
        /// hour field.
        /// </summary>
        private string GetTimeStamp()
        {
            DateTime dtNow = DateTime.Now;

            return string.Format("{0:0000}-{1:00}-{2:00}_{3:00}-{4:00}-{5:00}-{6:000}",
                    dtNow.Year, dtNow.Month, dtNow.Day, dtNow.Hour, dtNow.Minute, dtNow.Second, dtNow.Millisecond);
        }

        /// <summary>
        /// Sets the length offset straight from the keypad. A cancelled keypad returns null and
        /// changes nothing. Unlike AdjustLengthOffset, there is no clamping, no update flag and no
        /// inspection deactivation.
        /// </summary>
        private void label_LengthOffset_mm_Click(object sender, EventArgs e)
        {
            double? length_mm = nqNumKeyboard.GetDoubleFromNumericalKeyboard("");
            if (length_mm != null)
            {
                double lengthOffset = length_mm.Value;
                // The same branches as in AdjustLengthOffset: the cylinder's offset, or the global
                // offset when single image is selected.
                if (GD.Settings.CurrentCylinderSetting != null)
                {
                    nqCylinderSetting cylinder = GD.Settings.CurrentCylinderSetting;
                    cylinder.LengthOffset_mm = lengthOffset;
                }

                else if (this.nqComboBox_Cylinder.SelectedIndex == this.nqComboBox_Cylinder.Items.Count - 2)
                {
                    GD.Settings.LengthOffset_mm = lengthOffset;
                }

                this.label_LengthOffset_mm.Text = lengthOffset.ToString("0.000");
                GD.SystemProvider.TraversingCamera.RaiseSendDistanceBetweenImagesEvent(ResetTriggerOffsetControl.LengthOffsetChanged);
            }
        }

        private void label_InputCameraPosition_mm_Click(object sender, EventArgs e)
        {
            double? positionInMm = nqNumKeyboard.GetDoubleFromNumericalKeyboard("");
            if (positionInMm != null)
            {
                // Clears the grid selection, so no calibration row stays highlighted.
                this.dataGridViewPositionCalibration.ClearSelection();
                // Converts the typed millimetres to steps and clamps to [0, MaxPositionX]. For
                // example, 25 mm at 0.01 mm per step gives 2500 steps.
                double stepperMotorPosition = Math.Max(0, Math.Min((double)GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.MaxPositionX, positionInMm.Value / this.traverseSettings.StepperMotorResolution));
                // The image X is derived from the clamped step value, so the detail view matches
                // where the motor will actually go.
                GD.Settings.TraversingCameraImagePositionCenterX = GD.SystemSettings.TraversingCameraCalibrationSettings.ImagePositionFromStepperPosition(stepperMotorPosition, this.traverseSettings);

                SendTargetPositionToStepperMotor(stepperMotorPosition);
                UpdateDetailImagePosition();
                // The zoom area follows the detail view to its new centre.
                this.traversingCameraControlElementHost1.MoveZoomToDetailCenter();
            }
        }

        /// <summary>
        /// Set in OnClosing and never reset. Every marshalling handler checks it before calling
        /// Invoke.
        /// </summary>
        private bool _closing;

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Set after the base handler. Cross-thread callbacks check it and stop marshalling
            // work into a closing window.
            _closing = true;
        }

        private static void DrawLetter(string letter, Graphics g, Size ClientRectangle)
        {
            float width = ClientRectangle.Width;
            float height = ClientRectangle.Height;

            float fontSize = (float)(height);

            // Fit font to client area.
            Font f = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Regular);
            f = FindBestFitFont(g, letter, f, ClientRectangle);

            // Center string.
            SizeF size = g.MeasureString(letter, f);
            g.DrawString(letter,
                f,
                new SolidBrush(Color.Black),
                (width - size.Width) / 2,
                (height - size.Height) / 2);
        }

        private static Font FindBestFitFont(Graphics g, string text, Font font, Size proposedSize)
        {
            // Shrinks the font by 10% per pass until the text fits, disposing each replaced font.
            // The loop ends only once the text fits.
            while (true)
            {
                SizeF size = g.MeasureString(text, font);
                if (size.Height <= proposedSize.Height && size.Width <= proposedSize.Width)
                {
                    return font;
                }

                Font old = font;
                font = new Font(font.Name,
                    (float)(font.Size * .9),
                    font.Style);
                old.Dispose();
            }
        }

        /// <summary>
        /// Requests a new sequence, and also a reference image when none is present.
        /// </summary>
        private void butReferenceSequence_Click(object sender, EventArgs e)
        {
            InitiateNewReferenceImageSequenceGrab(false);
        }

        private void InitiateNewReferenceImageSequenceGrab(bool grabAlsoReferenceImage)
        {
            // The stabilization button stays disabled until an applied sequence enables it again.
            button_TraversingCameraImageStabilizationEnabled.Enabled = false;
            // When the stripe camera is not running or the machine is stopped, only the reference
            // image can be grabbed. In that case the sequence request is skipped.
            bool doGrabStripeOfReferenceImageOnly = !GD.Vision.IsSCRunning || GD.Production.MachineStopped;
            // A missing reference image is grabbed first, because the sequence relies on it.
            if (grabAlsoReferenceImage || !GD.Production.ReferenceImagePresent)
            {
                grabAlsoReferenceImage = false;
                GD.SystemProvider.RaiseGrabNewReferenceImageEvent();
                if (doGrabStripeOfReferenceImageOnly)
                {
                    return;
                }
            }
            // Reached when the stripe camera runs and the machine is not stopped, or when a
            // reference image is already present.
            GD.SystemProvider.RaiseGrabNewReferenceImageSequenceEvent();
        }

        /// <summary>
        /// Locks or unlocks controls from the inspection and stabilization state. It has the same
        /// handle, closing and Invoke checks as the event handlers.
        /// </summary>
        private void UpdateControls()
        {
            if (!this.IsHandleCreated)
            {
                return;
            }

            if (_closing)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try { this.Invoke(new global::System.Action(() => { UpdateControls(); })); } catch (global::System.ObjectDisposedException) { }
            }
            // Cylinder and length controls are locked while inspection runs. Tracking steps are
            // also locked while stabilization is on.
            bool controlsEnabled = !GD.Production.InspectionEnabled;
            label_DistanceBetweenTraversingCameraImages_mm.Enabled = controlsEnabled;
            nqComboBox_Cylinder.Enabled = controlsEnabled;
            panelTrackingSteps.Enabled = controlsEnabled && !GD.TCProduction.ImageStabilizationEnabled;
            button_TraversingCameraImageStabilizationEnabled.Image = GD.TCProduction.ImageStabilizationEnabled ? Properties.Resources.butTrackingOn : Properties.Resources.butTrackingOff;
        }

        /// <summary>
        /// Each time the window becomes visible, the grid is reloaded from settings, the length
        /// label and controls are refreshed and the live window's visibility is reapplied.
        /// </summary>
        private void TraversingCameraControlWindowNew_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
            {
                this.ImportCalibrationSettings();
                label_LengthOffset_mm.Text = GD.Settings.CurrentCylinderSetting != null ? GD.Settings.CurrentCylinderSetting.LengthOffset_mm.ToString("0.000") : GD.Settings.LengthOffset_mm.ToString("0.000");
                UpdateControls();
                traversingCameraControlElementHost1.Redraw();
                SetTCLiveWindowVisibility();
            }
        }

        /// <summary>
        /// Creates the adjust window on demand, or brings an existing one to the front.
        /// </summary>
        private void buttonAdjustTraverseImage_Click(object sender, EventArgs e)
        {
            if (traverseImageAdjustWindow == null)
            {
                InitializeTCAdjustWindow();
            }
            if (traverseImageAdjustWindow.Visible)
            {
                traverseImageAdjustWindow.BringToFront();
            }
            else
            {
                // Showing with this form as owner keeps the adjust window with this window.
                traverseImageAdjustWindow.Show(this);
                traverseImageAdjustWindow.BringToFront();
                ShowCurrentRotationInTraverseImageAdjustWindow();
            }
        }

        /// <summary>
        /// Called by the adjust window when its zoom changes, so the zoom area on the detail view
        /// is redrawn.
        /// </summary>
        private void TraversingCameraZoomChangedHandler()
        {
            SetZoomAreaOnDetailView(true);
        }

        private void SetZoomAreaOnDetailView(bool applyRotation)
        {
            nqSystemSettingTraversingCamera.nqViewWindow appSetting = GD.SystemSettings.TraversingCameraConfiguration.ViewWindow;

            // The zoom area is hidden when zooming out is not possible or the area is empty.
            if (!appSetting.CanZoomOut || appSetting.ZoomWidth < 1 || appSetting.ZoomHeight < 1)
            {
                this.traversingCameraControlElementHost1.HideZoomAreaOnDetailView();
                return;
            }

            // The AOI is given in traversing-camera resolution and is converted to stripe-camera
            // resolution for the cylinder view.
            Transposer viewTransposer = new Transposer(new Resolution(this.traverseSettings.TraversingCameraResolution), new Resolution(this.traverseSettings.StripeCameraResolution));

            WindowsPoint aoiLocation = new WindowsPoint(appSetting.ZoomLeft, appSetting.ZoomTop);
            WindowsSize aoiSize = new WindowsSize(appSetting.ZoomWidth, appSetting.ZoomHeight);
            WindowsRectangle originalRectangle = new WindowsRectangle(aoiLocation, aoiSize);
            // The converted rectangle is drawn on the detail view as the zoom area.
            this.traversingCameraControlElementHost1.SetZoomAreaOnDetailView(viewTransposer.Convert(originalRectangle));
        }

        /// <summary>
        /// Toggles rotation in the element host, then shows the new angle in the adjust window's
        /// label.
        /// </summary>
        private void ToggleRotationHandler()
        {
            this.traversingCameraControlElementHost1.ToggleRotation();
            ShowCurrentRotationInTraverseImageAdjustWindow();
        }

        private void ShowCurrentRotationInTraverseImageAdjustWindow()
        {
            // The rotation toggle index from the settings is cast to Rotation4 and shown in
            // degrees.
            this.traverseImageAdjustWindow.label_RotationDegrees.Text = string.Format("{0}°", ((Rotation4)this.traverseSettings.ImageRotationToggleIndex).ToDegrees());
        }

        /// <summary>
        /// Unhooks the handler before clearing the field, so the closed window keeps no reference
        /// to this form through it.
        /// </summary>
        private void TraverseImageAdjustWindowFormClosed(object sender, FormClosedEventArgs e)
        {
            traverseImageAdjustWindow.FormClosed -= TraverseImageAdjustWindowFormClosed;
            traverseImageAdjustWindow = null;
        }

        /// <summary>
        /// Toggles calibration recording. Leaving it saves the detail centre as camera X, sorts the
        /// supporting points and exports them to the settings.
        /// </summary>
        private void buttonCalibratePosition_Click(object sender, EventArgs e)
        {
            this.calibrationActive = !this.calibrationActive;
            // Calibration stops live images and continuous sequence grabs. Close and row editing
            // are disabled until calibration is finished.
            TraversingCameraWindowWPF.SuppressNewLiveImage = this.calibrationActive;
            GD.TCProduction.IsContinuousTakeNewReferenceImageSequence = !calibrationActive;
            panelUserMode.Enabled = !calibrationActive;
            this.button_Close.Enabled = !this.calibrationActive;
            this.buttonAddCalibrationPosition.Enabled = !this.calibrationActive;
            this.buttonDeleteCalibrationPosition.Enabled = !this.calibrationActive;
            this.dataGridViewPositionCalibration.Enabled = !this.calibrationActive;
            this.buttonSwitchToUserMode.Enabled = !this.calibrationActive;
            if (this.calibrationActive)
            {
                // The processing area is hidden during calibration. Afterwards it is shown again
                // only if dynamic Y registration zones are allowed.
                this.traversingCameraControlElementHost1.ProcessingAreaVisible = false;
                this.buttonCalibratePosition.Image = TubeScan.Properties.Resources.butEVCalibOn;
            }
            else
            {
                this.traversingCameraControlElementHost1.ProcessingAreaVisible = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.AllowDynamicCalculationOfYRegistrationZone;
                GD.TCProduction.IsContinuousTakeNewReferenceImageSequence = true;
                GD.TCProduction.TakeNewReferenceImageSequence = true;
                // On leaving calibration the current detail centre becomes the stored camera X.
                // The rows are sorted without selection events, then exported.
                this.StoreTraversingCameraPosition((int)this.traversingCameraControlElementHost1.GetDetailCenter().X);
                this.suppressDataGridViewEvent = true;
                this.calibrationPositionViewer.Sort();
                this.suppressDataGridViewEvent = false;
                this.ExportCalibrationSettings();
                this.buttonCalibratePosition.Image = TubeScan.Properties.Resources.butEVCalibOff;
            }
        }

        /// <summary>
        /// Writes the grid's supporting points into the calibration settings.
        /// </summary>
        private void ExportCalibrationSettings()
        {
            GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints = this.calibrationPositionViewer.Export();
            // With no supporting points left, the Y offset is reset to zero as well.
            if (this.calibrationPositionViewer.BindingList.Count == 0)
            {
                GD.SystemSettings.TraversingCameraCalibrationSettings.YOffset = 0;
            }
        }

        private void buttonAddCalibrationPosition_Click(object sender, EventArgs e)
        {
            // Adding a row must not move the motor. Selecting the new row afterwards raises the
            // selection event normally.
            this.suppressPositioningOnRowSelection = true;
            this.suppressDataGridViewEvent = true;
            this.calibrationPositionViewer.AddRow();
            this.suppressPositioningOnRowSelection = false;
            this.suppressDataGridViewEvent = false;
            // Selecting the new row raises the selection event normally, which may drive the motor
            // to that row's position.
            this.calibrationPositionViewer.SelectLastRow();
        }

        private void buttonDeleteCalibrationPosition_Click(object sender, EventArgs e)
        {
            // Deleting changes the selection, so the handler is unhooked, and the motor moves to
            // the position computed from the remaining points.
            dataGridViewPositionCalibration.SelectionChanged -= dataGridViewPositionCalibration_SelectionChanged;
            this.suppressPositioningOnRowSelection = true;
            this.calibrationPositionViewer.DeleteSelectedRow();

            this.ExportCalibrationSettings();
            this.SendTargetPositionToStepperMotor();

            this.suppressPositioningOnRowSelection = false;
            dataGridViewPositionCalibration.SelectionChanged += dataGridViewPositionCalibration_SelectionChanged;
            // Re-enables or disables the calibrate and offset controls, depending on whether a row
            // is still selected.
            SetCalibrationControlsEnabledState();
        }

        private void dataGridViewPositionCalibration_SelectionChanged(object sender, EventArgs e)
        {
            // Selection events fired while the grid is being built, before the first show, are
            // ignored.
            if (!windowWasShownOnce || suppressDataGridViewEvent)
            {
                return;
            }

            SetCalibrationControlsEnabledState();

            // A single offset cell opens the keypad for editing. Position columns and row
            // selections move the camera to that point instead.
            if (ProcessSingleDataGridViewCell())
            {
                // After a keypad edit of an offset cell, the calibrate button is disabled and only
                // the detail view is repositioned. The motor is not driven.
                buttonCalibratePosition.Enabled = false;
                this.UpdateDetailImagePosition();
            }
            else
            {
                this.ApplyCalibrationChange();
            }
        }

        /// <summary>
        /// Drives to the selected supporting point. Its corrected X is stored, the detail view and
        /// zoom move there, and the motor follows.
        /// </summary>
        private void ApplyCalibrationChange()
        {
            nqTraversingCameraCalibrationPosition calibrationPosition = this.calibrationPositionViewer.SelectedPosition;
            // Empty or unselected rows give no position to drive to.
            if (this.suppressPositioningOnRowSelection || calibrationPosition == null || this.calibrationPositionViewer.SelectedRowIsEmpty)
            {
                return;
            }
            this.StoreTraversingCameraPosition(calibrationPosition.CorrectedXPosition);
            this.UpdateDetailImagePosition();
            this.traversingCameraControlElementHost1.MoveZoomToDetailCenter();
            this.SendTargetPositionToStepperMotor();
            return;
        }

        private void buttonSupportXUp_Click(object sender, System.EventArgs e)
        {
            this.AddCalibratonOffsets(1, 0);
        }

        private void buttonSupportXDown_Click(object sender, System.EventArgs e)
        {
            this.AddCalibratonOffsets(-1, 0);
        }

        private void buttonSupportYUp_Click(object sender, System.EventArgs e)
        {
            this.AddCalibratonOffsets(0, 1);
        }

        private void buttonSupportYDown_Click(object sender, System.EventArgs e)
        {
            this.AddCalibratonOffsets(0, -1);
        }

        /// <summary>
        /// Adds one step of X or Y offset to the selected point, exports all points and drives to
        /// the corrected position.
        /// </summary>
        private void AddCalibratonOffsets(int xOffset, int yOffset)
        {
            this.calibrationPositionViewer.AddOffsets(xOffset, yOffset);
            this.ExportCalibrationSettings();
            this.ApplyCalibrationChange();
        }

        /// <summary>
        /// Calibrate and offset controls are enabled only when the grid has rows and a supporting
        /// point is selected.
        /// </summary>
        private void SetCalibrationControlsEnabledState()
        {
            bool controlsEnabled = this.dataGridViewPositionCalibration.RowCount != 0 && this.calibrationPositionViewer.SelectedPosition != null;
            this.buttonCalibratePosition.Enabled = controlsEnabled;
            this.panelSupportOffsetXY.Enabled = controlsEnabled;
        }

        private bool ProcessSingleDataGridViewCell()
        {
            if (dataGridViewPositionCalibration.SelectedCells.Count != 1)
            {
                return false;
            }

            DataGridViewCell dataGridViewCell = dataGridViewPositionCalibration.SelectedCells[0];
            // Columns 0 and 1 hold positions and cannot be edited here.
            if (dataGridViewCell.ColumnIndex == 0 || dataGridViewCell.ColumnIndex == 1)
            {
                return false;
            }

            int? newValue;
            // The keypad is prefilled with the cell's current value and returns null when
            // cancelled.
            newValue = nqNumKeyboard.GetIntFromNumericalKeyboard(dataGridViewCell.Value.ToString(), true, null, "");
            if (newValue != null)
            {
                int result = newValue.Value;
                // Only a changed value is written and exported. The cell value is expected to hold
                // an integer.
                if (int.Parse(dataGridViewCell.Value.ToString()) != result)
                {
                    dataGridViewCell.Value = result;
                    ExportCalibrationSettings();
                    // The whole row is selected again after an edit, so the point stays the
                    // current selection.
                    dataGridViewPositionCalibration.Rows[dataGridViewCell.RowIndex].Selected = true;
                }
            }

            // The grid is repainted even when the value did not change.
            dataGridViewPositionCalibration.Refresh();
            return true;
        }

        private void buttonSwitchToUserMode_Click(object sender, EventArgs e)
        {
            SetCalibrationControlsVisibleState(false);
        }

        private void buttonSwitchToCalibration_Click(object sender, EventArgs e)
        {
            SetCalibrationControlsVisibleState(true);
        }

        private void TraversingCameraControlWindow_Shown(object sender, EventArgs e)
        {
            windowWasShownOnce = true;
        }

        private void timerProgress_Tick(object sender, global::System.EventArgs e)
        {
            // Runs on the designer timer, at its default interval of 100 ms.
            int timerInterval = SecondsToWaitForSequenceUpdate;
            // While the throttle waits, the bar stays full. This marks the view as current until
            // the next sequence is accepted.
            if (timerInterval > 0 && referenceSequenceImageUpdateStopWatch.IsRunning && ReferenceSequenceTakenOnce)
            {
                // For example, with a 10 s interval the bar stays full for 10 s after each applied
                // sequence.
                if (referenceSequenceImageUpdateStopWatch.Elapsed.Seconds < timerInterval)
                {
                    this.progressBarSequenceUpdate.Value = this.progressBarSequenceUpdate.Maximum;
                    this.progressBarValue = this.progressBarSequenceUpdate.Maximum;

                    return;
                }
            }

            int percentageValue = this.progressBarValue;
            // A value of zero does not move the bar, so the last value stays visible between
            // sequences.
            if (percentageValue > this.progressBarSequenceUpdate.Minimum && percentageValue <= this.progressBarSequenceUpdate.Maximum)
            {
                this.progressBarSequenceUpdate.Value = percentageValue;
            }
        }

        /// <summary>
        /// Called by the element host when it switches between full size and normal size. The
        /// control panel and counter label are hidden while it fills the form.
        /// </summary>
        private void OnWpfControlSizeChanged(bool isFullSize)
        {
            if (isFullSize)
            {
                this.panel_Control.Visible = false;
                this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.Visible = false;
                // The normal size is saved before filling the client area, so leaving full size
                // can restore it.
                this.controlSizeRegular = this.traversingCameraControlElementHost1.Size;
                this.traversingCameraControlElementHost1.Size = this.ClientRectangle.Size;
            }
            else
            {
                this.panel_Control.Visible = true;
                this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.Visible = true;
                this.traversingCameraControlElementHost1.Size = this.controlSizeRegular;
            }
        }

        /// <summary>
        /// Debug button that shows the motor's actual position in steps.
        /// </summary>
        private void button_CurrentStepperPos_Click(object sender, EventArgs e)
        {
            label_StepperPos.Text = GD.Vision.TraversingCameraStepperMotor.GetActualPositionInSteps().ToString(); 
        }

        private void textBox_AveragingSimilarityThreshold_TextChanged(object sender, EventArgs e)
        {
            double tempDouble = 0;
            // Invalid input turns the text red and leaves the stored threshold unchanged.
            if (!double.TryParse(textBox_AveragingSimilarityThreshold.Text, out tempDouble))
            {
                textBox_AveragingSimilarityThreshold.ForeColor = Color.Red;
                return;
            }
            textBox_AveragingSimilarityThreshold.ForeColor = Color.Black;
            // double.TryParse uses the current culture, so the decimal separator follows the
            // system settings.
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.AveragingSimilarityThreshold = tempDouble; 
            
        }

        /// <summary>
        /// Scales the whole reference bitmap into the picture box's client area.
        /// </summary>
        private void pictureBox_TCReferenceImage_Paint(object sender, PaintEventArgs e)
        {
            e.Graphics.DrawImage(this.traversingCameraReferenceBitmap, this.pictureBox_TCReferenceImage.ClientRectangle, 0, 0, this.traverseSettings.TraversingCameraImageWidth, this.traverseSettings.TraversingCameraImageHeight, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Stores the choice in the settings. It is read again for every complete sequence.
        /// </summary>
        private void checkBoxDebugBlockingCylinderView_CheckedChanged(object sender, EventArgs e)
        {
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.UseBlockingApproachForCylinderImageCopy = this.checkBoxDebugBlockingCylinderView.Checked;
        }

        /// <summary>
        /// Container for designer components such as the timer and binding sources.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposes the designer's component container before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout. Controls take their sizes and texts from the form's resources,
        /// and the event handlers used throughout the class are wired here. Layout is suspended
        /// until every control has been added.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TraversingCameraControlWindow));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            this.panel_WindowLocationSelection = new System.Windows.Forms.Panel();
            this.panel_WindowLocation = new System.Windows.Forms.Panel();
            this.pictureBox_Monitor = new System.Windows.Forms.PictureBox();
            this.button_ShowWindow = new System.Windows.Forms.Button();
            this.button_Close = new System.Windows.Forms.Button();
            this.button_WindowZoomOut = new System.Windows.Forms.Button();
            this.button_WindowZoomIn = new System.Windows.Forms.Button();
            this.label_DistanceBetweenTraversingCameraImages_mm = new System.Windows.Forms.Label();
            this.label_LengthOffset_mm = new System.Windows.Forms.Label();
            this.button_DecrementLengthOffset_mm = new System.Windows.Forms.Button();
            this.button_IncrementLengthOffset_mm = new System.Windows.Forms.Button();
            this.button_TraversingCameraImageStabilizationEnabled = new System.Windows.Forms.Button();
            this.label_ImageStabilization = new System.Windows.Forms.Label();
            this.button_SaveTCimage = new System.Windows.Forms.Button();
            this.label_CameraPosition = new System.Windows.Forms.Label();
            this.label_InputCameraPosition_mm = new System.Windows.Forms.Label();
            this.butReferenceSequence = new System.Windows.Forms.Button();
            this.panelUserMode = new System.Windows.Forms.Panel();
            this.buttonSwitchToCalibration = new System.Windows.Forms.Button();
            this.panelTrackingSteps = new System.Windows.Forms.Panel();
            this.nqComboBox_Cylinder = new TubeControls.nqComboBox();
            this.buttonAdjustTraverseImage = new System.Windows.Forms.Button();
            this.buttonCalibratePosition = new System.Windows.Forms.Button();
            this.panelCalibration = new System.Windows.Forms.Panel();
            this.panelSupportOffsetXY = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonSupportXDown = new System.Windows.Forms.Button();
            this.buttonSupportXUp = new System.Windows.Forms.Button();
            this.buttonSupportYDown = new System.Windows.Forms.Button();
            this.buttonSupportYUp = new System.Windows.Forms.Button();
            this.buttonSwitchToUserMode = new System.Windows.Forms.Button();
            this.dataGridViewPositionCalibration = new System.Windows.Forms.DataGridView();
            this.buttonDeleteCalibrationPosition = new System.Windows.Forms.Button();
            this.buttonAddCalibrationPosition = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.cameraCalibrationPositionBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.progressBarSequenceUpdate = new System.Windows.Forms.ProgressBar();
            this.timerProgress = new System.Windows.Forms.Timer(this.components);
            this.panel_Control = new System.Windows.Forms.Panel();
            this.panel_Debug = new System.Windows.Forms.Panel();
            this.pictureBox_TCReferenceImage = new System.Windows.Forms.PictureBox();
            this.label_AveragingSimilarityThreshold = new System.Windows.Forms.Label();
            this.textBox_AveragingSimilarityThreshold = new System.Windows.Forms.TextBox();
            this.label_StepperPos = new System.Windows.Forms.Label();
            this.button_CurrentStepperPos = new System.Windows.Forms.Button();
            this.panel_CameraPosition = new System.Windows.Forms.Panel();
            this.panel_MonitorControl = new System.Windows.Forms.Panel();
            this.labelDebugCylinderTime = new System.Windows.Forms.Label();
            this.checkBoxDebugBlockingCylinderView = new System.Windows.Forms.CheckBox();
            this.panel_ModeContainer = new System.Windows.Forms.Panel();
            this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset = new System.Windows.Forms.Label();
            this.traversingCameraControlElementHost1 = new ImageUI.WpfControls.TraversingCameraControlElementHost();
            this.tubeScanVersionStructBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.panel_WindowLocationSelection.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Monitor)).BeginInit();
            this.panelUserMode.SuspendLayout();
            this.panelTrackingSteps.SuspendLayout();
            this.panelCalibration.SuspendLayout();
            this.panelSupportOffsetXY.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPositionCalibration)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cameraCalibrationPositionBindingSource)).BeginInit();
            this.panel_Control.SuspendLayout();
            this.panel_Debug.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_TCReferenceImage)).BeginInit();
            this.panel_CameraPosition.SuspendLayout();
            this.panel_MonitorControl.SuspendLayout();
            this.panel_ModeContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tubeScanVersionStructBindingSource)).BeginInit();
            this.SuspendLayout();
            // 
            // panel_WindowLocationSelection
            // 
            resources.ApplyResources(this.panel_WindowLocationSelection, "panel_WindowLocationSelection");
            this.panel_WindowLocationSelection.BackColor = System.Drawing.Color.White;
            this.panel_WindowLocationSelection.Controls.Add(this.panel_WindowLocation);
            this.panel_WindowLocationSelection.Name = "panel_WindowLocationSelection";
            // 
            // panel_WindowLocation
            // 
            resources.ApplyResources(this.panel_WindowLocation, "panel_WindowLocation");
            this.panel_WindowLocation.BackColor = System.Drawing.Color.FromArgb(172, 177, 181);
            this.panel_WindowLocation.Name = "panel_WindowLocation";
            this.panel_WindowLocation.Paint += new System.Windows.Forms.PaintEventHandler(this.panel_WindowLocation_Paint);
            this.panel_WindowLocation.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panel_WindowLocation_MouseDown);
            this.panel_WindowLocation.MouseMove += new System.Windows.Forms.MouseEventHandler(this.panel_WindowLocation_MouseMove);
            this.panel_WindowLocation.MouseUp += new System.Windows.Forms.MouseEventHandler(this.panel_WindowLocation_MouseUp);
            // 
            // pictureBox_Monitor
            // 
            resources.ApplyResources(this.pictureBox_Monitor, "pictureBox_Monitor");
            this.pictureBox_Monitor.Image = TubeScan.Properties.Resources.panelMonitor;
            this.pictureBox_Monitor.Name = "pictureBox_Monitor";
            this.pictureBox_Monitor.TabStop = false;
            // 
            // button_ShowWindow
            // 
            this.button_ShowWindow.BackColor = System.Drawing.Color.Transparent;
            this.button_ShowWindow.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_ShowWindow, "button_ShowWindow");
            this.button_ShowWindow.Image = TubeScan.Properties.Resources.butShowVideo;
            this.button_ShowWindow.Name = "button_ShowWindow";
            this.button_ShowWindow.UseVisualStyleBackColor = false;
            this.button_ShowWindow.Click += new System.EventHandler(this.button_ShowWindow_Click);
            // 
            // button_Close
            // 
            resources.ApplyResources(this.button_Close, "button_Close");
            this.button_Close.BackColor = System.Drawing.Color.Transparent;
            this.button_Close.FlatAppearance.BorderSize = 0;
            this.button_Close.Image = TubeScan.Properties.Resources.button_ok;
            this.button_Close.Name = "button_Close";
            this.button_Close.UseVisualStyleBackColor = false;
            this.button_Close.Click += new System.EventHandler(this.button_Close_Click);
            // 
            // button_WindowZoomOut
            // 
            this.button_WindowZoomOut.BackColor = System.Drawing.Color.Transparent;
            this.button_WindowZoomOut.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_WindowZoomOut, "button_WindowZoomOut");
            this.button_WindowZoomOut.Image = TubeScan.Properties.Resources.butZoomOutSmall;
            this.button_WindowZoomOut.Name = "button_WindowZoomOut";
            this.button_WindowZoomOut.UseVisualStyleBackColor = false;
            this.button_WindowZoomOut.Click += new System.EventHandler(this.button_WindowZoomOut_Click);
            // 
            // button_WindowZoomIn
            // 
            this.button_WindowZoomIn.BackColor = System.Drawing.Color.Transparent;
            this.button_WindowZoomIn.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_WindowZoomIn, "button_WindowZoomIn");
            this.button_WindowZoomIn.Image = TubeScan.Properties.Resources.butZoomInSmall;
            this.button_WindowZoomIn.Name = "button_WindowZoomIn";
            this.button_WindowZoomIn.UseVisualStyleBackColor = false;
            this.button_WindowZoomIn.Click += new System.EventHandler(this.button_WindowZoomIn_Click);
            // 
            // label_DistanceBetweenTraversingCameraImages_mm
            // 
            resources.ApplyResources(this.label_DistanceBetweenTraversingCameraImages_mm, "label_DistanceBetweenTraversingCameraImages_mm");
            this.label_DistanceBetweenTraversingCameraImages_mm.BackColor = System.Drawing.Color.Transparent;
            this.label_DistanceBetweenTraversingCameraImages_mm.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            this.label_DistanceBetweenTraversingCameraImages_mm.Name = "label_DistanceBetweenTraversingCameraImages_mm";
            // 
            // label_LengthOffset_mm
            // 
            this.label_LengthOffset_mm.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.label_LengthOffset_mm, "label_LengthOffset_mm");
            this.label_LengthOffset_mm.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            this.label_LengthOffset_mm.Name = "label_LengthOffset_mm";
            this.label_LengthOffset_mm.Click += new System.EventHandler(this.label_LengthOffset_mm_Click);
            // 
            // button_DecrementLengthOffset_mm
            // 
            this.button_DecrementLengthOffset_mm.BackColor = System.Drawing.Color.Transparent;
            this.button_DecrementLengthOffset_mm.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_DecrementLengthOffset_mm, "button_DecrementLengthOffset_mm");
            this.button_DecrementLengthOffset_mm.Image = TubeScan.Properties.Resources.butDownSlow;
            this.button_DecrementLengthOffset_mm.Name = "button_DecrementLengthOffset_mm";
            this.button_DecrementLengthOffset_mm.UseVisualStyleBackColor = false;
            this.button_DecrementLengthOffset_mm.Click += new System.EventHandler(this.button_DecrementLengthOffset_mm_Click);
            // 
            // button_IncrementLengthOffset_mm
            // 
            this.button_IncrementLengthOffset_mm.BackColor = System.Drawing.Color.Transparent;
            this.button_IncrementLengthOffset_mm.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_IncrementLengthOffset_mm, "button_IncrementLengthOffset_mm");
            this.button_IncrementLengthOffset_mm.Image = TubeScan.Properties.Resources.butUpSlow;
            this.button_IncrementLengthOffset_mm.Name = "button_IncrementLengthOffset_mm";
            this.button_IncrementLengthOffset_mm.UseVisualStyleBackColor = false;
            this.button_IncrementLengthOffset_mm.Click += new System.EventHandler(this.button_IncrementLengthOffset_mm_Click);
            // 
            // button_TraversingCameraImageStabilizationEnabled
            // 
            this.button_TraversingCameraImageStabilizationEnabled.BackColor = System.Drawing.Color.Transparent;
            this.button_TraversingCameraImageStabilizationEnabled.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_TraversingCameraImageStabilizationEnabled, "button_TraversingCameraImageStabilizationEnabled");
            this.button_TraversingCameraImageStabilizationEnabled.Image = TubeScan.Properties.Resources.butTrackingOn;
            this.button_TraversingCameraImageStabilizationEnabled.Name = "button_TraversingCameraImageStabilizationEnabled";
            this.button_TraversingCameraImageStabilizationEnabled.UseVisualStyleBackColor = false;
            this.button_TraversingCameraImageStabilizationEnabled.Click += new System.EventHandler(this.button_TraversingCameraImageStabilizationEnabled_Click);
            // 
            // label_ImageStabilization
            // 
            resources.ApplyResources(this.label_ImageStabilization, "label_ImageStabilization");
            this.label_ImageStabilization.BackColor = System.Drawing.Color.Transparent;
            this.label_ImageStabilization.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            this.label_ImageStabilization.Name = "label_ImageStabilization";
            // 
            // button_SaveTCimage
            // 
            this.button_SaveTCimage.BackColor = System.Drawing.SystemColors.Control;
            this.button_SaveTCimage.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.button_SaveTCimage, "button_SaveTCimage");
            this.button_SaveTCimage.Name = "button_SaveTCimage";
            this.button_SaveTCimage.UseVisualStyleBackColor = false;
            this.button_SaveTCimage.Click += new System.EventHandler(this.button_SaveTCimage_Click);
            // 
            // label_CameraPosition
            // 
            resources.ApplyResources(this.label_CameraPosition, "label_CameraPosition");
            this.label_CameraPosition.BackColor = System.Drawing.Color.Transparent;
            this.label_CameraPosition.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            this.label_CameraPosition.Name = "label_CameraPosition";
            // 
            // label_InputCameraPosition_mm
            // 
            this.label_InputCameraPosition_mm.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.label_InputCameraPosition_mm, "label_InputCameraPosition_mm");
            this.label_InputCameraPosition_mm.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            this.label_InputCameraPosition_mm.Name = "label_InputCameraPosition_mm";
            this.label_InputCameraPosition_mm.Click += new System.EventHandler(this.label_InputCameraPosition_mm_Click);
            // 
            // butReferenceSequence
            // 
            this.butReferenceSequence.BackColor = System.Drawing.Color.Transparent;
            this.butReferenceSequence.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.butReferenceSequence, "butReferenceSequence");
            this.butReferenceSequence.Image = TubeScan.Properties.Resources.butReference;
            this.butReferenceSequence.Name = "butReferenceSequence";
            this.butReferenceSequence.UseVisualStyleBackColor = false;
            this.butReferenceSequence.Click += new System.EventHandler(this.butReferenceSequence_Click);
            // 
            // panelUserMode
            // 
            this.panelUserMode.Controls.Add(this.buttonSwitchToCalibration);
            this.panelUserMode.Controls.Add(this.panelTrackingSteps);
            this.panelUserMode.Controls.Add(this.button_TraversingCameraImageStabilizationEnabled);
            this.panelUserMode.Controls.Add(this.nqComboBox_Cylinder);
            this.panelUserMode.Controls.Add(this.label_DistanceBetweenTraversingCameraImages_mm);
            this.panelUserMode.Controls.Add(this.button_ShowWindow);
            resources.ApplyResources(this.panelUserMode, "panelUserMode");
            this.panelUserMode.Name = "panelUserMode";
            // 
            // buttonSwitchToCalibration
            // 
            this.buttonSwitchToCalibration.BackColor = System.Drawing.Color.Transparent;
            this.buttonSwitchToCalibration.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSwitchToCalibration, "buttonSwitchToCalibration");
            this.buttonSwitchToCalibration.Image = TubeScan.Properties.Resources.butCalibImages;
            this.buttonSwitchToCalibration.Name = "buttonSwitchToCalibration";
            this.buttonSwitchToCalibration.UseVisualStyleBackColor = false;
            this.buttonSwitchToCalibration.Click += new System.EventHandler(this.buttonSwitchToCalibration_Click);
            // 
            // panelTrackingSteps
            // 
            this.panelTrackingSteps.Controls.Add(this.label_ImageStabilization);
            this.panelTrackingSteps.Controls.Add(this.label_LengthOffset_mm);
            this.panelTrackingSteps.Controls.Add(this.button_DecrementLengthOffset_mm);
            this.panelTrackingSteps.Controls.Add(this.button_IncrementLengthOffset_mm);
            resources.ApplyResources(this.panelTrackingSteps, "panelTrackingSteps");
            this.panelTrackingSteps.Name = "panelTrackingSteps";
            // 
            // nqComboBox_Cylinder
            // 
            this.nqComboBox_Cylinder.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.nqComboBox_Cylinder, "nqComboBox_Cylinder");
            this.nqComboBox_Cylinder.FormattingEnabled = true;
            this.nqComboBox_Cylinder.LimitDropDownWidthToParentWindowWidth = true;
            this.nqComboBox_Cylinder.Name = "nqComboBox_Cylinder";
            this.nqComboBox_Cylinder.SelectedIndexChanged += new System.EventHandler(this.nqComboBox_Cylinder_SelectedIndexChanged);
            // 
            // buttonAdjustTraverseImage
            // 
            resources.ApplyResources(this.buttonAdjustTraverseImage, "buttonAdjustTraverseImage");
            this.buttonAdjustTraverseImage.BackColor = System.Drawing.Color.Transparent;
            this.buttonAdjustTraverseImage.FlatAppearance.BorderSize = 0;
            this.buttonAdjustTraverseImage.Image = TubeScan.Properties.Resources.butZoom;
            this.buttonAdjustTraverseImage.Name = "buttonAdjustTraverseImage";
            this.buttonAdjustTraverseImage.UseVisualStyleBackColor = false;
            this.buttonAdjustTraverseImage.Click += new System.EventHandler(this.buttonAdjustTraverseImage_Click);
            // 
            // buttonCalibratePosition
            // 
            this.buttonCalibratePosition.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.buttonCalibratePosition, "buttonCalibratePosition");
            this.buttonCalibratePosition.FlatAppearance.BorderSize = 0;
            this.buttonCalibratePosition.Image = TubeScan.Properties.Resources.butEVCalibOff;
            this.buttonCalibratePosition.Name = "buttonCalibratePosition";
            this.buttonCalibratePosition.UseVisualStyleBackColor = false;
            this.buttonCalibratePosition.Click += new System.EventHandler(this.buttonCalibratePosition_Click);
            // 
            // panelCalibration
            // 
            this.panelCalibration.Controls.Add(this.panelSupportOffsetXY);
            this.panelCalibration.Controls.Add(this.buttonSwitchToUserMode);
            this.panelCalibration.Controls.Add(this.dataGridViewPositionCalibration);
            this.panelCalibration.Controls.Add(this.buttonDeleteCalibrationPosition);
            this.panelCalibration.Controls.Add(this.buttonAddCalibrationPosition);
            this.panelCalibration.Controls.Add(this.label5);
            this.panelCalibration.Controls.Add(this.buttonCalibratePosition);
            resources.ApplyResources(this.panelCalibration, "panelCalibration");
            this.panelCalibration.Name = "panelCalibration";
            // 
            // panelSupportOffsetXY
            // 
            this.panelSupportOffsetXY.Controls.Add(this.label2);
            this.panelSupportOffsetXY.Controls.Add(this.label1);
            this.panelSupportOffsetXY.Controls.Add(this.buttonSupportXDown);
            this.panelSupportOffsetXY.Controls.Add(this.buttonSupportXUp);
            this.panelSupportOffsetXY.Controls.Add(this.buttonSupportYDown);
            this.panelSupportOffsetXY.Controls.Add(this.buttonSupportYUp);
            resources.ApplyResources(this.panelSupportOffsetXY, "panelSupportOffsetXY");
            this.panelSupportOffsetXY.Name = "panelSupportOffsetXY";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            this.label1.Name = "label1";
            // 
            // buttonSupportXDown
            // 
            this.buttonSupportXDown.BackColor = System.Drawing.Color.Transparent;
            this.buttonSupportXDown.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSupportXDown, "buttonSupportXDown");
            this.buttonSupportXDown.Image = TubeScan.Properties.Resources.butDownSlow;
            this.buttonSupportXDown.Name = "buttonSupportXDown";
            this.buttonSupportXDown.UseVisualStyleBackColor = false;
            this.buttonSupportXDown.Click += new System.EventHandler(this.buttonSupportXDown_Click);
            // 
            // buttonSupportXUp
            // 
            this.buttonSupportXUp.BackColor = System.Drawing.Color.Transparent;
            this.buttonSupportXUp.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSupportXUp, "buttonSupportXUp");
            this.buttonSupportXUp.Image = TubeScan.Properties.Resources.butUpSlow;
            this.buttonSupportXUp.Name = "buttonSupportXUp";
            this.buttonSupportXUp.UseVisualStyleBackColor = false;
            this.buttonSupportXUp.Click += new System.EventHandler(this.buttonSupportXUp_Click);
            // 
            // buttonSupportYDown
            // 
            this.buttonSupportYDown.BackColor = System.Drawing.Color.Transparent;
            this.buttonSupportYDown.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSupportYDown, "buttonSupportYDown");
            this.buttonSupportYDown.Image = TubeScan.Properties.Resources.butDownSlow;
            this.buttonSupportYDown.Name = "buttonSupportYDown";
            this.buttonSupportYDown.UseVisualStyleBackColor = false;
            this.buttonSupportYDown.Click += new System.EventHandler(this.buttonSupportYDown_Click);
            // 
            // buttonSupportYUp
            // 
            this.buttonSupportYUp.BackColor = System.Drawing.Color.Transparent;
            this.buttonSupportYUp.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSupportYUp, "buttonSupportYUp");
            this.buttonSupportYUp.Image = TubeScan.Properties.Resources.butUpSlow;
            this.buttonSupportYUp.Name = "buttonSupportYUp";
            this.buttonSupportYUp.UseVisualStyleBackColor = false;
            this.buttonSupportYUp.Click += new System.EventHandler(this.buttonSupportYUp_Click);
            // 
            // buttonSwitchToUserMode
            // 
            this.buttonSwitchToUserMode.BackColor = System.Drawing.Color.Transparent;
            this.buttonSwitchToUserMode.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonSwitchToUserMode, "buttonSwitchToUserMode");
            this.buttonSwitchToUserMode.Image = TubeScan.Properties.Resources.butCalibImagesOK_PNG;
            this.buttonSwitchToUserMode.Name = "buttonSwitchToUserMode";
            this.buttonSwitchToUserMode.UseVisualStyleBackColor = false;
            this.buttonSwitchToUserMode.Click += new System.EventHandler(this.buttonSwitchToUserMode_Click);
            // 
            // dataGridViewPositionCalibration
            // 
            this.dataGridViewPositionCalibration.AllowUserToAddRows = false;
            this.dataGridViewPositionCalibration.AllowUserToDeleteRows = false;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewPositionCalibration.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dataGridViewPositionCalibration.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewPositionCalibration.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridViewPositionCalibration.EnableHeadersVisualStyles = false;
            resources.ApplyResources(this.dataGridViewPositionCalibration, "dataGridViewPositionCalibration");
            this.dataGridViewPositionCalibration.MultiSelect = false;
            this.dataGridViewPositionCalibration.Name = "dataGridViewPositionCalibration";
            this.dataGridViewPositionCalibration.ShowEditingIcon = false;
            this.dataGridViewPositionCalibration.SelectionChanged += new System.EventHandler(this.dataGridViewPositionCalibration_SelectionChanged);
            // 
            // buttonDeleteCalibrationPosition
            // 
            this.buttonDeleteCalibrationPosition.BackColor = System.Drawing.Color.Transparent;
            this.buttonDeleteCalibrationPosition.BackgroundImage = TubeScan.Properties.Resources.butEmpty40x40;
            this.buttonDeleteCalibrationPosition.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonDeleteCalibrationPosition, "buttonDeleteCalibrationPosition");
            this.buttonDeleteCalibrationPosition.Name = "buttonDeleteCalibrationPosition";
            this.buttonDeleteCalibrationPosition.UseVisualStyleBackColor = false;
            this.buttonDeleteCalibrationPosition.Click += new System.EventHandler(this.buttonDeleteCalibrationPosition_Click);
            // 
            // buttonAddCalibrationPosition
            // 
            this.buttonAddCalibrationPosition.BackColor = System.Drawing.Color.Transparent;
            this.buttonAddCalibrationPosition.BackgroundImage = TubeScan.Properties.Resources.butEmpty40x40;
            this.buttonAddCalibrationPosition.FlatAppearance.BorderSize = 0;
            resources.ApplyResources(this.buttonAddCalibrationPosition, "buttonAddCalibrationPosition");
            this.buttonAddCalibrationPosition.Name = "buttonAddCalibrationPosition";
            this.buttonAddCalibrationPosition.UseVisualStyleBackColor = false;
            this.buttonAddCalibrationPosition.Click += new System.EventHandler(this.buttonAddCalibrationPosition_Click);
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.BackColor = System.Drawing.Color.Transparent;
            this.label5.ForeColor = System.Drawing.Color.FromArgb(36, 109, 183);
            this.label5.Name = "label5";
            // 
            // progressBarSequenceUpdate
            // 
            resources.ApplyResources(this.progressBarSequenceUpdate, "progressBarSequenceUpdate");
            this.progressBarSequenceUpdate.Name = "progressBarSequenceUpdate";
            // 
            // timerProgress
            // 
            this.timerProgress.Enabled = true;
            this.timerProgress.Tick += new System.EventHandler(this.timerProgress_Tick);
            // 
            // panel_Control
            // 
            resources.ApplyResources(this.panel_Control, "panel_Control");
            this.panel_Control.Controls.Add(this.panel_Debug);
            this.panel_Control.Controls.Add(this.progressBarSequenceUpdate);
            this.panel_Control.Controls.Add(this.panel_CameraPosition);
            this.panel_Control.Controls.Add(this.panel_MonitorControl);
            this.panel_Control.Controls.Add(this.panel_ModeContainer);
            this.panel_Control.Controls.Add(this.buttonAdjustTraverseImage);
            this.panel_Control.Controls.Add(this.butReferenceSequence);
            this.panel_Control.Controls.Add(this.button_Close);
            this.panel_Control.Name = "panel_Control";
            // 
            // panel_Debug
            // 
            this.panel_Debug.Controls.Add(this.pictureBox_TCReferenceImage);
            this.panel_Debug.Controls.Add(this.label_AveragingSimilarityThreshold);
            this.panel_Debug.Controls.Add(this.textBox_AveragingSimilarityThreshold);
            this.panel_Debug.Controls.Add(this.label_StepperPos);
            this.panel_Debug.Controls.Add(this.button_CurrentStepperPos);
            this.panel_Debug.Controls.Add(this.button_SaveTCimage);
            resources.ApplyResources(this.panel_Debug, "panel_Debug");
            this.panel_Debug.Name = "panel_Debug";
            // 
            // pictureBox_TCReferenceImage
            // 
            this.pictureBox_TCReferenceImage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            resources.ApplyResources(this.pictureBox_TCReferenceImage, "pictureBox_TCReferenceImage");
            this.pictureBox_TCReferenceImage.Name = "pictureBox_TCReferenceImage";
            this.pictureBox_TCReferenceImage.TabStop = false;
            this.pictureBox_TCReferenceImage.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox_TCReferenceImage_Paint);
            // 
            // label_AveragingSimilarityThreshold
            // 
            resources.ApplyResources(this.label_AveragingSimilarityThreshold, "label_AveragingSimilarityThreshold");
            this.label_AveragingSimilarityThreshold.Name = "label_AveragingSimilarityThreshold";
            // 
            // textBox_AveragingSimilarityThreshold
            // 
            resources.ApplyResources(this.textBox_AveragingSimilarityThreshold, "textBox_AveragingSimilarityThreshold");
            this.textBox_AveragingSimilarityThreshold.Name = "textBox_AveragingSimilarityThreshold";
            this.textBox_AveragingSimilarityThreshold.TextChanged += new System.EventHandler(this.textBox_AveragingSimilarityThreshold_TextChanged);
            // 
            // label_StepperPos
            // 
            this.label_StepperPos.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.label_StepperPos, "label_StepperPos");
            this.label_StepperPos.Name = "label_StepperPos";
            // 
            // button_CurrentStepperPos
            // 
            resources.ApplyResources(this.button_CurrentStepperPos, "button_CurrentStepperPos");
            this.button_CurrentStepperPos.Name = "button_CurrentStepperPos";
            this.button_CurrentStepperPos.UseVisualStyleBackColor = true;
            this.button_CurrentStepperPos.Click += new System.EventHandler(this.button_CurrentStepperPos_Click);
            // 
            // panel_CameraPosition
            // 
            this.panel_CameraPosition.Controls.Add(this.label_CameraPosition);
            this.panel_CameraPosition.Controls.Add(this.label_InputCameraPosition_mm);
            this.panel_CameraPosition.Controls.Add(this.button_WindowZoomOut);
            this.panel_CameraPosition.Controls.Add(this.button_WindowZoomIn);
            resources.ApplyResources(this.panel_CameraPosition, "panel_CameraPosition");
            this.panel_CameraPosition.Name = "panel_CameraPosition";
            // 
            // panel_MonitorControl
            // 
            this.panel_MonitorControl.Controls.Add(this.labelDebugCylinderTime);
            this.panel_MonitorControl.Controls.Add(this.checkBoxDebugBlockingCylinderView);
            this.panel_MonitorControl.Controls.Add(this.panel_WindowLocationSelection);
            this.panel_MonitorControl.Controls.Add(this.pictureBox_Monitor);
            resources.ApplyResources(this.panel_MonitorControl, "panel_MonitorControl");
            this.panel_MonitorControl.Name = "panel_MonitorControl";
            // 
            // labelDebugCylinderTime
            // 
            resources.ApplyResources(this.labelDebugCylinderTime, "labelDebugCylinderTime");
            this.labelDebugCylinderTime.Name = "labelDebugCylinderTime";
            // 
            // checkBoxDebugBlockingCylinderView
            // 
            resources.ApplyResources(this.checkBoxDebugBlockingCylinderView, "checkBoxDebugBlockingCylinderView");
            this.checkBoxDebugBlockingCylinderView.Name = "checkBoxDebugBlockingCylinderView";
            this.checkBoxDebugBlockingCylinderView.UseVisualStyleBackColor = true;
            this.checkBoxDebugBlockingCylinderView.CheckedChanged += new System.EventHandler(this.checkBoxDebugBlockingCylinderView_CheckedChanged);
            // 
            // panel_ModeContainer
            // 
            this.panel_ModeContainer.Controls.Add(this.panelCalibration);
            this.panel_ModeContainer.Controls.Add(this.panelUserMode);
            resources.ApplyResources(this.panel_ModeContainer, "panel_ModeContainer");
            this.panel_ModeContainer.Name = "panel_ModeContainer";
            // 
            // label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset
            // 
            resources.ApplyResources(this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset, "label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset");
            this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.BackColor = System.Drawing.Color.Transparent;
            this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset.Name = "label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset";
            // 
            // traversingCameraControlElementHost1
            // 
            resources.ApplyResources(this.traversingCameraControlElementHost1, "traversingCameraControlElementHost1");
            this.traversingCameraControlElementHost1.ControlResizeAction = null;
            this.traversingCameraControlElementHost1.CylinderImage = null;
            this.traversingCameraControlElementHost1.DebugOnUserInteractionInfoAction = null;
            this.traversingCameraControlElementHost1.DetailImage = null;
            this.traversingCameraControlElementHost1.DetailZoomAreaPanel = null;
            this.traversingCameraControlElementHost1.Name = "traversingCameraControlElementHost1";
            this.traversingCameraControlElementHost1.OnAoiZoomSettingsChanged = null;
            this.traversingCameraControlElementHost1.OnDetailHit = null;
            this.traversingCameraControlElementHost1.OnDetailViewPositionChangedAction = null;
            this.traversingCameraControlElementHost1.ProcessingAreaVisible = true;
            this.traversingCameraControlElementHost1.Settings = null;
            // 
            // tubeScanVersionStructBindingSource
            // 
            this.tubeScanVersionStructBindingSource.DataSource = typeof(TubeScanVersionStruct);
            // 
            // TraversingCameraControlWindow
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ControlBox = false;
            this.Controls.Add(this.traversingCameraControlElementHost1);
            this.Controls.Add(this.label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset);
            this.Controls.Add(this.panel_Control);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "TraversingCameraControlWindow";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.TraversingCameraControlWindow_FormClosing);
            this.Load += new System.EventHandler(this.TraversingCameraControlWindow_Load);
            this.Shown += new System.EventHandler(this.TraversingCameraControlWindow_Shown);
            this.VisibleChanged += new System.EventHandler(this.TraversingCameraControlWindowNew_VisibleChanged);
            this.panel_WindowLocationSelection.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_Monitor)).EndInit();
            this.panelUserMode.ResumeLayout(false);
            this.panelUserMode.PerformLayout();
            this.panelTrackingSteps.ResumeLayout(false);
            this.panelTrackingSteps.PerformLayout();
            this.panelCalibration.ResumeLayout(false);
            this.panelCalibration.PerformLayout();
            this.panelSupportOffsetXY.ResumeLayout(false);
            this.panelSupportOffsetXY.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewPositionCalibration)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cameraCalibrationPositionBindingSource)).EndInit();
            this.panel_Control.ResumeLayout(false);
            this.panel_Debug.ResumeLayout(false);
            this.panel_Debug.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox_TCReferenceImage)).EndInit();
            this.panel_CameraPosition.ResumeLayout(false);
            this.panel_CameraPosition.PerformLayout();
            this.panel_MonitorControl.ResumeLayout(false);
            this.panel_MonitorControl.PerformLayout();
            this.panel_ModeContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.tubeScanVersionStructBindingSource)).EndInit();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// White thumbnail of the secondary monitor. Its size relative to the monitor gives the two
        /// scale factors.
        /// </summary>
        private System.Windows.Forms.Panel panel_WindowLocationSelection;
        /// <summary>
        /// Red-framed rectangle inside the thumbnail that stands for the live window. Dragging it
        /// moves the WPF window.
        /// </summary>
        private System.Windows.Forms.Panel panel_WindowLocation;
        private System.Windows.Forms.Button button_WindowZoomIn;
        private System.Windows.Forms.Button button_WindowZoomOut;
        private System.Windows.Forms.Button button_Close;
        private System.Windows.Forms.Button button_ShowWindow;
        private System.Windows.Forms.PictureBox pictureBox_Monitor;
        private System.Windows.Forms.Label label_DistanceBetweenTraversingCameraImages_mm;
        /// <summary>
        /// Lists cylinder names in sorted order, then the single-image entry, then the edit entry.
        /// Code finds the last two by position.
        /// </summary>
        private TubeControls.nqComboBox nqComboBox_Cylinder;
        private System.Windows.Forms.Label label_LengthOffset_mm;
        private System.Windows.Forms.Button button_DecrementLengthOffset_mm;
        private System.Windows.Forms.Button button_IncrementLengthOffset_mm;
        private System.Windows.Forms.Button button_TraversingCameraImageStabilizationEnabled;
        private System.Windows.Forms.Label label_ImageStabilization;
        private System.Windows.Forms.Button button_SaveTCimage;
        private System.Windows.Forms.Label label_CameraPosition;
        /// <summary>
        /// Shows the motor position in millimetres. Its background stays cyan while a drive is
        /// running.
        /// </summary>
        private System.Windows.Forms.Label label_InputCameraPosition_mm;
        internal System.Windows.Forms.Button butReferenceSequence;
        private System.Windows.Forms.Panel panelUserMode;
        internal System.Windows.Forms.Button buttonAdjustTraverseImage;
        private System.Windows.Forms.Button buttonCalibratePosition;
        private System.Windows.Forms.Panel panelTrackingSteps;
        /// <summary>
        /// Its visibility is the calibration mode flag that turns the sequence throttle off.
        /// </summary>
        private System.Windows.Forms.Panel panelCalibration;
        private System.Windows.Forms.Button buttonDeleteCalibrationPosition;
        private System.Windows.Forms.Button buttonAddCalibrationPosition;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.BindingSource tubeScanVersionStructBindingSource;
        /// <summary>
        /// Grid of supporting points with four equal columns: the X and Y positions, then the
        /// editable X and Y offsets.
        /// </summary>
        private System.Windows.Forms.DataGridView dataGridViewPositionCalibration;
        private System.Windows.Forms.BindingSource cameraCalibrationPositionBindingSource;
        private System.Windows.Forms.Button buttonSwitchToCalibration;
        private System.Windows.Forms.Button buttonSwitchToUserMode;
        /// <summary>
        /// Shows acquisition progress of the current sequence, or stays full while the update
        /// throttle waits.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBarSequenceUpdate;
        /// <summary>
        /// Enabled in the designer with no interval set, so it ticks every 100 ms.
        /// </summary>
        private System.Windows.Forms.Timer timerProgress;
        private System.Windows.Forms.Panel panel_Control;
        private System.Windows.Forms.Panel panel_MonitorControl;
        private System.Windows.Forms.Label label_NumberOfTraversingCameraReferenceImagesTakenSinceLastProgramReset;
        private System.Windows.Forms.Panel panel_ModeContainer;
        private System.Windows.Forms.Panel panel_CameraPosition;
        /// <summary>
        /// WPF element host that shows the cylinder image and the draggable detail view, and
        /// reports drags, clicks and resizes back through callbacks.
        /// </summary>
        private ImageUI.WpfControls.TraversingCameraControlElementHost traversingCameraControlElementHost1;
        private System.Windows.Forms.Label label_StepperPos;
        private System.Windows.Forms.Button button_CurrentStepperPos;
        /// <summary>
        /// Its visibility decides whether reference camera images are copied into the debug bitmap.
        /// </summary>
        private System.Windows.Forms.Panel panel_Debug;
        private System.Windows.Forms.Label label_AveragingSimilarityThreshold;
        private System.Windows.Forms.TextBox textBox_AveragingSimilarityThreshold;
        private System.Windows.Forms.PictureBox pictureBox_TCReferenceImage;
        /// <summary>
        /// Holds the X and Y offset buttons. It is enabled only while a supporting point is
        /// selected.
        /// </summary>
        private System.Windows.Forms.Panel panelSupportOffsetXY;
        private System.Windows.Forms.Button buttonSupportXUp;
        private System.Windows.Forms.Button buttonSupportYDown;
        private System.Windows.Forms.Button buttonSupportYUp;
        private System.Windows.Forms.Button buttonSupportXDown;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Chooses between the blocking and task-based cylinder copy.
        /// </summary>
        private System.Windows.Forms.CheckBox checkBoxDebugBlockingCylinderView;
        /// <summary>
        /// Shows how long the last copy call took on the UI thread.
        /// </summary>
        private System.Windows.Forms.Label labelDebugCylinderTime;
    }
}
