/*
 * Handles each frame from the stripe cameras and each image from the traversing camera, as a
 * subclass of uEyeThreadClass. For stripe frames, it corrects top lines for missed triggers and
 * can fill or draw simulated content, including a simulated LED code. It then either only records
 * and releases the stripes, or stores them in the ring-buffer snapshot, feeds the eagle view and
 * the sync-LED logic, queues an inspection task and processes the defect and final-stop queues.
 * For traversing-camera images, it copies the image into a free buffer, decides whether to take a
 * new reference image, and registers the live image against the reference to correct the trigger
 * offset. Stepper-motor events arrive on other threads and are passed in through volatile flags
 * that the image handler reads once per frame.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Native;
using TubeBase;
using TubeBase.ImageProcessing;
using TubeContracts.Configuration;
using TubeHardware;
using TubeInterop;
using TubeLog;
using TubeSystem;
using nqUtilities = TubeSystem.nqUtilities;

namespace TubeScan
{
  /// <summary>
  /// Stripe-frame and traversing-camera-frame handler. Most of its state lives in the global GD
  /// object, and this class changes it.
  /// </summary>
  internal class uEyeScanThreadClass : uEyeThreadClass
  {
    /// <summary>
    /// Raised only under simulation, when processing the defect or final-stop queue reports that a
    /// signal was set.
    /// </summary>
    public event Action DangerousStopSimulation;
    /// <summary>
    /// LED code drawn into the next simulated stripe. It is 1-based: 0 draws no code, and n encodes
    /// a distance of (n-1) LED resolution steps inside the stripe.
    /// </summary>
    protected int generatedLEDCode;
    /// <summary>
    /// Repeat counter seen the last time a non-zero simulated code was drawn, kept only for the
    /// console difference output.
    /// </summary>
    private int lastDrawLEDCode;
    private long lastSimulatedLEDPosition;
    /// <summary>
    /// Distance in pixels from the stripe's left or right edge where the simulated LED code is
    /// drawn.
    /// </summary>
    private const int simulatedLedCodePadding = 50;
    /// <summary>
    /// Pixel step between simulated LEDs. Its sign is flipped so the code grows toward the centre
    /// of the stripe.
    /// </summary>
    private const int simulatedLedCodeDistance = 15;
    /// <summary>
    /// Consecutive frames whose registration did not pass the quality check. It is reset whenever a
    /// reference image is taken or a registration passes.
    /// </summary>
    private int numberOfRegistrationQualityFails;
    /// <summary>
    /// Captures the synchronization context of the thread that constructs this object, so that Post
    /// runs the update-infos event on that context and not on the camera thread.
    /// </summary>
    private readonly AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
    private bool isSynLedCodeFound;
    /// <summary>
    /// These three flags are set by traversing-camera event handlers on another thread. They are
    /// volatile so the camera thread sees the writes without locking.
    /// </summary>
    private volatile bool stepperMotorStarted;
    private volatile bool stepperMotorStopped;
    private volatile bool traversingCameraForceTakeNewReferenceImage;
    /// <summary>
    /// Sync-LED code read from the last master stripe (0 when none was read). It is stored with
    /// every recorded stripe together with its error flag.
    /// </summary>
    private int syncLedsState;
    private bool syncLedsStateError;
    /// <summary>
    /// These two public flags drive the two-step LED calibration: the off image is taken first, and
    /// its completion sets the on flag.
    /// </summary>
    public bool TakeSyncLedsOffImage;
    public bool TakeSyncLedsOnImage;
    /// <summary>
    /// Averaging-based area detector for the traversing camera. InitializeAveragingTask must
    /// configure it before Run or CheckSimilarity use it.
    /// </summary>
    private readonly AreaDetectAveraging averagingTask = new AreaDetectAveraging();
    /// <summary>
    /// Per-camera array handed to Statistic.NewStripeArrived on every stored frame. Its first two
    /// entries are copied into each inspection task.
    /// </summary>
    private int[] acquiredLines = new int[tsSettings.MaxNumberOfStripeCameras];
    private uEyeScanThreadClass()
    {
    }

    public uEyeScanThreadClass(int aNumberOfStripeCamerasExpected,
      bool aTraversingCameraExpected, bool aUseSimulation, bool aEnableMissingTriggerDetection,
      IStepperMotorConfiguration stepperMotorSettings)
      : base(aNumberOfStripeCamerasExpected, aTraversingCameraExpected, aUseSimulation, aEnableMissingTriggerDetection, stepperMotorSettings)
    {
    }

    /// <summary>
    /// Called on an event timeout. It drops queued defect and final-stop entries, using the
    /// processed line count plus the hold-before-stop distance as the line threshold.
    /// </summary>
    protected override void doEventTimeOut()
    {
      GD.Production.qDefects.ClearOldEntries(GD.Statistic.ProcessedLines + GD.Settings.HoldBeforeStop_lines);
      GD.Production.qFinalStop.ClearOldEntries(GD.Statistic.ProcessedLines + GD.Settings.HoldBeforeStop_lines);
    }
    protected override void doEventUpdateInfos()
    {
      // Posts to the captured context and does not wait. The short sleep then yields the camera
      // thread briefly.
      asyncOp.Post((obj) => GD.SystemProvider.RaiseUpdateInfosEvent(), null);
      Thread.Sleep(2);
    }
    /// <summary>
    /// In simulation with the real traversing camera forced on, this fires the camera only when the
    /// trigger count has just passed a whole multiple of the repeat-to-stripe height ratio.
    /// </summary>
    protected override void triggerTraversingCamera()
    {
      // Example: with a ratio of 4, count 8 gives 2.0 (fraction 0 < 0.25, trigger) and count 9
      // gives 2.25 (fraction 0.25 is not < 0.25, no trigger).
      var targetTriggerForCorrectlyCopiedStripe = TriggersSinceLastMachineStopCounter /
        GD.Settings.CameraRepeatHeightCorrectedVsCameraStripeHeightRatio;
      if (ForceUseRealTraversingCameraDuringSimulation &&
          targetTriggerForCorrectlyCopiedStripe - Math.Floor(targetTriggerForCorrectlyCopiedStripe) <
          1 / GD.Settings.CameraRepeatHeightCorrectedVsCameraStripeHeightRatio)
        TraversingCameraForceTrigger.Set();
    }

    private long DistanceFromLastLEDPosition
    {
      // Lines of camera 0 accumulated since lastSimulatedLEDPosition.
      get { return GD.Statistic.AccumulatedLines0 - lastSimulatedLEDPosition; }
    }

    /// <summary>
    /// Sets up the averaging detector from the traversing-camera stabilization settings. Without a
    /// traversing camera it does nothing, and averagingTask stays uninitialized.
    /// </summary>
    public void InitializeAveragingTask()
    {
      if (TraversingCameraExpected == false)
        return;

      var traversingCameraConfiguration = GD.Settings.mSystemSettings.TraversingCameraConfiguration;
      var stabilization = traversingCameraConfiguration.CameraImage.Stabilization;
      int imageWidth = traversingCameraConfiguration.CameraImage.ImageWidth;
      int half = imageWidth >> 1;
      Size gridElementSize = new Size(stabilization.AveragingGridElementWidth, stabilization.AveragingGridElementHeight);

      int left, right;
      var skipMargin = stabilization.SkipMargin;
      // The search area is set as pixel distances left and right of the image midpoint. These are
      // turned into absolute columns and then into left and right margins for the averaging grid.
      int leftCoord = LeftMidDistToCoordinate(stabilization.SearchAreaParameters.LeftFromMidpointPx, half);
      int rightCoord = RightMidDistToCoordinate(stabilization.SearchAreaParameters.RightFromMidpointPx, half);
      CoordinatesToMarginsX(leftCoord, rightCoord, gridElementSize, imageWidth, out left, out right);
      // The horizontal margins come from the search area, while the top and bottom margins come
      // straight from SkipMargin.
      averagingTask.Initialize(left, skipMargin.Top, right, skipMargin.Bottom, gridElementSize, traversingCameraConfiguration.CameraImage.ImageWidth, traversingCameraConfiguration.CameraImage.ImageHeight, false);
    }

    /// <summary>
    /// Turns an absolute column range into left and right margins. Any range that is invalid falls
    /// back to a centred window one grid element wide.
    /// </summary>
    private static void CoordinatesToMarginsX(int left, int right, Size gridElementSize, int imageWidth, out int marginLeft, out int marginRight)
    {
      // Half the grid element width, rounded up, so that an odd width still centres correctly.
      int gridWidthHalf = (gridElementSize.Width + 1) >> 1;
      int imageWidthHalf = imageWidth >> 1;
      int divisions = imageWidth / gridElementSize.Width;
      int extent = right - left;
      // Rejects ranges that start negative, end before column 20, reach the right edge, are
      // narrower than one grid element, or leave less than one grid element of image outside them.
      if (left < 0 || right < 20
        || left >= imageWidth - gridElementSize.Width || right >= imageWidth
        || extent < gridElementSize.Width || extent > imageWidth - gridElementSize.Width)
      {
        // Example: width 1280 and grid width 64 give 640 - 32 = 608 on both sides, which leaves
        // the middle 64 columns.
        marginLeft = marginRight = imageWidthHalf - gridWidthHalf;
        return;
      }

      // Example: left 400 and right 900 in a 1280-wide image give margins of 400 and 380.
      marginLeft = left;
      marginRight = imageWidth - right;
    }

    private static int LeftMidDistToCoordinate(int midLeftPx, int imageWidthHalf)
    {
      return imageWidthHalf - midLeftPx;
    }

    private static int RightMidDistToCoordinate(int midRightPx, int imageWidthHalf)
    {
      return imageWidthHalf + midRightPx;
    }

    /// <summary>
    /// Per-frame entry for the stripe cameras. The order is: top-line correction, emergency fill,
    /// LED simulation, mirror simulation, then either capture-only recording or full processing.
    /// </summary>
    protected override void doEventCameraFrame(IntPtr[] aLastStripes, int[] aTopLines, int[] aMissedTriggers, long aHardwareTimestamp, bool aEmergencyError)
    {
      int maxMissedTriggers = 0;
      for (var i = 0; i < NumberOfStripeCamerasExpected; ++i)
      {
        // Tracks the largest missed-trigger count of all expected cameras. This becomes the lock
        // length for the inspection task.
        if (maxMissedTriggers < aMissedTriggers[i])
          maxMissedTriggers = aMissedTriggers[i];

        //Note: The top lines do not have a unique top line for each camera, they are all shared
        aTopLines[i] = (int)stripedBitmapRingBufferSnapshot.ApplyOffset((long)aTopLines[i], (long)(GD.Settings.CameraStripeHeight_lines * aMissedTriggers[i]));
      }
      // Example: 2 missed triggers with 128-line stripes give 256 correction lines.
      maxMissedTriggers *= GD.Settings.CameraStripeHeight_lines;

      isSynLedCodeFound = false;
      // While emergency defects are pending, every stripe in the frame is filled. The counter is
      // decremented once per stripe, so it can drop below zero within one frame.
      if (mEmergencyGenerateDefects > 0)
      {
        foreach (IntPtr aPtr in aLastStripes)
        {
          nqImaging.FillStripe(aPtr, GD.Settings.StripeWidthPerCamera, 1, GD.Settings.CameraStripeHeight_lines + 1);
          mEmergencyGenerateDefects--;
        }
      }
      if (GD.StartParams.TcLedSimulationLeft || GD.StartParams.TcLedSimulationRight)
      {
        // The simulated code sits 50 px from the chosen edge and steps 15 px inward: a negative
        // step from the left edge, a positive step from the right edge.
        int ledPosition = GD.StartParams.TcLedSimulationLeft ? simulatedLedCodePadding : GD.Settings.StripeWidthPerCamera - simulatedLedCodePadding;
        int ledPositionShift = GD.StartParams.TcLedSimulationLeft ? -simulatedLedCodeDistance : simulatedLedCodeDistance;
        var lastStripe0 = aLastStripes[0];
        if (LocateLedsInCalibrationMode)
        {
          // In calibration mode, all four LEDs are drawn lit, for the LEDs-on reference image.
          nqFastMemoryDraw.Draw4LEDOnOff(lastStripe0, GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines, ledPosition, ledPositionShift, true, true, true, true);
        }
        else
        {
          // Draws the code computed on the previous frame. The block below then computes the code
          // for the next frame.
          nqFastMemoryDraw.DrawLEDCode(lastStripe0, GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines, ledPosition, ledPositionShift, generatedLEDCode);

          if (generatedLEDCode > 0)
          {
            int currentDrawLEDCode = GD.Production.RepeatCounterTotal;
            Console.WriteLine(string.Format("currentDrawLEDCode={0}, lastDrawLEDCode={1}, Difference={2}",
              currentDrawLEDCode, lastDrawLEDCode, lastDrawLEDCode - currentDrawLEDCode));

            lastDrawLEDCode = currentDrawLEDCode;
          }

          // Traversing-camera image spacing in stripe-camera lines. The calculation below checks
          // whether the cylinder trigger line falls inside the current stripe's window of lines,
          // taken modulo that spacing.
          double lineFrequency = GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesDouble;
          // Trigger offset converted from millimetres to stripe-camera lines, scaled by the static
          // stripe correction factor.
          int cylinderLineTrigger = (int)Math.Round(GetTriggerOffset_mm() /
            GD.Settings.CameraResolution_mm * GD.Settings.StripeCamera_StaticStripeCorrectionFactor);
          long pseudoStripe = (int)(GD.Statistic.AccumulatedLines0 / lineFrequency);

          // offChip is the line position of the stripe start inside the current period. periodLine
          // is where the stripe end falls, wrapped into the period.
          int offChip = (int)(GD.Statistic.AccumulatedLines0 - pseudoStripe * lineFrequency);
          int stripeHeight = GD.Settings.CameraStripeHeight_lines;
          int detChip = offChip / stripeHeight,
              deltaLine = (int)((offChip + stripeHeight) / lineFrequency),
              periodLine = (int)(offChip + stripeHeight - deltaLine * lineFrequency);
          // Example with spacing 1000 and 128-line stripes: a stripe start at 2300 gives offChip
          // 300 and periodLine 428 (too-close case for triggers in 300..427). A start at 2950
          // gives offChip 950 and periodLine 78 (far-apart case, wrapping).
          bool isFarApart = offChip > periodLine && (cylinderLineTrigger < periodLine || cylinderLineTrigger >= offChip);
          bool isTooClose = offChip < periodLine && cylinderLineTrigger >= offChip && cylinderLineTrigger < periodLine;
          if (isTooClose || isFarApart)
          {
            int cylinderLineInStripe;
            if (isTooClose)
            {
              cylinderLineInStripe = cylinderLineTrigger - offChip;
            }
            else if (cylinderLineTrigger >= offChip)
            {
              cylinderLineInStripe = cylinderLineTrigger - offChip;
            }
            else
            {
              // Wrapped case: the trigger lies in the next period, so the distance to the period
              // end is added. Example: offChip 950 and trigger 30 give 30 + (1000 - 1 - 950) = 79.
              cylinderLineInStripe = (int)(cylinderLineTrigger + (lineFrequency - 1.0 - offChip));
            }
            // A line inside the stripe must be below the stripe height. Otherwise the frame
            // handler throws.
            if (cylinderLineInStripe >= stripeHeight)
            {
              throw new InvalidOperationException(string.Format("cylinderLineInStripe = {0}, cylinderLineInStripe>={1}", cylinderLineInStripe, stripeHeight));
            }
            // Console output of the absolute line where the simulated trigger falls.
            Console.WriteLine(pseudoStripe * GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded +
              detChip * stripeHeight + cylinderLineInStripe);
            double length = cylinderLineInStripe * GD.Settings.CameraResolution_mm;
            // Example: 50 lines at 0.1 mm is 5 mm; with 0.5 mm LED resolution and factor 1 that
            // gives 10, and the increment makes the code 11.
            generatedLEDCode = (int)(length / GD.SystemSettings.TraversingCameraSyncLedsResolution_mm / GD.Settings.StripeCamera_StaticStripeCorrectionFactor);
            generatedLEDCode++;
          }
          else
          {
            generatedLEDCode = 0;
          }
        }
      }
      if (GD.StartParams.UseSimulation)
      {
        // Simulated images can be mirrored to match the configured orientation. SimulateMirror
        // throws if neither flag is set, so this check guards it.
        if (GD.Settings.MirrorLeftRight || GD.Settings.MirrorUpDown)
        {
          SimulateMirror(aLastStripes, GD.Settings.MirrorLeftRight, GD.Settings.MirrorUpDown,
            GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines);
        }
      }

      // With capture only, stripes are released without being stored or shown; recording still
      // gets the pointers before they are released.
      if (GD.Production.CaptureOnlyWithoutDisplay)
      {
        RecordStripes(aLastStripes);
        UnlockAllBuffers(aLastStripes);
      }
      else
      {
        ProcessCameraStripes(aLastStripes, aTopLines, aMissedTriggers, aHardwareTimestamp, maxMissedTriggers, aEmergencyError);
      }
    }

    /// <summary>
    /// Records only while the stream writer is recording, together with the current accumulated
    /// line count and the last sync-LED state and its error flag.
    /// </summary>
    private void RecordStripes(IntPtr[] aLastStripes)
    {
      if (GD.CameraStreamWriter.IsRecordingOn)
      {
        GD.CameraStreamWriter.Record(
          aLastStripes,
          GD.Settings.CameraStripeHeight_lines,
          GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe,
          GD.Statistic.AccumulatedLines0,
          syncLedsState,
          syncLedsStateError);
      }
    }

    public override void doSynchroniseStatisticCounters()
    {
      GD.Statistic.SynchroniseStatisticCounters(NumberOfStripeCamerasExpected);
    }

    /// <summary>
    /// Mirrors every stripe in place.
    /// </summary>
    private static void SimulateMirror(IntPtr[] aLastStripes, bool aHMirror, bool aVMirror, int aWidth, int aHeight)
    {
      foreach (var ptr in aLastStripes)
        SimulateMirror(ptr, aHMirror, aVMirror, aWidth, aHeight);
    }

    /// <summary>
    /// Mirrors one stripe of 32-bit pixels in place by swapping pairs, so only half of the pixels
    /// are visited. src walks forward from the first pixel, and trg starts at the mirrored partner.
    /// </summary>
    private static unsafe void SimulateMirror(IntPtr aStripe, bool aHMirror,
      bool aVMirror, int aWidth, int aHeight)
    {
      void* ptr = aStripe.ToPointer();
      uint* trg, src = (uint*) ptr;
      trg = src;

      long aWidthHalf = aWidth / 2;
      long aHeightHalf = aHeight / 2;
      int nCols=0, nRows=0;

      long srcColOffset = 1;
      long srcJumpAtColEnd = aWidth / 2;

      long trgColOffset = 0;
      long trgJumpAtColEnd = 0;
      // Horizontal only: each row's left half is swapped with its reversed right half. trg jumps
      // 3*half from the last pair of one row to the last pixel of the next row.
      if (aHMirror && !aVMirror)
      {
        nCols = (int)aWidthHalf;    // only do half
        nRows = aHeight;

        srcJumpAtColEnd = aWidthHalf;

        trgColOffset = -1;
        // Example, width 8: trg starts at 7 and ends at 3 after four steps, then jumps 12 to 15,
        // the last pixel of row 1.
        trgJumpAtColEnd = 3*aWidthHalf;
        trg += aWidth - 1;
      }
      else if (!aHMirror & aVMirror)
      {
        // Vertical only: the top half of the rows is swapped with the bottom half. trg walks each
        // row forward, then jumps back two rows to the start of the row above.
        nCols = aWidth;
        nRows = (int)aHeightHalf;   // only do half;

        srcJumpAtColEnd = 0;

        trgColOffset = 1;
        trgJumpAtColEnd = -2*aWidth;
        trg += (aHeight-1) * aWidth;
      }

      else if (aHMirror & aVMirror)
      {
        // Both flags set: rotation by 180 degrees. src walks forward over the top half of the rows
        // while trg walks backward from the very last pixel, with no row jumps.
        nCols = aWidth;
        nRows = (int)aHeightHalf;   // only do half;

        srcJumpAtColEnd = 0;

        trgColOffset = -1;
        trgJumpAtColEnd = 0;
        trg += (aHeight-1) * aWidth + (aWidth-1);
      }
      else
      {
        throw new ArgumentException("Either aVMirror or aHMirror must be true!");
      }
 

      for (int y=0; y< nRows; ++y)
      {
        for (int x = 0; x < nCols; ++x)
        {
          // Swaps one pixel pair and then advances both pointers.
          uint temp = *trg;
          *trg = *src;
          *src = temp;
          src = src + srcColOffset;
          trg = trg + trgColOffset;
        }
        src = src + srcJumpAtColEnd;
        trg = trg + trgJumpAtColEnd;
      }
    }

    protected override double GetCurrentSpeed_m_per_sec()
    {
      return GD.Statistic.HardwareBasedShortAverageMachineSpeed_m_per_sec;
    }

    protected override double GetMinSpeedMissedTriggerDetect_m_per_sec()
    {
      // Speed below which missed-trigger detection is off. It is 0 in simulation and 60/(6*12) ≈
      // 0.833 m/s otherwise.
      return GD.StartParams.UseSimulation ? 0.0d : 60.0d / (6 * 12);
    }

    /// <summary>
    /// Subscribes to the traversing-camera events when its thread starts. The finished handler
    /// removes the same three handlers.
    /// </summary>
    protected override void doEventTraversingCameraThreadInitialized()
    {
      GD.SystemProvider.TraversingCamera.StepperMotorStarted += TraversingCamera_StepperMotorStarted;
      GD.SystemProvider.TraversingCamera.StepperMotorStopped += TraversingCamera_StepperMotorStopped;
      GD.SystemProvider.TraversingCamera.ForceTakeNewReferenceImage += TraversingCamera_ForceTakeNewReferenceImage;
    }

    protected override void doEventTraversingCameraThreadFinished()
    {
      GD.SystemProvider.TraversingCamera.StepperMotorStarted -= TraversingCamera_StepperMotorStarted;
      GD.SystemProvider.TraversingCamera.StepperMotorStopped -= TraversingCamera_StepperMotorStopped;
      GD.SystemProvider.TraversingCamera.ForceTakeNewReferenceImage -= TraversingCamera_ForceTakeNewReferenceImage;
    }

    private void TraversingCamera_StepperMotorStopped(double currentPositionInMm)
    {
      stepperMotorStopped = true;
    }

    private void TraversingCamera_StepperMotorStarted(double targetPositionInMm)
    {
      stepperMotorStarted = true;
    }

    private void TraversingCamera_ForceTakeNewReferenceImage()
    {
      traversingCameraForceTakeNewReferenceImage = true;
    }

    /// <summary>
    /// Per-image entry for the traversing camera. It copies the image into the first buffer after
    /// the last used one whose write lock is free at once, then runs reference and registration
    /// logic on that buffer.
    /// </summary>
    protected override void doEventTraversingCameraFrame(IntPtr lastImage)
    {
      // Reads the volatile motor flags once, so the whole frame works with one consistent view of
      // the motor state.
      bool _stepperMotorStopped = stepperMotorStopped;
      bool _stepperMotorStarted = stepperMotorStarted;
     
      GD.TCProduction.IncrementNumberOfImages();
      int i = 0;
      bool continueLoop = false;
      // The search starts one past the last used buffer and wraps. A successful write lock ends
      // the loop.
      int currentImageIndex = (lastTraversingCameraImageIndex + 1) % GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera;
      while (continueLoop == false && i < GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera)
      {
        // A zero timeout means a buffer held by a reader is skipped rather than waited on.
        continueLoop = GD.Memory.TraversingCameraImageReaderWriterLockSlims[currentImageIndex].TryEnterWriteLock(0);
        if (continueLoop == true)
        {
          try
          {
            GD.Memory.TraversingCameraImages[currentImageIndex].FromIntPtr(lastImage);
          }
          finally
          {
            GD.Memory.TraversingCameraImageReaderWriterLockSlims[currentImageIndex].ExitWriteLock();
          }

          var width = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth;
          var height = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight;

          // A reference is due after a forced request while the motor has not started, or after a
          // start that was followed by a stop.
          bool takeReferenceImageTlStart = traversingCameraForceTakeNewReferenceImage && _stepperMotorStarted == false ||
            _stepperMotorStarted && _stepperMotorStopped;
          // The motor has started and not yet stopped, so it is still moving. During this time no
          // reference is taken and stabilization is off.
          bool takeReferenceImageTlEnd = _stepperMotorStarted && _stepperMotorStopped == false;
          // The force request is consumed here, whether or not it leads to a reference image.
          traversingCameraForceTakeNewReferenceImage = false;

          bool takeReferenceImage = GD.TCProduction.TakeReferenceImage || takeReferenceImageTlStart && takeReferenceImageTlEnd == false;
          bool imageStabilizationEnabled = GD.TCProduction.ImageStabilizationEnabled && takeReferenceImageTlEnd == false;

          var imageReaderWriterLockSlim = GD.Memory.TraversingCameraImageReaderWriterLockSlims[currentImageIndex];

          var buffer = GD.Memory.TraversingCameraImages[currentImageIndex];

          var stabilization = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization;

          bool allowDynArea = stabilization.AllowDynamicCalculationOfYRegistrationZone;
          bool useAveragingOffsetApproach = stabilization.DynamicXOffsetCalculationMethodAveragingEnabled;

          double minQuality = stabilization.MinRegistrationQuality;

          // Without the averaging approach, the skip margins are derived from the midpoint
          // distances. A negative margin is clamped to 0, and the distance is reset to half the
          // image width.
          if (allowDynArea && takeReferenceImage && useAveragingOffsetApproach == false)
          {
            var halfImage = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth >> 1;
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Left = halfImage
              - GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SearchAreaParameters.LeftFromMidpointPx;
            GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Right = halfImage
              - GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SearchAreaParameters.RightFromMidpointPx;

            if (GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Left < 0)
            {
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Left = 0;
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SearchAreaParameters.LeftFromMidpointPx = halfImage;
            }
            if (GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Right < 0)
            {
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Right = 0;
              GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SearchAreaParameters.RightFromMidpointPx = halfImage;
            }
          }
          // Recomputes the registration area from the new reference image. Only a read lock taken
          // without waiting allows this; otherwise the step is skipped for this frame.
          if (allowDynArea && takeReferenceImage)
          {
            bool successful = false;

            try
            {
              if (imageReaderWriterLockSlim.TryEnterReadLock(0))
              {
                successful = true;

                var refBuffer = buffer;
                refBuffer.ColumnsInUse = refBuffer.Width;
                refBuffer.RowsInUse = refBuffer.Height;

                int originalFirstDynamicColumn;
                // Averaging approach: the columns are centred on the best-matching area. Example:
                // midX 600 with 200 columns gives a first column of 500, never below 0.
                if (useAveragingOffsetApproach)
                {
                  averagingTask.DoOptimizeXPosition = stabilization.AveragingOptimizeXPosition;
                  averagingTask.AllowedQualityLossPercentage = stabilization.AveragingOptimizeXPositionMaximumAllowedQualityLossPercentage;

                  refBuffer.Lock();
                  averagingTask.Run(refBuffer.MemoryPtr, IntPtr.Zero, refBuffer.Stride, refBuffer.Width, refBuffer.Height);
                  refBuffer.Unlock();

                  originalFirstDynamicColumn = Math.Max(0, averagingTask.Result.BestMatchingArea.MidX() - stabilization.NumberOfColumns / 2);
                }
                else
                {
                  var leftMargin = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Left;
                  var rightMargin = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Right;
                  var upperMargin = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Top;
                  var lowerMargin = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.SkipMargin.Bottom;

                  nqEdgeMathTemplate.Instance.SetParams(width, height, 256, leftMargin, upperMargin,
                    rightMargin, lowerMargin, 0.25, 0.75);

                  double spread;
                  int jitter;
                  // Edge approach: the SSE2 edge computation over the margins yields the first
                  // dynamic column directly.
                  nqEdgeMath.MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(refBuffer, nqEdgeMathTemplate.Instance.MorphBuffers,
                      nqEdgeMathTemplate.Instance.ChannelBuffers,
                      nqEdgeMathTemplate.Instance.TempBuffer, 256, leftMargin, rightMargin, upperMargin, lowerMargin, out spread,
                      nqEdgeMathTemplate.Instance.Ysums,
                      nqEdgeMathTemplate.Instance.Xsums, nqEdgeMathTemplate.Instance.Lookup, nqEdgeMathTemplate.Instance.Weight_x,
                      nqEdgeMathTemplate.Instance.Weight_y, out originalFirstDynamicColumn, out jitter);
                }
                // Stores the new first column and tells listeners that the registration area
                // changed.
                GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstDynamicColumn = originalFirstDynamicColumn;

                GD.SystemProvider.TraversingCamera.RaiseRegistrationAreaChangedEvent(GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.RegistrationArea);
              }
            }
            finally
            {
              if (successful)
              {
                imageReaderWriterLockSlim.ExitReadLock();
              }
            }
          }
          int firstColumn = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.FirstColumn;
          int numberOfColumns = GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns;

          // Builds the partial line averages of the live image, and of the reference image when
          // one is being taken. It reports whether the copy ran and where the registration columns
          // start.
          bool copyExecuted = nqTraversingCameraCode.Instance.ComputeTraversingCameraImages(imageReaderWriterLockSlim, 
            buffer, width, stabilization.SearchWindowHeight, stabilization.ReferencePatternHeight,
            ref GD.TCProduction.ReferenceImagePartialLineAverage_Length, firstColumn, numberOfColumns,
            ref GD.TCProduction.LiveImagePartialLineAverage,
            imageStabilizationEnabled,
            takeReferenceImage,
            ref GD.TCProduction.ReferenceImagePartialLineAverage,
            ref GD.TCProduction.LiveImagePartialLineAverage_Length,
            out int xRegistrationStart);
          // int.MinValue tells event listeners that no registration line was found.
          int desiredLineNumberInLiveImage = int.MinValue;
          if (copyExecuted == true)
          {
            // A stop that has been seen and processed clears both motor flags, so one start/stop
            // pair leads to only one reference image.
            if (_stepperMotorStopped)
            {
              stepperMotorStopped = false;
              stepperMotorStarted = false;
            }
            if (takeReferenceImage)
            {
              if (nqLog.LogTraceDebugs)
              {
                if (GD.Settings.GenerateDebugImages && nqLog.LogTraceDebugs)
                {
                  var fileName = nqFile.TraverseCameraReferenceImageFileName;
                  nqUtilities.SaveBufferCR(buffer, nqDirectory.pathDebug, fileName, buffer.Width, buffer.Height);
                }
                {
                  var fileName = nqFile.TraverseCameraReferenceComputationFileName;
                  nqUtilities.SaveInt32Array(GD.TCProduction.ReferenceImagePartialLineAverage,
                    nqDirectory.pathDebug, fileName, xRegistrationStart,
                    GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.ReferencePatternHeight);
                }
              }
              // The shared reference copy is updated under its lock, because other threads read
              // it.
              lock (GD.Memory.TraversingCameraReferenceImageLock)
              {
                GD.Memory.TraversingCameraReferenceImage.CopyContent(buffer);
              }

              // A new reference image resets the statistics and the fail counter, and clears the
              // request.
              GD.TCProduction.ResetImageStatistic();
              numberOfRegistrationQualityFails = 0;
              GD.TCProduction.TakeReferenceImage = false;
              GD.TCProduction.NumberOfReferenceImagesTakenSinceLastProgramReset++;
            }
            // Registration runs only with stabilization on and the motor not moving.
            if (GD.TCProduction.ImageStabilizationEnabled && takeReferenceImageTlEnd == false)
            {
              if (GD.Settings.GenerateDebugImages && nqLog.LogTraceDebugs)
              {
                var fileName = nqFile.TraverseCameraLiveImageFileName;
                buffer.ColumnsInUse = buffer.Width;
                buffer.RowsInUse = buffer.Height;
                nqUtilities.SaveBuffer(buffer, nqDirectory.pathDebug, fileName);
              }

              bool toleranceExceeded = false;

              bool approachSucceeded = false;
              // With the averaging approach on a live image, similarity to the reference decides
              // whether the registration is accepted.
              if (takeReferenceImage == false && allowDynArea && useAveragingOffsetApproach)
              {
                bool successful = false;
                try
                {
                  if (imageReaderWriterLockSlim.TryEnterReadLock(0))
                  {
                    successful = true;
                    var bufferArea = buffer;
                    bufferArea.Lock();
                    double similarity = averagingTask.CheckSimilarity(bufferArea.MemoryPtr, bufferArea.Stride, bufferArea.Width, bufferArea.Height, stabilization.ReferencePatternHeight);
                    // A NaN similarity counts as success without a correction, so it is not
                    // counted as a fail either.
                    if (double.IsNaN(similarity))
                    {
                      toleranceExceeded = false;
                      approachSucceeded = true;
                    }
                    else
                    {
                      toleranceExceeded = similarity >= stabilization.AveragingSimilarityThreshold;
                    }
                    bufferArea.Unlock();
                  }
                }
                finally 
                {
                  if (successful)
                  {
                    imageReaderWriterLockSlim.ExitReadLock();
                  }
                }
              }

              // The Y registration is always computed. Its quality is the deciding test when the
              // averaging approach is not in use.
              double registration_quality = nqTraversingCameraCode.Instance.ComputeTraversingCameraRegistration(
                  GD.TCProduction.ReferenceImagePartialLineAverage, GD.TCProduction.LiveImagePartialLineAverage,
                  stabilization.ReferencePatternHeight, stabilization.SearchWindowHeight, out int registrationY);
              if (useAveragingOffsetApproach == false || allowDynArea == false)
              {
                toleranceExceeded = registration_quality >= minQuality;
              }
              GD.TCProduction.ImageStabilizationRegistrationY = registrationY;
              GD.TCProduction.ImageStabilizationRegistrationQuality = registration_quality;
              nqLog.LogTraceInfo("TraversingCamera: registration Y = {0}", registrationY);
              nqLog.LogTraceInfo("TraversingCamera: registration quality = {0}", registration_quality);

              if (toleranceExceeded)
              {
                // Sign of the correction: ^ binds before ?:, so differing orientation and mirror
                // flags give +1 and equal flags give -1.
                int upDown = GD.Settings.WebViewingSetting.TraversingCameraOppositeYOrientations
                  ^ GD.Settings.WebViewingSetting.TraversingCameraMirrorUpDown ? 1 : -1;
                // Shifts the trigger offset by the registration Y converted to millimetres, so
                // that following images line up with the reference.
                ChangeTriggerOffset_mm(upDown * registrationY *
                  GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Resolution_mm,
                  GD.Settings.TraversingCamera_DistanceBetweenImages_mm,
                  GD.Settings.TraversingCamera_IsHardwareFullResolutionMode,
                  GD.SystemSettings.TraversingCamera_EncoderResolution_mm);

                desiredLineNumberInLiveImage = registrationY;

                // Moves the reference pattern to the matched position in the live averages, so the
                // reference follows the live image. The offset is in bytes, at 4 bytes per value.
                MSVCRT.MemCpy(GD.TCProduction.ReferenceImagePartialLineAverage,
                  GD.TCProduction.LiveImagePartialLineAverage + (xRegistrationStart + registrationY) * 4,
                  4UL * (ulong)GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.ReferencePatternHeight);
                numberOfRegistrationQualityFails = 0;
              }
              else
              {
                // Only failures of a real registration are counted. After the configured number in
                // a row, a new reference image is requested.
                if (approachSucceeded == false)
                {
                  numberOfRegistrationQualityFails++;
                  if (numberOfRegistrationQualityFails >=
                      GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfRegistrationQualityFailsBeforeTakingANewReferenceImage)
                  {
                    GD.TCProduction.TakeReferenceImage = true;
                  }
                }
              }
            }
          }
          else
          {
            nqLog.LogTraceWarning("Traversing camera image with index {0} can't belocked and processed inside TraversingCameraWindowWPF.RegisterTraversingCameraImage",
              currentImageIndex);
          }
          // The next image starts its buffer search after this one.
          lastTraversingCameraImageIndex = currentImageIndex;

          if (GD.Production.RaiseNewTraversingCameraImageEvent)
          {
            _TraversingCameraNewImageEvent?.Invoke(currentImageIndex, desiredLineNumberInLiveImage);
          }
        }
        else
        {
          i++;
          currentImageIndex = (currentImageIndex + 1) % GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera;
        }
      }
      // i reaches the buffer count only when no buffer could be locked, and then the image is
      // dropped.
      if (i == GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera)
      {
        nqLog.LogWarning("uEyeThread.TraversingCameraThreadMain: Could not find a free buffer in GD.Memory.TraversingCameraImages.");
      }
    }

    /// <summary>
    /// Full stripe path. Stripes are stored, shown and recorded before UnlockAllBuffers releases
    /// the camera pointers, so these steps must stay before the unlock.
    /// </summary>
    private void ProcessCameraStripes(IntPtr[] aLastStripes, int[] aTopLines,
      int[] aMissedTriggers, long aHardwareTimestamp, int aMaxStripeCorrectionLines, bool aEmergencyError)
    {
      StoreStripes(stripedBitmapRingBufferSnapshot, aTopLines, aLastStripes);

      if(TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
        ProcessSingleStripeOnEagleView(aLastStripes, aTopLines);

      RecordStripes(aLastStripes);
      UnlockAllBuffers(aLastStripes);

      // In capture-only mode, stripes are stored and shown but not inspected, and the queues are
      // not processed.
      if (GD.Production.CaptureOnly == false)
      {
        GD.Statistic.NewStripeArrived(aMissedTriggers, (ulong)aHardwareTimestamp,
          acquiredLines, NumberOfStripeCamerasExpected);

        if (aMaxStripeCorrectionLines > 0)
          nqLog.LogWarning("Lock area at AccumulatedLines {0} for missing trigger for {1} lines.", GD.Statistic.AccumulatedLines, aMaxStripeCorrectionLines);

        var tasks = SequentialTasks.ConcurrentTasks;
        // The inspection task takes the first two cameras' acquired lines, accumulated lines and
        // missed-trigger corrections, with the correction converted to lines.
        tasks.Add(new NormalInspectionTask
                    {
                      AcquiredLines = new[]{acquiredLines[0], acquiredLines[1]},
                      AccumulatedLines = new[] {GD.Statistic.AccumulatedLines[0], GD.Statistic.AccumulatedLines[1] },
                      MaxCorrectionLines = aMaxStripeCorrectionLines,
                      MasterCorrectionLines = new[] {aMissedTriggers[0] * GD.Settings.CameraStripeHeight_lines, aMissedTriggers[1] * GD.Settings.CameraStripeHeight_lines},
                      EmergencyError = aEmergencyError,
                    });

        bool isSetSignal;
        bool isDefectsQueueProcessed = ProcessDefectsQueue(out isSetSignal);

        bool isSlowDownQueueProcessed = ProcessSlowDownQueue();

        bool isFinalStopQueueProcessed = ProcessFinalStopQueue(out bool isSetFinalStopSignal);

        // The I/O is refreshed only when at least one queue reports that it processed something.
        if (isDefectsQueueProcessed || isSlowDownQueueProcessed || isFinalStopQueueProcessed)
        {
          MasterCamera.I2C.RefreshIO(false);
        }

        if (UseSimulation && (isSetFinalStopSignal || isSetSignal))
        {
          DangerousStopSimulation?.Invoke();
        }
      }

      // Moves the top lines forward by one stripe in the ring buffer, ready for the next frame.
      for (var i = 0; i < NumberOfStripeCamerasExpected; ++i)
      {
        aTopLines[i] = (int)stripedBitmapRingBufferSnapshot.ApplyOffset((long)aTopLines[i],
          (long)GD.Settings.CameraStripeHeight_lines);
      }

    }

    /// <summary>
    /// Sends the master stripe to the eagle view, runs the sync-LED calibration steps, and decodes
    /// the sync-LED code from the stripe.
    /// </summary>
    private void ProcessSingleStripeOnEagleView(IntPtr[] lastStripes, int[] topLines)
    {
      int offsetPerRow = GD.Settings.StripeWidthPerCamera * 4;
      // Byte offset of the first line kept: skipped lines × width × 4 bytes per pixel.
      var offset = GD.Production.NumberOfLinesToSkipFromTopDuringCopyStripe[0] * offsetPerRow;
      var masterStripe0 = lastStripes[0] + offset;
      GD.Production.RaiseNewMasterCameraStripeOnEagleViewEvent(masterStripe0);

      // Off phase: the first call switches LED location off and records the start time. After the
      // configured wait, the off image is captured and the on phase is started.
      if (TakeSyncLedsOffImage)
      {
        // A null start time marks the first frame of a phase. Each phase clears it when done, so
        // the next phase starts its own wait.
        if (takeTraversingCameraSyncLedsImageStartTime == null)
        {
          LocateLedsInCalibrationMode = false;
          LocateLedsLive = false;
          SendSpecialModes(GD.Settings.TraversingCamera_IsHardwareFullResolutionMode);
          takeTraversingCameraSyncLedsImageStartTime = DateTime.UtcNow;
        }
        var takeTraversingCameraSyncLedsImageTime = DateTime.UtcNow - takeTraversingCameraSyncLedsImageStartTime;
        if (takeTraversingCameraSyncLedsImageTime >= WaitBeforeTakingTraversingCameraSyncLedsImage)
        {
          nqTraversingCameraCode.Instance.TakeTraversingCameraSyncLedsImage(
            GD.Memory.TraversingCameraMasterStripeSyncLedsOffImage,
            masterStripe0,
            GD.Settings.CameraStripeHeight_lines,
            GD.Settings.StripeWidthPerCamera);

          if (GD.Settings.GenerateDebugImages)
          {
            nqUtilities.SaveBuffer(GD.Memory.TraversingCameraMasterStripeSyncLedsOffImage, nqDirectory.pathDebug, nqFile.TraversingCameraSyncLedsOffImageFileName);
          }

          TakeSyncLedsOffImage = false;
          takeTraversingCameraSyncLedsImageStartTime = null;
          TakeSyncLedsOnImage = true;
        }
      }
      if (TakeSyncLedsOnImage)
      {
        // On phase: calibration mode lights the LEDs, and after the wait the on image is captured
        // and completion is raised.
        if (takeTraversingCameraSyncLedsImageStartTime == null)
        {
          LocateLedsInCalibrationMode = true;
          LocateLedsLive = false;
          SendSpecialModes(GD.Settings.TraversingCamera_IsHardwareFullResolutionMode);
          takeTraversingCameraSyncLedsImageStartTime = DateTime.UtcNow;
        }
        var takeTraversingCameraSyncLedsImageTime = DateTime.UtcNow - takeTraversingCameraSyncLedsImageStartTime;
        if (takeTraversingCameraSyncLedsImageTime >= WaitBeforeTakingTraversingCameraSyncLedsImage)
        {
          nqTraversingCameraCode.Instance.TakeTraversingCameraSyncLedsImage(
            GD.Memory.TraversingCameraMasterStripeSyncLedsOnImage,
            masterStripe0,
            GD.Settings.CameraStripeHeight_lines,
            GD.Settings.StripeWidthPerCamera);

          if (GD.Settings.GenerateDebugImages)
          {
            nqUtilities.SaveBuffer(GD.Memory.TraversingCameraMasterStripeSyncLedsOnImage, nqDirectory.pathDebug, nqFile.TraversingCameraSyncLedsOnImageFileName);
          }

          TakeSyncLedsOnImage = false;
          GD.SystemProvider.TraversingCamera.RaiseSyncLedsCalibrationCompleteEvent();
          takeTraversingCameraSyncLedsImageStartTime = null;
        }
      }

      // Reset on every stripe, so that a frame without reading records state 0 with no error.
      syncLedsState = 0;
      syncLedsStateError = false;
      if (GD.TCProduction.ReadSyncLedsState)
      {
        //We want to find out somehow which LED code matches the position of the last stripe
        syncLedsState = nqTraversingCameraCode.Instance.ReadTraversingCameraSyncLedsState(
          GD.Settings.StripeWidthPerCamera,
          GD.Settings.MirrorLeftRight,
          GD.Settings.MirrorUpDown,
          masterStripe0,
          GD.SystemSettings.TraversingCameraConfiguration.SyncLeds.LedX,
          GD.SystemSettings.TraversingCameraConfiguration.SyncLeds.LedY,
          GD.SystemSettings.TraversingCameraConfiguration.SyncLeds.BrightnessThreshold,
          GD.Settings.CameraStripeHeight_lines);

        GD.TCProduction.CameraSyncLedsState = syncLedsState;

        // Upper bound for a valid code: encoder pulses per stripe divided by 8, plus 1. Example:
        // 1000 pulses give 126.
        int maxPossibleState = GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_pulses;
        maxPossibleState = (maxPossibleState >> 3) + 1;

        string error = null;
        if (syncLedsState > maxPossibleState || syncLedsState < 0)
        {
          // + 1 (LedCode = 0 => no led present)
          syncLedsStateError = true;
          // Only negative codes or codes above the limit plus one are logged. A code exactly one
          // above the limit is flagged as an error without a log entry.
          if (syncLedsState < 0)
          {
            error = string.Format("LED code = {0}. Something is wrong", syncLedsState);
          }
          else if (syncLedsState > maxPossibleState + 1)
          {
            double detectedLength = ((syncLedsState - 1) * GD.SystemSettings.TraversingCameraSyncLedsResolution_mm);
            double maxLength = GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_mm_per_stripe;
            error = "LED code is wrong! Detected value is " + syncLedsState + " [" + detectedLength + " mm], " +
                    "max possible value is " + maxPossibleState + " [" + maxLength + " mm]!";
          }
          if (error != null)
          {
            nqLog.LogError(error);
          }
        }
        else
        {
          nqLog.LogTraceInfo("uEyeThread.ReadTraversingCameraSyncLedsState: syncLedsState = {0}.", syncLedsState);

        }

        if (syncLedsState != 0)
        {
          isSynLedCodeFound = true;
          long accumulatedLines = GD.Statistic.AccumulatedLines0;
          // Turns the 1-based code back into a line distance inside the stripe. Example: code 11,
          // 0.5 mm LED resolution, 0.1 mm camera resolution and factor 1 give 50 lines.
          double deltaLines = (syncLedsState - 1) * GD.SystemSettings.TraversingCameraSyncLedsResolution_mm
            / GD.Settings.CameraResolution_mm * GD.Settings.StripeCamera_StaticStripeCorrectionFactor;
          int deltaLinesRounded = (int)Math.Round(deltaLines);
          long aimLine = (long)Math.Round(accumulatedLines + deltaLines);
          // The stripe's top line moved by that distance in the ring buffer is queued together
          // with the absolute target line.
          int orientedTopLine = (int)stripedBitmapRingBufferSnapshot.ApplyOffset(topLines[0], deltaLinesRounded);

          GD.TCProduction.TriggerAbsolutePositions_lines.Enqueue(new AbsLine_TopLine { AbsLine = aimLine, TopLine = orientedTopLine });
        }
      }
    }

    /// <summary>
    /// Copies the stripes into the ring-buffer snapshot at their top lines, with or without white
    /// balance, and logs the copy time in Stopwatch ticks.
    /// </summary>
    private void StoreStripes(Native.ExclusiveNativeSnapshootBuffer aBuffer, int[] aTopLines, IntPtr[] aInputDatas)
    {
      var storeStripeStartTime = Stopwatch.GetTimestamp();

      if (GD.Settings.bWhiteBalance == false && GD.Settings.bDeSkew == false)
      {
        nqImaging.CopyStripes(aBuffer, aTopLines, aInputDatas);
      }
      else if (GD.Settings.bWhiteBalance && GD.Settings.bDeSkew == false)
      {
        nqImaging.CopyStripesWithWhiteBalance(aBuffer, aTopLines, aInputDatas);
      }
      else
      {
        // Any combination that has de-skew on throws, so the frame is not stored.
        throw new Exception("This conditional code is blocked during development stage!");
      }

      var storeStripeStopTime = Stopwatch.GetTimestamp();
      GD.Statistic.RegisterStoreStripeTime(storeStripeStopTime - storeStripeStartTime);
    }

    /// <summary>
    /// Processes the defect queue at the current line of camera 0. It always passes -1 as the last
    /// argument, the same value the final-stop queue gets in simulation.
    /// </summary>
    private bool ProcessDefectsQueue(out bool isSetSignal)
    {
      return GD.Production.qDefects.Process(out isSetSignal,
        GD.Statistic.AccumulatedLines0,
        GD.Settings.DefectSignalDuration_stripes,
        GD.Settings.DefectStopEnabled,
        -1L);
    }

    private bool ProcessSlowDownQueue()
    {
      // Always reports that nothing was processed, so it never triggers an I/O refresh.
      return false;
    }

    private bool ProcessFinalStopQueue(out bool isSetSignal)
    {
      // In simulation, -1 is passed in place of the dynamic stop distance in lines.
      var dynStopLine = GD.StartParams.UseSimulation ? -1 : GD.DynStopDistance_Lines;
      return GD.Production.qFinalStop.Process(out isSetSignal,
        GD.Statistic.AccumulatedLines0,
        GD.Settings.DefectSignalDuration_stripes,
        GD.Settings.DefectStopEnabled,
        dynStopLine);
    }

    /// <summary>
    /// Starts the LEDs-off then LEDs-on capture sequence. The sequence advances only on frames that
    /// reach ProcessSingleStripeOnEagleView.
    /// </summary>
    public override void StartLedSynchronistaionCalibration()
    {
      TakeSyncLedsOffImage = true;
    }
  }
}
