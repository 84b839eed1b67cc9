using System;
using System.IO;

using TubeBase.SystemQueues;
using TubeHardware;
using TubeRecorder.DefectFile;
using TubeRollHistory;
using TubeSystem;
using TubeSystem.Objects.Orders;
using TubeSystem.StateManager;
using TubeSystem.StateManager.Production;

namespace TubeBase
{
    public delegate void ErrorDetectedHandler(long aCurrentCameraPosition, long aPosIndex, long aDataLinePrev, int aRegXPrev,
        long aDataLine, int aRegX, int aRegY, double aRegQuality, int aRepeatID, bool aIsSkippable);

    /// <summary>
    /// The state of production with the stripe cameras: the roll and its history, registration,
    /// reference, the signal queues and the defect file being written, the live view, and what
    /// runs (by licence and settings).
    /// </summary>
    public class tsProduction
    {
        /// <summary>
        /// How many signals a queue holds, and how far (lines) a defect of the defect queue may lie
        /// behind the camera.
        /// </summary>
        public const int SignalQueueCapacity = 1024;
        public const long ErrorQueueMaxDistance_lines = 1000000;

        public ProductionState State
        {
            get { return StateManager<ProductionState, IProductionState>.Instance; }
        }

        #region events
        public event Action<string> CurrentlyLoadedJobNameChangedEvent;
        public event Action ReplaceLiveViewByReferenceImageChanged;
        public event Action<int[]> EvtSetSkipStripe;
        public event Action<int> EvtSetSimulationXOffset;
        public event Action<int> EvtSetMissedTriggerAsEmergencyError;
        /// <summary>
        /// Reference present or gone, at which repeat, with which registration quality.
        /// </summary>
        public event Action<bool, ulong, double> ReferenceImageChanged;
        public event Action<bool, ulong> InspectionHasRunOnLastRepeatChanged;
        public event Action<bool> MachineStoppedStateChanged;
        /// <summary>
        /// The first stripe camera's new stripe, for the traversing camera's sync LEDs.
        /// </summary>
        public event Action<IntPtr> NewMasterCameraStripeOnEagleViewEvent;

        /// <summary>
        /// The average repeat height changed.
        /// </summary>
        public event nqToleranceQueue<double, double>.AverageValueHandler EvtAverageValue
        {
            add { averageValueHandlers += value; DynRepeatHeight.EvtAverageValue += value; }
            remove { averageValueHandlers -= value; DynRepeatHeight.EvtAverageValue -= value; }
        }
        private nqToleranceQueue<double, double>.AverageValueHandler averageValueHandlers;

        /// <summary>
        /// A defect was found (a delegate, read and invoked by the inspection).
        /// </summary>
        public ErrorDetectedHandler EvtErrorDetected;
        #endregion

        #region roll, job and history
        public RollTicket CurrentRollTicket = RollTicket.Dummy;
        /// <summary>
        /// The number of the roll in production, from 1; the program counts it on.
        /// </summary>
        public int RollCounter = 1;
        public bool JobIsLoaded;
        private string currentlyLoadedJobName;
        public bool UseRollDefectHistoryShadow;
        /// <summary>
        /// Made on first use (each holds room for the longest roll).
        /// </summary>
        private readonly Lazy<PdfRollDefectHistory>[] rollDefectHistories = { new Lazy<PdfRollDefectHistory>(NewHistory), new Lazy<PdfRollDefectHistory>(NewHistory) };
        private readonly Lazy<PdfRollDefectHistory> copyRollDefectHistory = new Lazy<PdfRollDefectHistory>(NewHistory);
        public readonly WasteOperationControl WasteOperationControl = new WasteOperationControl();

        private static PdfRollDefectHistory NewHistory()
        {
            return new PdfRollDefectHistory(GD.SystemSettings.MaximumNumberOfRepeatsPerRoll, nqSystemConst.MaxNumberOfImagesPerLane, nqSystemConst.MaxNoOfLanesForSIMDAlgorithms);
        }

        public string CurrentlyLoadedJobName
        {
            get { return currentlyLoadedJobName; }
            set
            {
                currentlyLoadedJobName = value;
                JobIsLoaded = value != null;
                CurrentlyLoadedJobNameChangedEvent?.Invoke(value);
            }
        }

