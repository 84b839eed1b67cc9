/*
 * Processes one snapshot of the striped ring buffer per repeat: it registers the snapshot against
 * the reference, decides whether inspection may run, and optionally captures a new reference or a
 * traversing-camera image sequence. It then runs coarse or fine inspection and distance
 * measurement, and builds the live view across a group of repeats. Registration results are
 * written into GD.Production.RegistrationXY and reused by every later step in the same call. Many
 * instance flags (TakeNewReference, generateMinMaxImages, clearDefectBuffers, showNewReference and
 * others) act as one-shot requests set elsewhere and cleared here once served. The defect type
 * found is returned as flags.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using AuxiliaryFunctions;
using Native;
using TubeBase;
using TubeHardware;
using TubeLog;
using TubeSpeedAlgorithms;
using TubeSystem;
using nqUtilities = TubeSystem.nqUtilities;

namespace TubeScan;

public partial class TubeScanMain : Form, nqIHardwareInfo
{
  /// <summary>
  /// Returns InspectionDefect and/or MeasurementDefect flags, or NoDefect.
  /// aIsInStripeCorrectionArea reports whether the snapshot fell in either stripe correction area
  /// before or after registration; in that case the registration and snapshot shift are rolled back
  /// and no inspection runs. The snapshot is shifted in place by registration, so callers see it
  /// moved by the net Y registration on return. aStripeCorrectionAreaStart and
  /// aStripeCorrectionAreaEnd must each hold at least two entries, and blobFilters at least one
  /// when fine timings are recorded.
  /// </summary>
  private TubeScanMain.InspectionDefectType ProcessStripedBitmapRingBufferSnapshot(
    int repeatCounterTotal,
    long processedLines,
    ExclusiveNativeSnapshootBuffer stripedBitmapRingBufferSnapshot,
    int indexOfCurrentRepeatInLiveView,
    int numberOfRepeatsToShowInLiveView,
    nqBlobFilter[] blobFilters,
    long[] aStripeCorrectionAreaStart,
    long[] aStripeCorrectionAreaEnd,
    out bool aIsInStripeCorrectionArea,
    bool isSkippable)
  {
    // Read once at entry so the registration condition below uses a single value for the whole
    // call.
    bool autoMatrixDetectionEnabled = GD.Production.ZoneProcessing.AutoMatrixDetectionEnabled;
    // Measures the time between successive calls; on the first call lastGuiFrameTime is still 0,
    // so no interval is registered.
    long timestamp1 = Stopwatch.GetTimestamp();
    if (this.lastGuiFrameTime > 0L)
      GD.Statistic.RegisterGuiFrameTime(timestamp1 - this.lastGuiFrameTime);
    this.lastGuiFrameTime = timestamp1;
    GD.Production.MachineStopped = false;
    // Applies a pending inspection-zone change by writing an enabled or disabled bookmark for
    // every lane at the current position. The request is cleared before the bookmarks are written,
    // so it is served only once.
    if (this.NewInspectionZonesReady)
    {
      // With no explicit lane set, the current settings lanes are used; if those are also null,
      // the flag is still cleared but no bookmarks are written.
      if (this.NewInspectionZonesLanes == null)
        this.NewInspectionZonesLanes = GD.Settings.Lanes;
      this.NewInspectionZonesReady = false;
      if (this.NewInspectionZonesLanes != null)
      {
        for (int index = 0; index < GD.Settings.NumberOfLanes; ++index)
        {
          // Bookmark lane numbers are 1-based, while the lanes array is 0-based.
          int lane = index + 1;
          if (this.NewInspectionZonesLanes[index].enabled)
            DefectsDataInstance.rmwAddLaneInspectionEnabledBookmarkOnCurrentPosition(lane);
          else
            DefectsDataInstance.rmwAddLaneInspectionDisabledBookmarkOnCurrentPosition(lane);
        }
      }
    }
    // Clears the flag before building the templates, so a request is served exactly once.
    if (this.createNewReferenceTemplateImages)
    {
      this.createNewReferenceTemplateImages = false;
      this.CreateNewReferenceTemplateImages();
    }
    // Checks both correction areas using the registration Y left from the previous call. If the
    // snapshot is already inside either area, no new registration is attempted.
    bool inStripeCorrectionAreaBefore = this.IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[0], aStripeCorrectionAreaEnd[0], GD.Production.RegistrationXY.RegY) || this.IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[1], aStripeCorrectionAreaEnd[1], GD.Production.RegistrationXY.RegY);
    // Saved so that the previous registration can be restored if the snapshot turns out to lie in
    // a correction area.
    int regX = GD.Production.RegistrationXY.RegX;
    int regY = GD.Production.RegistrationXY.RegY;
    sRegistration fineRegistration = sRegistration.Zero;
    bool inStripeCorrectionAreaAfter = false;
    // Net number of lines the snapshot has been shifted in this call; used to undo all shifts in
    // one step when a correction area is hit.
    int shiftedLines = 0;
    if (!inStripeCorrectionAreaBefore)
    {
      // Registration runs when sync correction is on. It also runs when a reference already exists
      // and a new one is requested, provided auto matrix detection is off or a label top shift is
      // pending. Otherwise the registration is reset to zero.
      if (GD.Production.SyncCorrectionEnabled || this.veryFirstReferenceImageHasBeenTaken && this.TakeNewReference && (!autoMatrixDetectionEnabled || this.pendingLabelTopShift))
      {
        long timestamp2 = Stopwatch.GetTimestamp();
        // Precision above 0.85 counts as precise. X synchronisation in the histogram step is
        // allowed when fine tuning is off or the last fine result was precise.
        bool lastFineRegistrationPrecise = GD.Production.LastFineRegistrationPrecision > 0.85;
        bool maySyncX = !GD.Settings.EnableRegistrationFineTuning || lastFineRegistrationPrecise;
        sRegistration histogramRegistration = nqCalc.CalculateHistogramForSnapshootLong4(maySyncX, stripedBitmapRingBufferSnapshot, GD.Settings.HistogramX, GD.Settings.HistogramW, GD.Settings.CameraRepeatHeightCorrected_lines, byte.MaxValue, GD.Settings.WebMovementXMax, speedAboveZeroSpeedThreshold, GD.Production.HistogramActXData, GD.Production.HistogramRefXData, GD.Production.HistogramActYData, GD.Production.HistogramRefYData, GD.Production.HistogramDif2XData, GD.Production.HistogramDif2YData, GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat);
        // The disable settings override the histogram result per axis after the calculation, not
        // before it.
        if (GD.Settings.DisableXSynchronisation)
          histogramRegistration.RegX = 0;
        if (GD.Settings.DisableYSynchronisation)
          histogramRegistration.RegY = 0;
        long timestamp3 = Stopwatch.GetTimestamp();
        GD.Statistic.RegisterRegistrationHistogramMethodTime(timestamp3 - timestamp2);
        GD.Production.RegistrationXY = histogramRegistration;
        double lastAcceptedValue = GD.Production.DynRepeatHeight.LastAcceptedValue;
        // Rejects an implausibly large coarse Y jump when the last fine registration was precise.
        // For example, with a last accepted repeat height of 1000, a RegY of 950 exceeds 900 and
        // is zeroed, while 850 is kept.
        if (lastFineRegistrationPrecise && Math.Abs(histogramRegistration.RegY) > 0.9 * lastAcceptedValue)
          GD.Production.RegistrationXY.RegY = 0;
        // The coarse Y shift is applied before fine registration, so the NCC step works on the
        // already aligned snapshot.
        stripedBitmapRingBufferSnapshot.Shift(GD.Production.RegistrationXY.RegY);
        shiftedLines += GD.Production.RegistrationXY.RegY;
        if (GD.Settings.EnableRegistrationFineTuning)
        {
          long timestamp4 = Stopwatch.GetTimestamp();
          // Fine registration returns its precision and the residual X and Y offsets relative to
          // the coarse result.
          GD.Production.CurrentFineRegistrationPrecision = this.fastNCCRegistration(stripedBitmapRingBufferSnapshot, GD.Settings.DisableXSynchronisation, GD.Settings.DisableYSynchronisation, GD.Production.RegistrationXY.RegX, out fineRegistration.RegX, out fineRegistration.RegY);
          long timestamp5 = Stopwatch.GetTimestamp();
          GD.Statistic.RegisterRegistrationNCCMethodTime(timestamp5 - timestamp4);
          // The fine X offset is added whatever the precision; the else branch below then
          // overwrites RegX if the result is not precise.
          GD.Production.RegistrationXY.RegX += fineRegistration.RegX;
          // A precise fine result is applied on top of the coarse one. Otherwise the coarse Y
          // shift is undone so the snapshot returns to its original position, Y registration
          // becomes 0, and X falls back to the last good value.
          if (GD.Production.CurrentFineRegistrationPrecision > 0.85)
          {
            stripedBitmapRingBufferSnapshot.Shift(fineRegistration.RegY);
            shiftedLines += fineRegistration.RegY;
            GD.Production.RegistrationXY.RegY += fineRegistration.RegY;
          }
          else
          {
            stripedBitmapRingBufferSnapshot.Shift(-GD.Production.RegistrationXY.RegY);
            shiftedLines -= GD.Production.RegistrationXY.RegY;
            GD.Production.RegistrationXY.RegY = 0;
            GD.Production.RegistrationXY.RegX = GD.Production.LastGoodRegistrationX;
          }
        }
      }
      else
        GD.Production.RegistrationXY = sRegistration.Zero;
      // Rechecks both areas with the new Y registration, because the shift can move the snapshot
      // into a correction area.
      inStripeCorrectionAreaAfter = this.IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[0], aStripeCorrectionAreaEnd[0], GD.Production.RegistrationXY.RegY) || this.IsInStripeCorrectionArea(processedLines, stripedBitmapRingBufferSnapshot, aStripeCorrectionAreaStart[1], aStripeCorrectionAreaEnd[1], GD.Production.RegistrationXY.RegY);
    }
    aIsInStripeCorrectionArea = inStripeCorrectionAreaBefore | inStripeCorrectionAreaAfter;
    // Entering a correction area after an emergency error sets the counter to 3. Each call outside
    // an area lowers it by one, so inspection resumes gradually; see the inspectionAllowed rule
    // below.
    if (aIsInStripeCorrectionArea && this.emergencyErrorDuringStripeCorrection)
      this.emergencyErrorCounter = 3;
    else if (!aIsInStripeCorrectionArea && this.emergencyErrorCounter > 0)
      --this.emergencyErrorCounter;
    // Rolls back to the registration from the previous call and undoes every shift made in this
    // call, leaving the snapshot as it was at entry. A fine Y of 0 is then reported to the
    // display.
    if (aIsInStripeCorrectionArea)
    {
      GD.Production.RegistrationXY.RegX = regX;
      GD.Production.RegistrationXY.RegY = regY;
      stripedBitmapRingBufferSnapshot.Shift(-shiftedLines);
      fineRegistration.RegY = 0;
    }
    if (GD.Production.RegistrationXY.MayBeWrong)
      nqLog.LogTraceWarning("MAY BE WRONG Y-SYNC.");
    // Inspection is blocked inside a correction area and while the counter is 2 or 3. At 1 it is
    // allowed only if the Y sync is not flagged as possibly wrong. Example after an area: counter
    // 3 becomes 2 (blocked), then 1 (conditional), then 0 (allowed).
    bool inspectionAllowed = !aIsInStripeCorrectionArea && this.emergencyErrorCounter < 2 && (this.emergencyErrorCounter != 1 || !GD.Production.RegistrationXY.MayBeWrong);
    // Both motor flags are read before any are changed, so this call acts on their values at
    // entry.
    bool motorStopped = this.stepperMotorStopped;
    bool motorStarted = this.stepperMotorStarted;
    // A stop event is consumed once. With no interval the started flag is cleared at once;
    // otherwise a one-shot timer (AutoReset false) is restarted with the interval.
    if (motorStopped)
    {
      this.stepperMotorStopped = false;
      if (this.interval_ms <= 0)
      {
        this.stepperMotorStarted = false;
      }
      else
      {
        System.Timers.Timer timer = this.Timer;
        timer.Stop();
        timer.AutoReset = false;
        timer.Interval = this.interval_ms;
        timer.Start();
      }
    }
    // True only when inspection is allowed and the stepper motor is not flagged as started.
    // This gates taking a reference, inspection and template generation.
    bool mayInspect = inspectionAllowed && !motorStarted;
    // Set when a reference is captured in this call; it keeps the image sequence logic below from
    // running in the same call.
    bool referenceTaken = false;
    if (this.TakeNewReference & mayInspect)
    {
      // Capture waits until min/max and inspection zone buffers are ready, unless inspection is
      // disabled. Until then TakeNewReference stays set and the capture is retried on a later
      // call.
      if (this.MinMaxAndInspectionZonesBuffersReady || !GD.Production.InspectionEnabled)
      {
        this.TakeNewReference = false;
        referenceTaken = true;
        // The previous reference repeat number is kept only after a first reference exists; on the
        // very first capture there is nothing to keep.
        if (this.veryFirstReferenceImageHasBeenTaken)
          this.lastRepeatNumberOfReferenceImageSinceLastProgramReset = GD.Production.RepeatNumberOfReferenceImageSinceLastProgramReset;
        GD.Production.RepeatNumberOfReferenceImageSinceLastProgramReset = GD.Production.NumberOfRepeatsSinceLastProgramReset;
        GD.Production.RepeatNumberOfReferenceImage = GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
        // Absolute line of the reference: processed lines plus the repeat start within the
        // snapshot plus the Y registration just applied.
        GD.Production.LineNumberOfReferenceImage = GD.Statistic.ProcessedLines + GD.Production.CameraRepeatY + GD.Production.RegistrationXY.RegY;
        bool firstRepeat = GD.Production.CameraRepeatY == 0;
        // Copies RepeatsInReferenceImage repeats, starting at CameraRepeatY and including the
        // invisible extra lines, into mReference across the used stripe width.
        nqUtilities.CopyBufferNTimesLength(stripedBitmapRingBufferSnapshot, GD.Memory.mReference, GD.SystemSettings.RepeatsInReferenceImage, GD.Production.CameraRepeatY, GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat, GD.Settings.StripeWidthTotalNumberOfUsedPixels);
        if (GD.Settings.GenerateDebugImages)
        {
          string pathDebug = nqDirectory.pathDebug;
          string referenceFileName = nqFile.ReferenceFileName;
          // The debug image starts at the negative extra-line offset, so the lines before the
          // repeat are saved as well.
          int? firstRow = -GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat;
          int? noOfRows = GD.SystemSettings.RepeatsInReferenceImage * GD.Memory.mReference.RowsInUse + GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat;
          nqUtilities.SaveBuffer(GD.Memory.mReference, pathDebug, referenceFileName, firstRow, noOfRows);
        }
        // The repeat zone location is reset only when no label top shift is pending.
        this.ResetRepeatZoneLocation(!this.pendingLabelTopShift);
        // Keeps the registration sample zone inside the image. For example, a stripe width of 4000
        // and a zone width of 200 clamp an X of 3900 to 3800; negative values become 0.
        GD.Settings.RegistrationSampleZoneX = AuxMath.LimitValue<int>(GD.Settings.RegistrationSampleZoneX, 0, GD.Settings.StripeWidthTotalNumberOfUsedPixels - tsSettings.RegistrationSampleZoneWidth);
        GD.Settings.RegistrationSampleZoneY = AuxMath.LimitValue<int>(GD.Settings.RegistrationSampleZoneY, 0, GD.Settings.CameraRepeatHeightCorrected_lines - tsSettings.RegistrationSampleZoneHeight);
        this.CalculateReferenceImageScaling();
        this.CreateNewReferenceTemplateImages();
        this.veryFirstReferenceImageHasBeenTaken = true;
        this.StartAutoMatrixDetection(firstRepeat);
        this.showNewReference = true;
        GD.Production.ReferenceImagePresent = true;
        GD.Production.SimulationXOffset = 0;
      }
    }
    // Remains -1 when no LED code search runs in this call.
    int led_code = -1;
    // The LED code search runs only while a sequence is requested, no code was found recently, and
    // no reference was taken in this call. A found code stays latched until the sequence
    // completes.
    if (!this.IsLedCodeWithinLinesRecentlyFound && GD.TCProduction.TakeNewReferenceImageSequence && !referenceTaken)
    {
      long processedAbsLine_lines = GD.Statistic.ProcessedLines + GD.Production.CameraRepeatY + GD.Production.RegistrationXY.RegY;
      int heightAbsLine_lines = (int) Math.Round(GD.Production.DynRepeatHeight.LastAcceptedValue);
      this.IsLedCodeWithinLinesRecentlyFound = nqTraversingCameraCode.Instance.IsLedCodeWithinLines(GD.TCProduction.TriggerAbsolutePositions_lines, processedAbsLine_lines, heightAbsLine_lines, GD.Settings.CameraStripeHeight_lines, out led_code);
    }
    if (GD.TCProduction.TakeNewReferenceImageSequence && !referenceTaken && this.IsLedCodeWithinLinesRecentlyFound && GD.TCProduction.TakeNewReferenceImageSequence && !referenceTaken && this.IsLedCodeWithinLinesRecentlyFound)
    {
      // The first step of a sequence is marked invisible. Steps from NumberOfLabelsOnCylinder-1 on
      // take the distance between images instead of a repeat height. With 4 labels, steps 0 to 2
      // take the repeat height and step 3 takes the distance; after step 3 the length reaches 4
      // and the sequence completes.
      bool heightToTakeIsInvisible = GD.TCProduction.CurrentReferenceImageSequenceLength == 0;
      bool needToTakeRest = GD.TCProduction.CurrentReferenceImageSequenceLength >= GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder - 1;
      int heightToTake = !needToTakeRest ? GD.Settings.CameraRepeatHeightCorrected_lines : GD.Settings.TraversingCamera_CorrectedDistanceBetweenImages_StripeCameraLinesRounded;
      if (heightToTakeIsInvisible)
      {
        // The top line and LED code at the start of a sequence are stored for the completion event
        // and the debug image.
        this.sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat = stripedBitmapRingBufferSnapshot.TopLine;
        this.sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode = led_code;
      }
      nqUtilities.AppendBufferContinuousSkip(heightToTakeIsInvisible, needToTakeRest, heightToTake, ref this.sequence_RowsInUse);
      GD.TCProduction.IncrementReferenceImageSequenceLength();
      // Completion: in non-continuous mode the trigger positions are cleared and the request ends.
      // The latch is cleared and the length is reset, so a continuous sequence starts over.
      if (GD.TCProduction.CurrentReferenceImageSequenceLength >= GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder)
      {
        if (!GD.TCProduction.IsContinuousTakeNewReferenceImageSequence)
          GD.TCProduction.TriggerAbsolutePositions_lines.Clear<AbsLine_TopLine>();
        this.IsLedCodeWithinLinesRecentlyFound = false;
        if (GD.Settings.GenerateDebugImages)
        {
          int sequenceRowsInUse = this.sequence_RowsInUse;
          int widthTotalNumberOfUsedPixels = GD.Settings.StripeWidthTotalNumberOfUsedPixels;
          // Debug output is skipped when no rows or no width would produce an empty bitmap.
          if (sequenceRowsInUse > 0 && widthTotalNumberOfUsedPixels > 0)
          {
            ((ExclusiveNativeBuffer) GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(this.sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, sequenceRowsInUse)).ToBitmap2(ref this.referenceBitmap, false, 0, sequenceRowsInUse, 0, widthTotalNumberOfUsedPixels);
            this.referenceBitmap.Save(Path.Combine(nqDirectory.pathDebug, "New_" + DateTime.Now.ToString(nqFile.CasualDateTimeFormat) + "_" + nqFile.ReferenceImageSequenceFileName), ImageFormat.Bmp);
          }
        }
        // The fourth argument marks the sequence as complete; the else branch raises the same
        // event with false after each partial step.
        GD.SystemProvider.TraversingCamera.RaiseImageSequenceReadyEvent(GD.Memory.mReferenceImageSequence, GD.TCProduction.CurrentReferenceImageSequenceLength, GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder, true, GD.Memory.StripedBitmapRingBuffer, this.sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, this.sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, this.sequence_RowsInUse, GD.Settings.StripeWidthTotalNumberOfUsedPixels);
        if (!GD.TCProduction.IsContinuousTakeNewReferenceImageSequence)
          GD.TCProduction.TakeNewReferenceImageSequence = false;
        GD.TCProduction.ResetReferenceImageSequenceLength();
      }
      else
        GD.SystemProvider.TraversingCamera.RaiseImageSequenceReadyEvent(GD.Memory.mReferenceImageSequence, GD.TCProduction.CurrentReferenceImageSequenceLength, GD.Settings.TraversingCamera_NumberOfLabelsOnCylinder, false, GD.Memory.StripedBitmapRingBuffer, this.sequence_StripedBitmapRingBufferSnapshot_TopLine_Repeat, this.sequence_StripedBitmapRingBufferSnapshot_TopLine_LedCode, this.sequence_RowsInUse, GD.Settings.StripeWidthTotalNumberOfUsedPixels);
    }
    // While auto matrix detection is still pending, a new reference is not shown; once it has
    // finished, its result is handled.
    if (GD.Production.ZoneProcessing.CheckIfAutoMatrixDetectionIsPending(out nqZoneProcessing.AutoMatrixDetectionAsyncTaskResult autoMatrixDetectionResult))
      this.showNewReference = false;
    else
      this.HandleAutoMatrixDetectionResult(autoMatrixDetectionResult, true);
    // The request is consumed even if a pending label top shift prevents the reference from being
    // shown.
    if (this.showNewReference)
    {
      this.showNewReference = false;
      if (!this.pendingLabelTopShift)
        this._inv_ShowNewReference();
    }
    // Shows the total registration together with the fine part and its precision; after a
    // correction area rollback the fine Y part is 0.
    this._inv_UpdateRegistrationText(GD.Production.RegistrationXY, fineRegistration, GD.Production.CurrentFineRegistrationPrecision);
    // One-shot request that clears all defect result planes and the zoom buffer before this call's
    // inspection writes into them.
    if (this.clearDefectBuffers)
    {
      GD.Memory.mDefectResult.R.Clear();
      GD.Memory.mDefectResult.G.Clear();
      GD.Memory.mDefectResult.B.Clear();
      GD.Memory.mDefectResult.Gray.Clear();
      GD.Memory.mDefectResult.Green.Clear();
      GD.Memory.mDefectResult.mGray.Clear();
      GD.Memory.mDefectResultZoom.Clear();
      this.clearDefectBuffers = false;
    }
    // Template generation runs only when inspection may proceed. With no pending request, the flag
    // that allows a later calculation is set instead.
    if ((GD.Production.RunCoarseInspection || GD.Production.RunFineInspection) && mayInspect)
    {
      if (this.generateMinMaxImages || this.generateInspectionZones)
      {
        // The generator is given the shadow buffer setting opposite to the one inspection
        // currently reads, so it fills the buffer not in use.
        nqTemplateGeneratorInput templateGeneratorInput = new nqTemplateGeneratorInput()
        {
          CalculateMinMaxTemplates = this.generateMinMaxImages,
          CalculateInspectionZonesTemplates = this.generateInspectionZones,
          CalculateMinMaxUseShadowBuffer = !this.UseShadowBufferMinMax,
          CalculateInspectionZonesUseShadowBuffer = !this.UseShadowBufferInspectionZones,
          Lanes = GD.Settings.GetDeepLanesCopy()
        };
        // The requests are cleared before the worker starts, so a request made afterwards triggers
        // a new run.
        this.generateMinMaxImages = false;
        this.generateInspectionZones = false;
        this._GenerateMinMaxImagesAndInspectionZonesThreadStart();
        // The reference is cloned before the worker is started; the coarse factory is used when
        // coarse inspection runs, otherwise the fine one.
        ExclusiveNativeBuffer.CloneData(GD.Memory.mReference, GD.Memory.mReferenceClone);
        ((nqBaseThread) (!GD.Production.RunCoarseInspection ? nqFineInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread<nqTemplateGeneratorResult>(new nqParametrizedThreadBodyWithResult<nqTemplateGeneratorResult>(this.Thread_FineMainGenerateMinMaxImagesAndInspectionZones), templateGeneratorInput, new nqThreadStopWithResult<nqTemplateGeneratorResult>(this.GenerateMinMaxImagesAndInspectionZonesThreadStop)) : nqCoarseInspectionGenerateMinMaxImagesAndInspectionZonesThreadFactory.Instance.CreateThread<nqTemplateGeneratorResult>(new nqParametrizedThreadBodyWithResult<nqTemplateGeneratorResult>(this.Thread_CoarseMainGenerateMinMaxImagesAndInspectionZones), templateGeneratorInput, new nqThreadStopWithResult<nqTemplateGeneratorResult>(this.GenerateMinMaxImagesAndInspectionZonesThreadStop)))).Start();
      }
      else
        this.canDoCalculationMinMaxImagesOrInspectionZones = true;
    }
    // Flags enum: inspection and measurement defects are combined with OR.
    TubeScanMain.InspectionDefectType inspectionDefectType = TubeScanMain.InspectionDefectType.NoDefect;
    if (mayInspect)
    {
      // The buffer selection is read once, so coarse or fine inspection and the call to it use one
      // consistent choice.
      bool useShadowBufferMinMax = this.UseShadowBufferMinMax;
      bool inspectionZones = this.UseShadowBufferInspectionZones;
      long timestamp6 = Stopwatch.GetTimestamp();
      // Coarse inspection takes priority over fine inspection; the debug switch turns off both.
      if (GD.Production.RunCoarseInspection && !GD.SystemSettings.DistanceMonitoringConfiguration.DebugDisableInspection)
      {
        if (this.CoarseInspection(useShadowBufferMinMax, inspectionZones, repeatCounterTotal, processedLines, stripedBitmapRingBufferSnapshot, indexOfCurrentRepeatInLiveView, GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecision, false, false, isSkippable))
          inspectionDefectType |= TubeScanMain.InspectionDefectType.InspectionDefect;
      }
      else if (GD.Production.RunFineInspection && !GD.SystemSettings.DistanceMonitoringConfiguration.DebugDisableInspection)
      {
        // The profiles are reset so the timings registered below cover only this call.
        this.profileMM.Reset();
        this.profileDD.Reset();
        if (this.FineInspection(useShadowBufferMinMax, inspectionZones, repeatCounterTotal, processedLines, stripedBitmapRingBufferSnapshot, GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Production.CurrentFineRegistrationPrecision, blobFilters, false, false, this.profileMM, this.profileDD, true))
          inspectionDefectType |= TubeScanMain.InspectionDefectType.InspectionDefect;
        // The waste state machine runs only after fine inspection, using its per-lane results.
        if (GD.SystemSettings.WasteConfiguration.AutoWasteMode)
          GD.Production.WasteOperationControl.ProcessStates(GD.SystemSettings.WasteConfiguration.ActivationCount, GD.SystemSettings.WasteConfiguration.SampleDistance, GD.SystemSettings.WasteConfiguration.StoreSamples, this.mLaneResults, this.mLaneResultMasks, GD.Settings.NumberOfLanes);
        // Only the first blob filter's timings are recorded, so blobFilters must hold at least one
        // element here.
        if (this.settingsWindow.FITimingUpdateable)
        {
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksSum_MM, this.profileMM.TicksSum);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksBlur_MM, this.profileMM.TicksBlur);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksSplit_MM, this.profileMM.TicksSplit);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksMinMax_MM, this.profileMM.TicksMinMax);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksErode_MM, this.profileMM.TicksErode);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksDilate_MM, this.profileMM.TicksDilate);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksSum_DD, this.profileDD.TicksSum);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksComparision_DD, this.profileDD.TicksComparision);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksLaneMask_DD, this.profileDD.TicksLaneMask);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksMorphology_DD, this.profileDD.TicksMorphology);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksBlobFilter_DD, this.profileDD.TicksBlobFilter);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.TicksErrorAssign_DD, this.profileDD.TicksErrorAssign);
          nqBlobFilter blobFilter = blobFilters[0];
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_Total, blobFilter.Timing.Ticks_ProcessFilter_Total);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_PostProcess, blobFilter.Timing.Ticks_ProcessFilter_PostProcess);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_ProcessImage_Total, blobFilter.Timing.Ticks_ProcessImage_Total);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_ProcessImage_BuildObjectsMap, blobFilter.Timing.Ticks_ProcessImage_BuildObjectsMap);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_ProcessImage_ResetObjectsInfo, blobFilter.Timing.Ticks_ProcessImage_ResetObjectsInfo);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_ProcessImage_CollectObjectsInfo, blobFilter.Timing.Ticks_ProcessImage_CollectObjectsInfo);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_ProcessImage_ProcessBlobs, blobFilter.Timing.Ticks_ProcessImage_ProcessBlobs);
          GD.StatisticFI.RegisterTimeTicks(fiStatisticEntry.BlobFilter_ProcessImage_Sort, blobFilter.Timing.Ticks_ProcessImage_Sort);
          GD.StatisticFI.SyncCount();
        }
      }
      // Distance measurement needs the min/max and zone buffers. It receives whether inspection
      // already found a defect, and the registration X and top line are then stored for the next
      // call.
      if (this.MinMaxAndInspectionZonesBuffersReady)
      {
        if (this.DistanceMeasurement(stripedBitmapRingBufferSnapshot, repeatCounterTotal, -1L, -1, GD.Production.RegistrationXY.RegX, GD.Production.RegistrationXY.RegY, GD.Settings.RotateLiveImage, false, processedLines, GD.Production.CurrentFineRegistrationPrecision, inspectionDefectType.HasFlag(TubeScanMain.InspectionDefectType.InspectionDefect), isSkippable))
          inspectionDefectType |= TubeScanMain.InspectionDefectType.MeasurementDefect;
        this.previousRegistrationX = GD.Production.RegistrationXY.RegX;
        this.previousTopLine = stripedBitmapRingBufferSnapshot.TopLine;
      }
      long timestamp7 = Stopwatch.GetTimestamp();
      GD.Statistic.RegisterInspectionTime(timestamp7 - timestamp6);
    }
    // While the motor is flagged as started, no inspection ran, so placeholder results are filled
    // instead.
    if (motorStarted)
      this.FillNoInspectionResults();
    nqLog.LogTraceInfo("aIsInStripeCorrectionArea={0}, emergencyErrorCounter={1}, GD.Production.RegistrationXY.MayBeWrong={2}, defectType={3}", aIsInStripeCorrectionArea, this.emergencyErrorCounter, GD.Production.RegistrationXY.MayBeWrong, inspectionDefectType);
    // The first repeat of a live view group fixes the top line that the group is drawn from and
    // resets the defect display flag.
    if (indexOfCurrentRepeatInLiveView == 0)
    {
      this.topLineToDisplayFrom = stripedBitmapRingBufferSnapshot.TopLine;
      this.showDefectBuffer = false;
    }
    // linesDiff is the line distance of this repeat from the group's first top line. The red
    // defect plane is copied into the zoom buffer at that offset, so several repeats stack into
    // one image.
    int linesDiff = stripedBitmapRingBufferSnapshot.GetLinesDiff(stripedBitmapRingBufferSnapshot.TopLine, this.topLineToDisplayFrom);
    GD.Memory.mDefectResultZoom.CopyLines(GD.Memory.mDefectResult.R, GD.Production.RegistrationXY.RegX, 0, linesDiff, GD.Memory.mDefectResult.R.RowsInUse);
    // Sticky across the group: once any repeat has a fine-inspection defect, the whole group is
    // shown with its defect overlay.
    this.showDefectBuffer = this.showDefectBuffer || GD.Production.RunFineInspection && (int) inspectionDefectType > 0;
    // On the last repeat of the group the stacked image is shown. For example, with linesDiff
    // 2000, average height 1000 and 50 extra lines, full height shows 3100 rows from
    // CameraRepeatY-2000. Otherwise it shows 3000 rows from CameraRepeatY-1950.
    if (indexOfCurrentRepeatInLiveView == numberOfRepeatsToShowInLiveView - 1)
    {
      // The average repeat height is rounded half away from zero, so 1000.5 gives 1001.
      int averageRepeatHeight = (int) Math.Round(GD.Production.DynRepeatHeight.AverageValue, MidpointRounding.AwayFromZero);
      int extraLinesBefore;
      int heightToShow;
      if (GD.Production.ShowLiveImagesInFullHeightDuringProcessStripedImage)
      {
        extraLinesBefore = 0;
        heightToShow = linesDiff + averageRepeatHeight + 2 * GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
      }
      else
      {
        extraLinesBefore = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
        heightToShow = linesDiff + averageRepeatHeight;
      }
      int firstLineToShow = extraLinesBefore - linesDiff + GD.Production.CameraRepeatY;
      GD.Memory.mDefectResultZoom.RowsInUse = heightToShow;
      GD.Memory.mDefectResultZoom.ColumnsInUse = GD.Memory.mDefectResult.R.ColumnsInUse;
      if (GD.Production.ShowInspectionForegroundMapInsteadOfDefectImageInLiveView)
      {
        this.ShowLiveImage(stripedBitmapRingBufferSnapshot, this.UseShadowBufferMinMax ? GD.Memory.mFeatureMapByteShadow : GD.Memory.mFeatureMapByte, true, firstLineToShow, heightToShow, false);
      }
      else
      {
        // A defect in the group with manual confirmation enabled puts production into a wait state
        // and updates the live view button.
        if (GD.Settings.ManualDefectConfirmation && this.showDefectBuffer)
        {
          GD.Production.WaitForManualDefectConfirmation = true;
          this._inv_butLiveViewWaitForManualDefectConfirmation();
        }
        // The parameters of the last default view are kept in fields along with the snapshot.
        this.lastDefaultView_stripedBitmapRingBufferSnapshot = stripedBitmapRingBufferSnapshot;
        this.lastDefaultView_GD_Production_RegistrationXY_RegX = GD.Production.RegistrationXY.RegX;
        this.lastDefaultView_firstLineToShow = firstLineToShow;
        this.lastDefaultView_heightToShow = heightToShow;
        this.ShowLiveImage(stripedBitmapRingBufferSnapshot, GD.Memory.mDefectResultZoom, this.showDefectBuffer, firstLineToShow, heightToShow, false);
      }
      // Clears the zoom lines after display so the next group starts from an empty buffer.
      GD.Memory.mDefectResultZoom.ClearUsedLines();
    }
    // Counts repeats since machine start but caps the counter at ResumeAfterStart_repeats, so it
    // cannot overflow during long runs; both branches return the same defect type.
    ++GD.Production.NumberOfRepeatsSinceLastMachineStart;
    if (GD.Production.NumberOfRepeatsSinceLastMachineStart <= GD.Settings.ResumeAfterStart_repeats)
      return inspectionDefectType;
    GD.Production.NumberOfRepeatsSinceLastMachineStart = (int) GD.Settings.ResumeAfterStart_repeats;
    return inspectionDefectType;
  }
}
