/*
 * Holds the state of the main inspection form and builds and places the lane controls above the
 * image. The lane layout lives in GD.Settings.Lanes as a list of left edges. InitLaneDividers
 * spaces these edges evenly between the two boundaries. RefreshLaneDividers then works out each
 * lane's width from the next lane's edge and moves the divider buttons. RefreshLaneCounters
 * centres one defect counter, and on QLink presses one net counter, over each lane. Clicking a
 * defect counter turns its lane on or off but always keeps at least one lane on, and may ask for
 * the inspection zones to be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Drawing.Drawing2D;

using TubeBase;
using TubeBase.ImageProcessing;
using TubeContracts;
using TubeContracts.Structs;
using LANEstruc = TubeBase.LANEstruc;
using TubeControls;
using TubeForms;
using TubeHardware;
using TubeLog;
using TubeRollHistory;
using TubeSystem;
using TubeSystem.Objects;
using TubeRecorder.DefectFile;

using TubeUtilities;
using TubeWpfControls.DefectQueue;
using TubeWpfControls.SimulationTools;
using TubeWpfControls.Workflow;
using AuxiliaryFunctions;
using DomainObjects;
using TubeInterop;


namespace TubeScan
{
    public partial class TubeScanMain : System.Windows.Forms.Form, nqIHardwareInfo
    {
        #region fields

        bool workflowHasLaneInformations = false;
        bool inspectionActive = false;

        /// <summary>
        /// These are static, so every TubeScanMain instance in the process shares one instance of
        /// each rather than keeping its own.
        /// </summary>
        protected static DefectsData mDefectsDataInstance;
        protected static nqDefectPresentersRegistrar mDefectPresentersRegistrarInstance;
        protected static nqBookmarksPresentersRegistrar mBookmarksPresentersRegistrarInstance;

        /// <summary>
        /// Static, so all form instances read and write the same value.
        /// </summary>
        private static long threadMinMaxCheck = 0;
        #endregion 
        private bool applyBlur3x3 = false;

        /// <summary>
        /// Nullable, so null is kept apart from every real repeat number, including 0.
        /// </summary>
        private int? lastRepeatNumberOfReferenceImageSinceLastProgramReset = null;

        /// <summary>
        /// Nullable, so null can mean that no image source has been stored yet, apart from any real
        /// enum value.
        /// </summary>
        private StrobeWindowImageSource? lastStrobeWindowImageSource = null;

        private long mCurrentTopLineOfSequence = 0;

        private int sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat;
        private int sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode;

        private int sequence_RowsInUse = 2500;


        private Native.ExclusiveNativeSnapshootBuffer lastDefaultView_stripedBitmapRingBufferSnapshot = null;

        private int lastDefaultView_GD_Production_RegistrationXY_RegX = -1;

        private int lastDefaultView_firstLineToShow = -1;

        private int lastDefaultView_heightToShow = -1;

        /// <summary>
        /// Declared volatile so that a write made on one thread is seen by reads on other threads
        /// without a lock; the same holds for the next two fields.
        /// </summary>
        private volatile bool stepperMotorStarted = false;

        private volatile bool stepperMotorStopped = false;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread as
        /// the Windows Forms timers declared further down do.
        /// </summary>
        private volatile System.Timers.Timer _timer = null;

        private int emergencyErrorCounter = 0;

        /// <summary>
        /// Being const, this flag is fixed in the build and cannot be changed at run time.
        /// </summary>
        private const bool sendInspectionStateToI2C = true;

        private TubeBase.ImageProcessing.Image croppedReferenceImage;

        private string lastMachineStatusText = null;

        private bool stripeCameraWasRunning = false;

        private System.Windows.Forms.Form JobLoadMessageForm;

        public bool ShouldShutdownSystem = false;
        public bool PowerLineDown = false;

        #region strobe window

        private const int BarMaxHeight = 240;
        private const int BarBottom = 738;

        private volatile TubeWpfControls.nqWPFRollMapWindow dynamicRollMapWindow = null;

        private TubeForms.nqSettingsWindow settingsWindow = null;

        private StrobeWindowWPF strobeWindowWPF = null;

        private TraversingCameraControlWindow traversingCameraControlWindow = null;

        private TraversingCameraWindowWPF traversingCameraWindowWPF = null;

        #endregion

        #region defect count window

        private TubeForms.nqTotalCountWindow totalCountWindow = null;

        private TubeForms.nqRepeatOverflowWindow repeatOverflowWindow = null;

        private TubeForms.nqDefectCountWindow defectCountWindow = null;

        #endregion

        private TubeForms.nqVisualSettingsWindow visualSettingsWindow = null;

        private TubeForms.nqInspectionSettingsWindow inspectionSettingsWindow = null;

        private TubeForms.nqJobsWindow jobsWindow = null;

        private TubeForms.nqReportManagementWindow reportManagementWindow = null;

        private TubeForms.nqJobManagementWindow jobManagementWindow = null;

        private TubeForms.nqDefectQueueWindow defectQueueWindow = null;

        private TubeForms.nqMeasurementResults measurementResultsWindow = null;

        private TubeWpfControls.DefectQueue.nqWPFDefectQueueWindow wpfDefectQueueWindow = null;

        private TubeWpfControls.Workflow.WPFQLinkRewinder QLinkRewinder = null;

        private TubeWpfControls.SimulationTools.nqSimulationToolWindow simulationToolWindow = null;

        private TubeWpfControls.Workflow.WPFOrderNetCountersWindow orderNetCounterWindow = null;

        #region variables

        // button state variables for window refresh functionality
        private bool UseShadowBufferMinMax = false;
        private bool UseShadowBufferInspectionZones = false;
        private LANEstruc[] NewInspectionZonesLanes;

        // Thread objects
        private uEyeThreadClass mEyeThreadClassObject = null;
        private nqDataProcessingClass dataProcessingClassObject = null;
        private nqThread dataProcessingThread = null;
        private nqDynamicRollMapProcessingClass dynamicRollMapProcessingClassObject = null;
        private nQLinkDynamicRollMapProcessingClass qLinkRollMapProcessingClassObject = null;
        private nqSnapshotRecordingClass snapshotRecordingClassObject = null;

        /// <summary>
        /// Filled with 19 divider buttons by GenerateLaneSizeButtons. Button k sits on the edge
        /// between lane k and lane k+1, at Lanes[k+1].left_pos.
        /// </summary>
        private Button[] laneButtons;
        /// <summary>
        /// Filled with 20 buttons by GenerateDefectCountButtons, one for each possible lane. The
        /// array index equals the lane index and is stored in each button's Tag.
        /// </summary>
        private nqIntButton[] defectCountButtons;
        /// <summary>
        /// Filled with 20 buttons by GenerateWorkflowNetCountersButtons. All of them share one
        /// appearance, which is chosen by the current view state.
        /// </summary>
        private nqIntButton[] workflowNetCountButtons;

        /// <summary>
        /// DateTime.MinValue is earlier than any real click time, so any time span measured from it
        /// before the first click is very large.
        /// </summary>
        DateTime lastTimeOfLaneButtonClick = DateTime.MinValue;
        #endregion

        bool veryFirstReferenceImageHasBeenTaken = false;
        bool clearDefectBuffers = false;
        bool pendingLabelTopShift = false;
        bool generateMinMaxImages = false;
        bool generateInspectionZones = false;
        bool canDoCalculationMinMaxImagesOrInspectionZones = false;
        bool minMaxBuffersReady = false;
        bool inspectionZonesBuffersReady = false;
        bool ReInitLaneDividersMoveMode = false;
        bool needsRefresh = false;    // windows refresh is deferred when user touched the screen 
        int currentTopLineAfterRegistration = -1;
        int indexOfCurrentRepeatInLiveView = 0;
        int topLineToDisplayFrom = 0;
        bool showDefectBuffer = false;
        int nextUsedLine = 0;
        int lastNextUsedLine = 0;
        long accumulatedLines = 0;
        long totalAccumulatedLines = 0;
        long totalProcessedLines = 0;
        long totalRegistrationY = 0;
        long lastEventTime_ticks = 0;    // for timing event frequencies
        bool createNewReferenceTemplateImages = false;
        bool showNewReference = false;

        bool bCatchNextLiveAverageImage = false;
        long lastGuiFrameTime;

        private Bitmap referenceBitmap = null;

        int[,] mInspectionResults;
        bool[] mImageLineDefectDetected;
        uint[] mLaneResults;
        uint[] mLaneResultMasks;

        private Native.ExclusiveNativeBuffer[] mInspectionZonesByte;

        bool ShowLiveAverageImage = false;

        // used for zoom tool for registration zone
        bool mouseDown = false;
        int mouseDownPositionX;
        int mouseDownPositionY;
        RegistrationZoneZoomTool registrationZoneZoomTool = null;

        //////////////////////////
        // Be careful, mEmergencySaveImages variable must never be changed.
        // Test mEmergencySaveImages = 7 for emergency save image (save all bright images recorded)
        // Do not use mEmergencySaveImages as a variable to do things, the value sent to the software
        // by the machine manager is the target value. Not a number to increment.
        //////////////////////////
        public int mEmergencySaveImages = 0;

        //////////////////////////
        // Set true if lane detection is requested by the siemens system,
        // For example each time a new roll is inserted.
        //////////////////////////
        private bool laneDetectionRequested = false;

        //////////////////////////
        // Set false if the operator is creating a new job (RepeatLength isn't null or lane number != 0)
        //////////////////////////
        private bool prohibitRegistrationZoneZoomWindow = false;

        private Native.ExclusiveNativeSnapshootBuffer queueDefectImageSnapshot = null;
        private bool wasDefectInShowDefectQueueImage = false;
        private int regXInShowDefectQueueImage = 0;
        private ShowDefectImageTask lastRollMapFreezeTask = null;

        bool takeNewReference = false;
        bool IsLedCodeWithinLinesRecentlyFound = false;
        private object ddi = null;
        private LANEstruc[] lanesCompare = null;

        #region Interop & Broadcast Handling

        /// <summary>
        /// The Win32 handle value HWND_BROADCAST; a message sent to it goes to all top-level
        /// windows.
        /// </summary>
        private const int HWND_BROADCAST = 0xFFFF;


        #endregion

        #region LED start-up calibration attributes

        private nqLedStartupCalibrationWindow LedStartupCalibrationWindow;
        #endregion

        #region Lanes data structure

        private bool shouldOnlyClose = false;
        
        private bool emergencyErrorDuringStripeCorrection = false;

        private bool repeatOverflowReached = false;

        #endregion variables

        #region Constants

        private bool monitorSpeedStrobeOption = false;

        // variables to guard against too many strobe switches (strobe light hibernating)
        private const double speedBelowSpeedStrobeThreshold = 291.5;
        private const double speedAboveZeroSpeedThreshold = 10;       // speed threshold to monitor when machine is active
        private const double fractionMeasurementsAboveSpeedStrobeThreshold = 0.1;
        private long accumulatedSpeedMesurementIntervalInTicks = 0;
        private long lastLongSpeedMesurementSnapshotTicks = 0;
        private long measurementsBelowSpeedStrobeThreshold = 0;
        private long measurementsAboveSpeedStrobeThreshold = 0;
        private bool isInShowShowSpeedStrobeRequired = false;

        private FileInfo simulationFileInfo;
        private int simulationFileLines;

        private byte[] repeatBytes;

        /// <summary>
        /// A const flag, fixed in the build.
        /// </summary>
        private const bool __storageIOtest = true;

        #endregion

        #region File Persistence

        /// <summary>
        /// Static, so one defect file reference is shared by all instances of the form.
        /// </summary>
        private static nqDefectFile _defectFileOnService = null;

        #endregion
        #region Report generation methods
        private TubeForms.nqCreateReportWindow createReportWindow = null;

        private TubeForms.nqSelectOperatorWindow selectOperatorWindow = null;

        private int incrementRollNumberAfterCreatePdf = 0;

        private const bool pdfReportCJKSupport = false;
        #endregion

        #region to control image queue window

        private nqCameraErrorsForm traversingCameraErrors = null;

        private nqCameraErrorsForm stripeCameraErrors = null;

        #endregion

        #region initial Repeat Area Height

        private int initialRepeatAreaHeight = 0;

        #endregion

        #region controls

        /// <summary>
        /// The designer's container for non-visual components, such as the Windows Forms timers
        /// below.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel pnlMainControl;
        internal System.Windows.Forms.Button butSetup;
        internal System.Windows.Forms.Button butTurnOff;
        internal System.Windows.Forms.Button button_InspectionSettings;
        internal System.Windows.Forms.Button butLiveView;
        internal System.Windows.Forms.Button butSimulationDebugView;
        private System.Windows.Forms.Button butLeftLaneBoundary;
        private System.Windows.Forms.Button butRightLaneBoundary;
        internal System.Windows.Forms.Button butRepeatLengthUnitSelect;
        internal System.Windows.Forms.Button butSetRepeatLength;
        internal System.Windows.Forms.Label lblRepeatLength;
        internal System.Windows.Forms.Button button_TotalRepeats;
        internal System.Windows.Forms.Button butSetNoOfLanes;
        internal System.Windows.Forms.Label lblSetNoOfLanes;
        internal System.Windows.Forms.Button button_DefectiveRepeats;
        internal System.Windows.Forms.Button button_WorkflowLabels;
        internal System.Windows.Forms.Label label_DefectiveRepeats;
        internal System.Windows.Forms.Label label_WorkflowLabels;
        internal System.Windows.Forms.Label lblControl;
        internal System.Windows.Forms.Label label_TotalRepeats;
        internal System.Windows.Forms.Label lblCopyright;
        public System.Windows.Forms.PictureBox pictureBox_ReferenceImage;
        internal System.Windows.Forms.Button butReference;
        private System.Windows.Forms.Label lblCameraStatus;
        internal System.Windows.Forms.Button butImagesPerLane;
        internal System.Windows.Forms.Label lblImagesPerLane;
        private System.Windows.Forms.ListBox lbxImagesPerLane;
        private System.Windows.Forms.Label lblDefectsInQueue;
        private System.Windows.Forms.Label lblMachineStatus;
        private System.Windows.Forms.PictureBox pbxSyncLED;
        private System.Windows.Forms.Label lblSpeedValue;
        private System.Windows.Forms.Label lblSpeedText;
        internal System.Windows.Forms.Button button_VisualSettings;
        /// <summary>
        /// Windows Forms timers raise Tick on the UI thread, so their handlers can change controls
        /// directly; this applies to refreshTimer and butLiveViewBlinkingTimer as well.
        /// </summary>
        private System.Windows.Forms.Timer GuiUpdateTimer;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.Panel panel_LaneButtons;
        private System.Windows.Forms.Panel panel_LaneButtonsExtended;
        private System.Windows.Forms.Label label_AllStripeBuffersLocked;
        internal System.Windows.Forms.Button button_Jobs;
        private System.Windows.Forms.Panel panel_RepeatZone;
        private System.Windows.Forms.Panel panel_RegistrationSampleZone;
        private System.Windows.Forms.Panel panel_HistogramZone;
        private System.Windows.Forms.Label label_CurrentlyLoadedJobName;
        private TubeForms.nqShapeManager nqShapeManager1;
        internal System.Windows.Forms.Button button_Reports;
        private System.Windows.Forms.PictureBox pictureBox_ReferenceImageOverlay;
        private System.Windows.Forms.Button button_TraversingCamera;
        private System.Windows.Forms.Timer butLiveViewBlinkingTimer;
        internal System.Windows.Forms.Label label_CpuUsage;
        private System.Windows.Forms.Label label_Version;
        private System.Windows.Forms.Button button_Inspection;
        private System.Windows.Forms.Button button_SyncCorrection;
        private System.Windows.Forms.Button button_DynamicRollMapWindow;
        private System.Windows.Forms.Label label_StripeCamerasErrors;
        private System.Windows.Forms.Label label_TraversingCameraErrors;
        private System.Windows.Forms.Label label_TriggersSinceLastMachineStopCounter;
        private System.Windows.Forms.Label label_SnapshotRecording;
        private System.Windows.Forms.Label label_AllTraversingBuffersLocked;
        private TubeControls.nqGradientFillLevel gfl_StripedRingBuffer;
        private System.Windows.Forms.Panel panel_Control;
        internal System.Windows.Forms.Button button_Workflow;

        #endregion

        #region service hosts

        /// <summary>
        /// WCF service hosts, kept static so that all form instances share a single host for each
        /// service.
        /// </summary>
        protected static ServiceHost dataServiceHost;
        protected static ServiceHost fileServiceHost;
        protected static ServiceHost configServiceHost;
        protected static ServiceHost rollHistoryServiceHost;
        protected static ServiceHost jobServiceHost;
        protected static ServiceHost workflowServiceHost;

        #endregion

        /// <summary>
        /// Creates the lane divider buttons.
        /// </summary>
        private void GenerateLaneSizeButtons()
        {
            // Nineteen buttons are enough because at most 20 lanes have at most 19 inner edges.
            // RefreshLaneDividers shows laneButtons[i-1] only for i from 1 to NumberOfLanes-1.
            laneButtons = new Button[19];
            for (int i = 0; i < laneButtons.Length; ++i)
            {
                laneButtons[i] = new Button();
                // Every button gets the same image; only its position, set later in
                // RefreshLaneDividers, tells the buttons apart.
                laneButtons[i].Image = TubeScan.Properties.Resources.butLaneBoundary;
                laneButtons[i].FlatAppearance.BorderSize = 0;
                // Setting the border colour to the form's back colour and the style to Flat makes
                // the button show only its image.
                laneButtons[i].FlatAppearance.BorderColor = frmBackColor;
                laneButtons[i].FlatStyle = FlatStyle.Flat;
                // The 44 x 44 size matches the 44 px per lane minimum used in InitLaneDividers and
                // the -22 offset (half of 44) that RefreshLaneDividers uses to centre each button
                // on its edge.
                laneButtons[i].Size = new Size(44, 44);
                // One set of MouseDown, MouseMove and MouseUp handlers serves all divider buttons;
                // each button is told apart by its Tag.
                laneButtons[i].MouseDown += LaneButton_MouseDown;
                laneButtons[i].MouseMove += LaneButton_MouseMove;
                laneButtons[i].MouseUp += LaneButton_MouseUp;
                // Tags run from 2 for the first button to 20 for the last, one more than the lane
                // index of the edge the button sits on.
                laneButtons[i].Tag = i + 2;
                // Hidden until RefreshLaneDividers places them for the current number of lanes.
                laneButtons[i].Visible = false;
            }
            // Added to panel_LaneButtons, so their Location values are panel coordinates; these
            // match the lane left_pos values directly.
            panel_LaneButtons.Controls.AddRange(laneButtons);
        }

        /// <summary>
        /// Creates the defect counter buttons of the lanes.
        /// </summary>
        private void GenerateDefectCountButtons()
        {
            // One button for each of the 20 possible lanes; RefreshDefectCounters shows only the
            // first NumberOfLanes of them.
            defectCountButtons = new nqIntButton[20];
            for (int i = 0; i < defectCountButtons.Length; ++i)
            {
                defectCountButtons[i] = new nqIntButton();
                defectCountButtons[i].Image = TubeScan.Properties.Resources.button_50x30;
                defectCountButtons[i].FlatAppearance.BorderSize = 0;
                defectCountButtons[i].FlatStyle = FlatStyle.Flat;
                defectCountButtons[i].Size = new Size(50, 30);
                defectCountButtons[i].Click += DefectCountButton_Click;
                // The lane index goes into Tag; DefectCountButton_Click casts it back to int to
                // index GD.Settings.Lanes.
                defectCountButtons[i].Tag = i;
                defectCountButtons[i].Text = "0";
                // Keeps the button's default font family but sets the size to 11 points.
                defectCountButtons[i].Font = new Font(defectCountButtons[i].Font.FontFamily, 11);
                defectCountButtons[i].Visible = false;
            }
            // Added to the form itself rather than to panel_LaneButtons. RefreshDefectCounters
            // therefore adds nqPresentation.LaneButtonLeftOffset to the lane positions when it
            // places them.
            Controls.AddRange(defectCountButtons);
        }

        /// <summary>
        /// Creates 20 hidden net counter buttons, one for each possible lane, and gives them the
        /// appearance of the current view state. RefreshWorkflowNetCounters later positions them.
        /// </summary>
        private void GenerateWorkflowNetCountersButtons()
        {
            workflowNetCountButtons = new nqIntButton[20];
            for (int i = 0; i < workflowNetCountButtons.Length; ++i)
            {
                workflowNetCountButtons[i] = new nqIntButton();
                // Taken out of the tab order, so keyboard focus does not land on these counters.
                workflowNetCountButtons[i].TabStop = false;

                workflowNetCountButtons[i].FlatStyle = FlatStyle.Flat;
                // These are 70 px wide, against 50 px for the defect counters.
                // RefreshWorkflowNetCounters subtracts this width when it centres each button.
                workflowNetCountButtons[i].Size = new Size(70, 30);
                workflowNetCountButtons[i].Click += WorkflowNetCountButtons_Click;
                workflowNetCountButtons[i].Tag = i;
                workflowNetCountButtons[i].Text = "0";
                workflowNetCountButtons[i].Font = new Font(workflowNetCountButtons[i].Font.FontFamily, 10);
                workflowNetCountButtons[i].Visible = false;
            }
            Controls.AddRange(workflowNetCountButtons);
            // Called once here so the new buttons start in the current view state instead of with
            // default colours.
            ApplyAppearanceWorkflowNetCountersButtons();
        }

        /// <summary>
        /// applies the current appearance settings on the workflowNetCountButtons
        /// </summary>
        private void ApplyAppearanceWorkflowNetCountersButtons()
        {
            // The appearance is looked up with currentWorkflowNetCounterButtonViewState, so the
            // set of known view states decides what can be shown.
            MyFlatButtonAppearance appearance = workflowNetCounterButtonViewStateAppearances[currentWorkflowNetCounterButtonViewState];

            // All 20 buttons get the same look, including hidden ones, so a button made visible
            // later already matches the others.
            for (int i = 0; i < workflowNetCountButtons.Length; ++i)
            {
                workflowNetCountButtons[i].BackColor = appearance.BackColor;
                workflowNetCountButtons[i].FlatAppearance.BorderColor = appearance.BorderColor;
                workflowNetCountButtons[i].FlatAppearance.BorderSize = appearance.BorderSize;
            }
        }
        #region DefectCountButtons

        /// <summary>
        /// React if one of the defect buttons were clicked (lane activated/deactivated).
        /// </summary>
        private void DefectCountButton_Click(object sender, EventArgs e)
        {
            // Called before anything is changed, on every click, including clicks that end up
            // changing nothing.
            RetainLaneState();

            // deactivate inspection if lane change is not allowed TZ container
            if (GD.Production.ZoneProcessing.Enabled)
            {
                // When zone processing is enabled, inspection is switched off before the lane set
                // changes.
                GD.SystemProvider.RaiseDeactivateInspectionEvent(true);
            }

            // The sender is cast to Button to read its Tag, which holds the lane index set in
            // GenerateDefectCountButtons.
            int i = (int)((Button)sender).Tag;
            DefectCountButtonClickAction act = DefectCountButtonClickAction.Nothing;
            // The clicked lane's current state picks the action: an enabled lane is to be turned
            // off, a disabled lane turned on.
            if (GD.Settings.Lanes[i].enabled)
            {
                act = DefectCountButtonClickAction.Deactivate;
            }
            else
            {
                act = DefectCountButtonClickAction.Activate;
            }

            if (act == DefectCountButtonClickAction.Deactivate)
            {
                // Counts the enabled lanes among the first NumberOfLanes. This count is at least 1
                // here, because the clicked lane is enabled.
                int numOfActiveLanes = 0;
                for (int j = 0; j < GD.Settings.NumberOfLanes; j++)
                {
                    if (GD.Settings.Lanes[j].enabled)
                    {
                        ++numOfActiveLanes;
                    }
                }
                // Turning off the last enabled lane is refused. For example, with 3 lanes of which
                // only lane 1 is enabled, a click on lane 1 leaves it enabled and changes nothing.
                if (numOfActiveLanes <= 1)
                {
                    act = DefectCountButtonClickAction.Nothing;
                }
            }

            if (act == DefectCountButtonClickAction.Nothing)
            {
                // do nothing
            }
            else if (act == DefectCountButtonClickAction.Deactivate)
            {
                GD.Settings.Lanes[i].enabled = false;
                // The red image marks a disabled lane; RefreshDefectCounters uses the same pair of
                // images, so a later refresh keeps the look.
                defectCountButtons[i].Image = TubeScan.Properties.Resources.button_50x30red;
            }
            else
            {
                GD.Settings.Lanes[i].enabled = true;
                defectCountButtons[i].Image = TubeScan.Properties.Resources.button_50x30;
            }

            // This is an assignment, not an OR. It is true only when a reference image exists and
            // a lane really changed, so a refused click or a missing reference sets it to false.
            generateInspectionZones = GD.Production.ReferenceImagePresent && (act != DefectCountButtonClickAction.Nothing);

            // Runs on every click, whether a lane changed or not.
            HandleLaneControlsMouseUpEvent();
        }
        #endregion

        #region WorkflowNetCountButtons

        /// <summary>
        /// Handles the Click event of the workflow NetCount buttons.
        /// </summary>
        private void WorkflowNetCountButtons_Click(object sender, EventArgs e)
        {
            // Moves to the next state given by the transitions table, so repeated clicks cycle
            // through the states that table lists. A click on any one button changes the look of
            // all of them.
            currentWorkflowNetCounterButtonViewState = workflowNetCounterButtonViewStateTransitions[currentWorkflowNetCounterButtonViewState];
            ApplyAppearanceWorkflowNetCountersButtons();
        }

        #endregion WorkflowNetCountButtons

        /// <summary>
        /// The images per lane button was clicked, so show the images per lane listbox.
        /// </summary>
        private void butImagesPerLane_Click(object sender, EventArgs e)
        {
            // Setting Text on a ListBox selects the item whose text matches, so the current value
            // is preselected when the list opens.
            lbxImagesPerLane.Text = GD.Settings.ImagesPerLane.ToString();
            lbxImagesPerLane.Visible = true;
        }

        /// <summary>
        /// An images per lane entry has been selected, so set the machine setting.
        /// </summary>
        private void lbxImagesPerLane_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Convert.ToInt32 converts the selected item; a null selection converts to 0, and an
            // item that is not a number throws.
            GD.Settings.ImagesPerLane = Convert.ToInt32(lbxImagesPerLane.SelectedItem);
            lbxImagesPerLane.Visible = false;
            // The button caption is updated to show the value just stored.
            butImagesPerLane.Text = GD.Settings.ImagesPerLane.ToString();
        }

#region Lane dividers

        /// <summary>
        /// Init the lane dividers with equal distance beween the left and right border.
        /// </summary>
        private void InitLaneDividers()
        {
            // If the span between the boundaries is less than 44 px per lane, the boundaries are
            // reset to the full range 0 to 1023. For example, boundaries 100 and 300 with 5 lanes
            // give 200 < 220, so they are reset.
            if (GD.Settings.RightLaneBoundary - GD.Settings.LeftLaneBoundary < GD.Settings.NumberOfLanes * 44)
            {
                GD.Settings.LeftLaneBoundary = 0;
                GD.Settings.RightLaneBoundary = 1023;
            }

            // The lane pitch is computed in double so that rounding errors do not build up from
            // lane to lane. With boundaries 0 and 1023 and 5 lanes, d is 204.6.
            double d = (GD.Settings.RightLaneBoundary - GD.Settings.LeftLaneBoundary) / (double)GD.Settings.NumberOfLanes;
            for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                // Each left edge is truncated to an int separately; with d = 204.6 the edges are
                // 0, 204, 409, 613 and 818.
                GD.Settings.Lanes[i].left_pos = (int)(GD.Settings.LeftLaneBoundary + i * d);
            }
            // The entry just past the last lane serves as that lane's closing edge. It is set
            // GridX before the right boundary, so the last lane ends one grid step early.
            GD.Settings.Lanes[GD.Settings.NumberOfLanes].left_pos = GD.Settings.RightLaneBoundary - GD.Settings.DefectInspectionSetting.GridX;
            // All unused entries up to index 20 are set to 1023, so Lanes must have at least 21
            // entries. Each of these unused lanes then has a width of 0.
            for (int i = GD.Settings.NumberOfLanes + 1; i <= 20; i++)
            {
                GD.Settings.Lanes[i].left_pos = 1023;
            }
            // Passing true also calls RetainLaneState once the new layout has been applied.
            RefreshLaneDividers(true);
        }

        /// <summary>
        /// Refresh the lane dividers to their new values.
        /// </summary>
        private void RefreshLaneDividers(bool doRetainLaneState)
        {
            // this is to refresh PM guards bands view
            GD.Settings.RaiseLanePositionsChangedEvent();

            // Each lane's width is the next lane's left edge minus its own, which reads Lanes[i+1]
            // up to index 20. After InitLaneDividers with right boundary 1023, GridX 8 and 5
            // lanes, lane 4 is 1015 - 818 = 197 wide, and lane 5 is 1023 - 1015 = 8 wide.
            for (int i = 0; i < 20; i++)
            {
                GD.Settings.Lanes[i].width = GD.Settings.Lanes[i + 1].left_pos - GD.Settings.Lanes[i].left_pos;
            }

            // Lane 20 has no next entry to measure against, so its width is set to 0.
            GD.Settings.Lanes[20].width = 0;
            // Centres the 44 px buttons vertically in the panel; for a panel 60 px high, y is 8.
            int y = (panel_LaneButtons.Height - 44) / 2;
            // The left boundary button's left side is placed on LeftLaneBoundary itself.
            butLeftLaneBoundary.Location = new Point(GD.Settings.LeftLaneBoundary, y);
            // Only the inner edges 1 to NumberOfLanes-1 get divider buttons. Each one is shifted
            // left by 22 px so its centre lies on the edge.
            for (int i = 1; i < GD.Settings.NumberOfLanes; i++)
            {
                laneButtons[i - 1].Location = new Point(GD.Settings.Lanes[i].left_pos - 22, y);
                laneButtons[i - 1].Visible = true;
            }
            // Hides the divider buttons for edges beyond the lane count. The loop starts at index
            // NumberOfLanes-1, so it requires NumberOfLanes to be at least 1.
            for (int i = GD.Settings.NumberOfLanes; i < 20; i++)
            {
                laneButtons[i - 1].Visible = false;
            }
            // update right lane boundary line
            butRightLaneBoundary.Location = new Point(GD.Settings.RightLaneBoundary - (butRightLaneBoundary.Width), y);

            // While the mouse is held down, the counters are not moved. needsRefresh marks them so
            // that a later refresh cycle repositions them.
            if (mouseDown == true)
            {
                needsRefresh = true; // cannot reinit touched controls, so flag it for next refresh cycle
            }
            else
            {
                RefreshLaneCounters();
                panel_LaneButtonsExtended.Refresh();
            }

            if (doRetainLaneState)
            {
                RetainLaneState();
            }
        }

        /// <summary>
        /// Refresh both the defect counters and net counters (for the QLink press only).
        /// </summary>
        private void RefreshLaneCounters()
        {            
            RefreshDefectCounters();         
            // The net counters exist only for the QLink press licence; on other presses only the
            // defect counters are placed.
            if (tsProductionLicense.IsQLinkPress)
            {
                RefreshWorkflowNetCounters();
            }
        }

        /// <summary>
        /// Refreshes the defect counters.
        /// </summary>
        private void RefreshDefectCounters()
        {
            int offset = nqPresentation.LaneButtonLeftOffset;
            for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                // Centres the button between the lane's two edges: x = offset + (left + next left
                // - width) / 2. With edges 0 and 204 and a width of 50, this gives offset + 77, so
                // the button's centre falls at offset + 102.
                defectCountButtons[i].Location = new Point(offset + (GD.Settings.Lanes[i].left_pos + GD.Settings.Lanes[i + 1].left_pos - defectCountButtons[i].Width) / 2, DefectCounters_Location_Y);
                defectCountButtons[i].Visible = true;
                // The image shows the lane's enabled state, using the same images as
                // DefectCountButton_Click.
                defectCountButtons[i].Image = GD.Settings.Lanes[i].enabled ? TubeScan.Properties.Resources.button_50x30 : TubeScan.Properties.Resources.button_50x30red;
            }
            // Counters for lanes beyond NumberOfLanes are hidden; they keep their old positions
            // until the lane count grows again.
            for (int i = GD.Settings.NumberOfLanes; i < 20; i++)
            {
                defectCountButtons[i].Visible = false;
            }
        }

        /// <summary>
        /// Refreshes the net counters.
        /// </summary>
        private void RefreshWorkflowNetCounters()
        {
            int offset = nqPresentation.LaneButtonLeftOffset;
            for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
            {
                // Uses the same centring formula as the defect counters, but with a width of 70.
                // With edges 204 and 409, x = offset + (613 - 70) / 2 = offset + 271.
                workflowNetCountButtons[i].Location = new Point(offset + (GD.Settings.Lanes[i].left_pos + GD.Settings.Lanes[i + 1].left_pos - workflowNetCountButtons[i].Width) / 2, WorkflowNetCounters_Location_Y);
                // In a normal run without a debugger attached, the counters are positioned here
                // but stay hidden.
                workflowNetCountButtons[i].Visible = Debugger.IsAttached; // hide order counter by default for now
            }
            for (int i = GD.Settings.NumberOfLanes; i < 20; i++)
            {
                workflowNetCountButtons[i].Visible = false;
            }
        }
        #endregion
    }
}