        public string CurrentlyLoadedJobNameOrNoName
        {
            get { return currentlyLoadedJobName ?? TubeResources.UserMessages.NO_JOB; }
        }

        /// <summary>
        /// The folder of the loaded job (the jobs folder without one).
        /// </summary>
        public string CurrentJobDirectory
        {
            get { return currentlyLoadedJobName == null ? nqDirectory.pathJobs : Path.Combine(nqDirectory.pathJobs, currentlyLoadedJobName); }
        }

        /// <summary>
        /// The history of the roll in production; the other one (Inactive) holds the roll before.
        /// </summary>
        public PdfRollDefectHistory ActiveRollDefectHistory
        {
            get { return rollDefectHistories[UseRollDefectHistoryShadow ? 1 : 0].Value; }
        }

        public PdfRollDefectHistory InactiveRollDefectHistory
        {
            get { return rollDefectHistories[UseRollDefectHistoryShadow ? 0 : 1].Value; }
        }

        /// <summary>
        /// A copy of a history for a report while the roll goes on.
        /// </summary>
        public PdfRollDefectHistory CopyRollDefectHistory
        {
            get { return copyRollDefectHistory.Value; }
        }

        public PdfRollDefectHistory GetHistory(nqRollHistoryVersion aVersion)
        {
            switch (aVersion)
            {
                case nqRollHistoryVersion.rdvActive: return ActiveRollDefectHistory;
                case nqRollHistoryVersion.rdvInactive: return InactiveRollDefectHistory;
                default: return CopyRollDefectHistory;
            }
        }

        public int RepeatCounterTotal
        {
            get { return ActiveRollDefectHistory.RepeatCounterTotal; }
        }

        /// <summary>
        /// A new roll: the ticket of roll RollCounter with the job's repeat layout, its history emptied.
        /// </summary>
        public void GenerateNewRollTicket()
        {
            CurrentRollTicket = new RollTicket(CurrentlyLoadedJobNameOrNoName, RollCounter, CreateRepeatConfig())
            {
                InspectionMachineSerialNumber = tsProductionLicense.LicenseSystemSN
            };
            ActiveRollDefectHistory.Clear();
            WasteOperationControl.Reset();
        }

        /// <summary>
        /// The current roll gets the repeat layout of the settings as they are now.
        /// </summary>
        public void UpdateRepeatConfig()
        {
            CurrentRollTicket.RepeatConfig = CreateRepeatConfig();
        }

        private static RepeatConfig CreateRepeatConfig()
        {
            tsSettings s = GD.Settings;
            double width_mm = s.StripeWidthTotalNumberOfUsedPixels * s.CameraResolution_mm;
            // The lanes are kept in 1/LaneCoordinateRange of the used stripe width.
            double mmPerLaneUnit = width_mm / tsSettings.LaneCoordinateRange;
            return new RepeatConfig(s.PhysicalRepeatHeight_mm, width_mm, s.CameraResolution_mm,
                s.NumberOfLanes, s.ImagesPerLane, s.RotateLiveImage,
                Array.ConvertAll(s.Lanes, l => new LaneSize(l.left_pos * mmPerLaneUnit, l.width * mmPerLaneUnit)));
        }

        /// <summary>
        /// The roll is done: its ticket gets the time and the repeats and defective repeats of its
        /// history. Production keeps its state, which the program changes on its own.
        /// </summary>
        public void FinishRoll()
        {
            CurrentRollTicket.LocalFinishTime = DateTime.Now;
            CurrentRollTicket.UtcFinishTime = CurrentRollTicket.LocalFinishTime.ToUniversalTime();
            CurrentRollTicket.RepeatCounter = ActiveRollDefectHistory.RepeatCounterTotal;
            CurrentRollTicket.DefectCounter = ActiveRollDefectHistory.DefectiveRepeatCounterTotal;
        }
        #endregion

        #region defect file
        public nqDefectFile defectFileWrite;
        public string defectFileWritePath;
        public string defectFileWriteName;

        /// <summary>
        /// The defect films of the job: a folder below the job's folder, and its full path.
        /// </summary>
        public string DefectFilmRelativeDirectory
        {
            get { return "DefectFilm"; }
        }

        public string DefectFilmAbsoluteDirectory
        {
            get { return Path.Combine(CurrentJobDirectory, DefectFilmRelativeDirectory); }
        }

        /// <summary>
        /// Opens the defect file of the current roll for writing (the one before is closed),
        /// sized for the reference and the lanes as the settings are now.
        /// </summary>
        public nqDefectFile CreateDefectStorageFileWrite()
        {
            DisposeDefectStorageFileWrite();
            defectFileWritePath = DefectFilmAbsoluteDirectory;
            defectFileWriteName = CurrentRollTicket.RollNumber + "_" + DateTime.Now.ToString(nqFile.CasualDateTimeFormat);
            Directory.CreateDirectory(defectFileWritePath);
            defectFileWrite = new nqDefectFile(nqSystemConst.MaxNoOfLanesForSIMDAlgorithms, nqSystemConst.MaxNumberOfImagesPerLane,
                defectFileWritePath, defectFileWriteName, (uint)GD.SystemSettings.MaximumNumberOfRepeatsPerRoll, nqReferenceEntryPixelFormat.refBGRA,
                (uint)GD.Settings.NumberOfLanes, (uint)GD.Settings.StripeWidthTotal, (uint)GD.Settings.MaxCameraRepeatHeight_lines);
            return defectFileWrite;
        }

        public void DisposeDefectStorageFileWrite()
        {
            AuxiliaryFunctions.Termination.SafeDispose(ref defectFileWrite);
        }
        #endregion

        #region signal queues
        public readonly nqRingBufferWithPriority<nqSignalEntry, long> qDefects = NewSignalQueue(on => SetOutput(on, i => i.SetDefectIO(true), i => i.ResetDefectIO(true)));
        public readonly nqRingBufferWithPriority<nqSignalEntry, long> qSlowDown = NewSignalQueue(on => SetOutput(on, i => i.SetSlowDownIO(true), i => i.ResetSlowDownIO(true)));
        public readonly nqRingBufferWithPriority<nqSignalEntry, long> qFinalStop = NewSignalQueue(on => SetOutput(on, i => i.SetFinalStopIO(true), i => i.ResetFinalStopIO(true)));
        public readonly nqErrorQueue qErrorQueue = new nqErrorQueue(SignalQueueCapacity, ErrorQueueMaxDistance_lines);

        private static nqRingBufferWithPriority<nqSignalEntry, long> NewSignalQueue(Action<bool> aOutput)
        {
            return new nqRingBufferWithPriority<nqSignalEntry, long>(SignalQueueCapacity, e => e.SignalPosition, e => e.RepeatID, e => e.IsSkipable, e => e.func, aOutput);
        }

        /// <summary>
        /// A queue's output is a bit of the controller's outputs, changed without waiting; the
        /// camera thread sends them all once a queue reports a change.
        /// </summary>
        private static void SetOutput(bool aOn, Func<I2C, int> aSet, Func<I2C, int> aReset)
        {
            I2C i2c = GD.Vision?.MasterCamera?.I2C;
            if (i2c != null)
                (aOn ? aSet : aReset)(i2c);
        }

        public void I2C_ResetSlowDownIO(bool aWriteDontWait)
        {
            GD.Vision?.MasterCamera?.I2C.ResetSlowDownIO(aWriteDontWait);
        }

        public bool RepeatCounterForDefectAlreadyTrigged;
        public bool RepeatCounterForFinalStopAlreadyTrigged;
        public int DefectRepeatAccumulated;
        #endregion

        /// <summary>
        /// The zones beyond the lanes and their automatic detection (made at the program's start).
        /// </summary>
        public nqZoneProcessing ZoneProcessing;

        #region registration and reference
        public sRegistration RegistrationXY;
        public int LastGoodRegistrationX;
        public double CurrentFineRegistrationPrecision;
        public double CurrentFineRegistrationPrecisionReference;
        public double LastFineRegistrationPrecision;
        public int CameraRepeatY;
        public long LineNumberOfReferenceImage;
        public long RepeatNumberOfReferenceImage;
        public int RepeatNumberOfReferenceImageSinceLastProgramReset;
        public int NumberOfRepeatsSinceLastProgramReset;
        public int NumberOfRepeatsSinceLastMachineStart;
        public int[] HistogramRefXData = new int[0], HistogramRefYData = new int[0];
        public int[] HistogramActXData = new int[0], HistogramActYData = new int[0];
        public int[] HistogramDif2XData = new int[0], HistogramDif2YData = new int[0];

        /// <summary>
        /// The repeat height (lines) as measured from repeat to repeat.
        /// </summary>
        public nqToleranceQueue<double, double> DynRepeatHeight = new nqToleranceQueue<double, double>(DynRepeatHeightLength, DynRepeatHeightTolerance, 0.0);
        public const int DynRepeatHeightLength = 16;
        public const double DynRepeatHeightTolerance = 0.1;

        /// <summary>
        /// The repeat height starts anew from the height the settings give (a new reference), the
        /// histograms of the Y registration with it.
        /// </summary>
        public void CreateDynRegistrationY(int aRepeatHeight_lines)
        {
            var handlers = averageValueHandlers;
            // The Y histograms: the reference's rows, the live ones half a repeat up and down.
            HistogramRefYData = new int[aRepeatHeight_lines];
            HistogramActYData = new int[2 * aRepeatHeight_lines];
            HistogramDif2YData = new int[aRepeatHeight_lines];
            DynRepeatHeight = new nqToleranceQueue<double, double>(DynRepeatHeightLength, DynRepeatHeightTolerance, aRepeatHeight_lines);
            DynRepeatHeight.EvtAverageValue += handlers;
        }

        /// <summary>
        /// The horizontal registration starts anew: no offset, the current as the last good one, the
        /// histograms of the X registration sized for the band and the web movement.
        /// </summary>
        public void CreateDynBestMatchX()
        {
            RegistrationXY.RegX = 0;
            LastGoodRegistrationX = 0;
            // The X histograms: the band's columns, the live ones the web movement to each side.
            int movement = GD.Settings.WebMovementXMax;
            HistogramRefXData = new int[GD.Settings.HistogramW];
            HistogramActXData = new int[GD.Settings.HistogramW + 2 * movement];
            HistogramDif2XData = new int[2 * movement + 1];
        }

        private bool referenceImagePresent;
        public bool ReferenceImagePresent
        {
            get { return referenceImagePresent; }
            set
            {
                referenceImagePresent = value;
                ReferenceImageChanged?.Invoke(value, (ulong)RepeatNumberOfReferenceImage, CurrentFineRegistrationPrecisionReference);
            }
        }

        private bool inspectionHasRunOnLastRepeat;
        public bool InspectionHasRunOnLastRepeat
        {
            get { return inspectionHasRunOnLastRepeat; }
            set
            {
                inspectionHasRunOnLastRepeat = value;
                InspectionHasRunOnLastRepeatChanged?.Invoke(value, (ulong)RepeatCounterTotal);
            }
        }

        /// <summary>
        /// The counters accumulated over the repeats (repeats since the machine start, defect
        /// repeats) start anew; the total count's signals stay given once a roll.
        /// </summary>
        public void ResetAccumulatedValues()
        {
            NumberOfRepeatsSinceLastMachineStart = 0;
            DefectRepeatAccumulated = 0;
        }
        #endregion

        #region stripes and cameras
        public bool CameraInitializedOK;
        public bool SoftwareTriggerForStripeCamerasEnabled;
        public bool UseLocalXML;
        public bool CaptureOnly;
        public bool CaptureOnlyWithoutDisplay;
        public bool LEDSet;
        public bool SyncCorrectionEnabled;
        public bool[] UseWhiteBalanceShadowBuffer = new bool[tsSettings.MaxNumberOfStripeCameras];
        public int[] NumberOfLinesToSkipFromTopDuringCopyStripe = new int[tsSettings.MaxNumberOfStripeCameras];
        public int NumberOfVisibleExtraLinesBeforeAndAfterRepeat = 20;
        public int NumberOfInvisibleExtraLinesBeforeAndAfterRepeat = 20;

        /// <summary>
        /// Each camera's stripe lies its stripe offset (at most the hidden extension of the AOI)
        /// below the top of its image: those lines are skipped when the stripe is copied.
        /// </summary>
        public void UpdateNumberOfLinesToSkipFromTopDuringCopyStripe()
        {
            for (int i = 0; i < NumberOfLinesToSkipFromTopDuringCopyStripe.Length; i++)
                NumberOfLinesToSkipFromTopDuringCopyStripe[i] = AuxiliaryFunctions.AuxMath.LimitValue(GD.Settings.StripeOffsets[i], 0,
                    GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom);
        }

        /// <summary>
        /// The cameras gave their sizes: the repeat height starts from the settings' height, the
        /// stripes' skipped lines follow the offsets.
        /// </summary>
        public void InitAfterCameraInitializiation()
        {
            CreateDynRegistrationY(GD.Settings.CameraRepeatHeightCorrected_lines);
            UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();
        }

        public void RaiseNewMasterCameraStripeOnEagleViewEvent(IntPtr aStripe)
        {
            NewMasterCameraStripeOnEagleViewEvent?.Invoke(aStripe);
        }

        /// <summary>
        /// The camera thread hands each new traversing camera image to the windows attached to it.
        /// </summary>
        public bool RaiseNewTraversingCameraImageEvent = true;

        private int simulationXOffset;
        public int SimulationXOffset
        {
            get { return simulationXOffset; }
            set { simulationXOffset = value; EvtSetSimulationXOffset?.Invoke(value); }
        }

        public void SetSkipStripe(int[] aNumberOfStripes) { EvtSetSkipStripe?.Invoke(aNumberOfStripes); }

        public void SetMissedTriggerAsEmergencyError(int aCount) { EvtSetMissedTriggerAsEmergencyError?.Invoke(aCount); }

        private bool machineStopped = true;
        public bool MachineStopped
        {
            get { return machineStopped; }
            set
            {
                bool changed = machineStopped != value;
                machineStopped = value;
                if (changed)
                    MachineStoppedStateChanged?.Invoke(value);
            }
        }
        #endregion

        #region what runs
        public bool InspectionEnabled;
        public bool PauseNormalDataProcessing;
        public bool NormalDataProcessingPaused;
        public bool WaitForManualDefectConfirmation;
        public bool RewinderIsSynced;
        public bool GotoOSOnExit;
        public bool DeveloperMode;
        public bool ShowDebugButtons;
        public nqVisualDefectEnhancement VisualDefectEnhancement;

        public bool RunFineInspection { get { return tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor; } }
        public bool RunCoarseInspection { get { return !RunFineInspection && tsProductionLicense.LicenseFeatureCoarseInspection; } }
        public bool RunDynamicRollMap { get { return tsProductionLicense.IsDynamicRollmapEnabled; } }
        public bool RunDefectQueue { get { return tsProductionLicense.LicenseFeaturePlacementQueueAndDefectQueueWindow; } }
        public bool AllowDefectQueue { get { return RunDefectQueue && GD.Settings.UseDefectSignalControl; } }
        public bool ShowGraphicalPlacementQueue { get { return RunDefectQueue; } }
        public bool RunWorkflow { get { return GD.StartParams.UseWorkflow; } }
        public bool RunSnapshotRecording { get { return !string.IsNullOrEmpty(GD.SystemSettings.SnapshotRecordingConfiguration.SnapshotDestination); } }
        #endregion

        #region live view
        public bool ShowLiveImages = true;
        public bool ShowDefectImages = true;
        public bool SuppressLiveImageView;
        public bool DisableLiveImageLayout;
        public bool ShowInspectionForegroundMapInsteadOfDefectImageInLiveView;
        public bool ShowLiveImagesInFullHeightDuringProcessStripedImage;
        public bool ShowLiveImagesInFullHeightDuringSpecialProcessBuffer;
        public int NumberOfRepeatsToShowInLiveView = 1;
        /// <summary>
        /// The lines the live view may lag behind the camera and still show its images, for
        /// repeats of aRepeatHeight lines: the shown and the reference repeats, 3 more and 25 lines.
        /// </summary>
        public int LiveViewMaxLineLag(int aRepeatHeight)
        {
            return aRepeatHeight * (NumberOfRepeatsToShowInLiveView + GD.SystemSettings.RepeatsInReferenceImageMinus1 + 3) + 25;
        }
        public double LiveViewZoom = 1.0;
        public double LiveViewZoomCenterX = 0.5;
        public double LiveViewZoomCenterY = 0.5;
        public double MaxLiveImageScreenWidth;
        public double MaxLiveImageScreenHeight;

        private bool replaceLiveViewByReferenceImage;
        public bool ReplaceLiveViewByReferenceImage
        {
            get { return replaceLiveViewByReferenceImage; }
            set { replaceLiveViewByReferenceImage = value; ReplaceLiveViewByReferenceImageChanged?.Invoke(); }
        }
        #endregion
    }
}
