/*
 * Exercises the runtime pieces one at a time: the position-ordered signal queue, the
 * tolerance-filtered repeat height, the shared sequential task queue and its consumer thread, the
 * main memory sizing, the termination thread, the production state and roll ticket, the camera
 * thread start-up and the snapshot recording. Several tests change static state such as
 * GD.Settings, GD.Memory, GD.Production, nqDirectory.BasePath and SequentialTasks.ConcurrentTasks,
 * and they restore or dispose it in finally blocks. The "GD" collection keeps xunit from running
 * these tests in parallel with one another. The camera test repeats the start-up order step by
 * step: reload, thread construction, camera init, memory resize, then start and switch to Running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using AuxiliaryFunctions;
using Native;
using TubeBase;
using TubeBase.ImageProcessing;
using TubeBase.SystemQueues;
using TubeHardware;
using TubeScan;
using TubeSystem;
using TubeSystem.Threads.DataProcessing;
using Xunit;

namespace Tests
{
  /// <summary>GD's runtime: signal queues, the repeat height, the task queue, the main memory, the termination thread,
  /// the camera thread on the uEye stand-in, the snapshot recording.</summary>
  [Collection("GD")]
  public class TubeBaseRuntimeTests
  {
    /// <summary>
    /// Builds a signal entry for the queue tests; unless told otherwise it is not skippable and
    /// comes from INSPECTION.
    /// </summary>
    static nqSignalEntry Signal(long position, int repeat, bool skippable = false, EntrySource source = EntrySource.INSPECTION)
    {
      return new nqSignalEntry { SignalPosition = position, RepeatID = repeat, IsSkipable = skippable, SignalSource = source };
    }

    [Fact]
    public void SignalsAreInsertedByPositionRemovedAndReachedWhenTheCameraPassesThem()
    {
      var outputs = new List<bool>();
      // Capacity 8; the lambdas tell the queue where each entry's position, repeat id, skippable
      // flag and function live, and every switch of the output is appended to outputs.
      var queue = new nqRingBufferWithPriority<nqSignalEntry, long>(8, e => e.SignalPosition, e => e.RepeatID, e => e.IsSkipable, e => e.func, outputs.Add);
      var reached = new List<Tuple<int, long, long>>();
      queue.EvtReachedSignal += (s, camera, position) => reached.Add(Tuple.Create(s.RepeatID, camera, position));

      // Inserted out of order: 1000, 3000, then 2000, which is the only skippable Workflow signal,
      // then 2040.
      foreach (var s in new[] { Signal(1000, 1), Signal(3000, 3), Signal(2000, 2, true, EntrySource.Workflow), Signal(2040, 4) })
      {
        var entry = s;
        // The foreach variable cannot be passed by ref, hence the copy into entry.
        queue.OrderedInsertWithTolerance(ref entry, 50);
      }
      // 2040 lies within 50 of 2000: it keeps its place behind it
      Assert.Equal("1,2,4,3", string.Join(",", queue.ToString().Split('\n').Select(l => l.Split('(')[1].Split(',')[0].Replace("repeat ", ""))));

      // Camera at 999 is one line short of the first signal at 1000, so nothing is reached and no
      // output is set; the 2 is how many stripes the output stays on.
      Assert.False(queue.Process(out bool set, 999, 2, true, -1));
      Assert.False(set);
      // At 1000 the signal is reached; the event reports repeat 1 with camera and signal position
      // both 1000.
      Assert.True(queue.Process(out set, 1000, 2, true, -1));
      Assert.True(set);
      Assert.Equal(Tuple.Create(1, 1000L, 1000L), reached.Single());
      // the output stays on for two stripes
      Assert.False(queue.Process(out set, 1010, 2, true, -1));
      // 1010 is the first stripe after the signal, with the output still on, and the call returns
      // false. 1020 ends the second, so the output is switched off and the call returns true. That
      // leaves outputs as on, then off.
      Assert.True(queue.Process(out set, 1020, 2, true, -1));
      Assert.Equal(new[] { true, false }, outputs);

      // Only repeat 2 is skippable, so it is skipped and repeat 4 is refused; after also removing
      // repeat 4, just repeat 3 remains, hence the count of 1.
      Assert.True(queue.SkipWorkflowSignal(2));
      Assert.False(queue.SkipWorkflowSignal(4));
      queue.RemoveEntries(e => e.RepeatID == 4, true);
      Assert.Equal(1, queue.Count());
      // a dynamic stop distance gives the signal that many lines early
      Assert.True(queue.Process(out set, 2900, 1, true, 100));
      Assert.Equal(Tuple.Create(3, 2900L, 3000L), reached.Last());
      Assert.Equal(0, queue.Count());

      // Enqueue appends without ordering; ClearOldEntries(6000) then drops the entry at 5000,
      // which lies behind that position.
      var late = Signal(5000, 5);
      queue.Enqueue(ref late);
      queue.ClearOldEntries(6000);
      Assert.Equal(0, queue.Count());
    }

    [Fact]
    public void RepeatHeightAverageTakesOnlyValuesWithinTheTolerance()
    {
      var averages = new List<double>();
      // Keeps three values, with 0.1 as tolerance and 1000.0 as the third argument; 1030 passes
      // the check and 1200 does not.
      var height = new nqToleranceQueue<double, double>(3, 0.1, 1000.0);
      height.EvtAverageValue += (old, value) => averages.Add(value);
      Assert.True(height.Push(1030));
      Assert.False(height.Push(1200));
      // The refused 1200 leaves LastAcceptedValue at 1030.
      Assert.Equal(1030, height.LastAcceptedValue);
      // PushOnly stores without the tolerance check, so 1200 now enters the average and 1100
      // becomes the last accepted value.
      height.PushOnly(1200);
      height.PushOnly(1100);
      // the first value has left the three kept
      Assert.Equal((1030 + 1200 + 1100) / 3.0, height.AverageValue, 9);
      Assert.Equal(1100, height.LastAcceptedValue);
      Assert.Equal(3, averages.Count);
    }

    [Fact]
    public void DataProcessingTakesTasksInTheOrderQueuedAndABreakEndsItsLap()
    {
      var taken = new List<SequentialTaskType>();
      // The shared static task collection, consumed as a blocking sequence; all five tasks are
      // queued before the consumer starts, so their order is fixed.
      var tasks = SequentialTasks.ConcurrentTasks;
      nqThread consumer = nqDataProcessingThreadFactory.Instance.CreateThread(id =>
      {
        foreach (SequentialTask task in tasks.GetConsumingEnumerable())
        {
          // The break task ends the foreach, and with it the thread body, so the consumer finishes
          // by itself.
          if (task.TaskType == SequentialTaskType.Break)
            break;
          taken.Add(task.TaskType);
        }
      });
      tasks.Add(new ReinitBlobFilterTask());
      tasks.Add(new NormalInspectionTask { AcquiredLines = new[] { 64, 64 } });
      tasks.Add(new SpecialFromDefectQueueTask());
      tasks.Add(new SpecialShowLastDefaultLiveViewTask());
      tasks.Add(new BreakTask());
      consumer.Start();
      // The consumer has already returned after the break, and TerminateThread is expected to
      // return false for it within 5 s.
      Assert.False(nqBaseThread.TerminateThread(ref consumer, 5000));
      // Each task class maps to its own task type; the break task is not recorded.
      Assert.Equal(new[] { SequentialTaskType.CreateDefaultBlobFilters, SequentialTaskType.ProcessNormalData,
        SequentialTaskType.SpecialDefectImageProcessFromDefectQueueBuffer, SequentialTaskType.SpecialShowLastDefaultLiveView }, taken.ToArray());
    }

    [Fact]
    public void MainMemoryFollowsTheSettingsAndIsKeptWhenTheyShrink()
    {
      // A fresh directory per run, so saved settings from other runs are never read.
      string dir = Path.Combine(Path.GetTempPath(), "gdmem-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      tsSettings before = GD.Settings;
      try
      {
        GD.Settings.NumberOfStripeCamerasExpected = 2;
        GD.Settings.StripeWidthPerCamera = 64;
        GD.Settings.MaxCameraRepeatHeight_lines = 300;
        // Settings are saved and then read back from the same directory, so the reinit sees 2
        // cameras × 64 columns and 300 lines.
        GD.SaveAllSettings(dir);
        // With 300 lines in the settings and 100 passed in, the memory height comes out as 300.
        GD.ReInitFromDirectory(dir, true, false, 100, true);
        tsMemory memory = GD.Memory;
        // the ring keeps the five repeats and 25 lines the live view may lag behind
        Assert.Equal(new[] { 128, 300, 2, 64, 2048 }, new[] { memory.CurrentWidth, memory.CurrentHeight, memory.CurrentNumberOfCameras,
          memory.CurrentStripeWidthPerCamera, memory.StripedBitmapRingBuffer.Height });
        Assert.Equal(2, memory.WhiteBalanceBuffer.Length);
        // The reference image spans RepeatsInReferenceImage repeats of 300 lines each.
        Assert.Equal(GD.SystemSettings.RepeatsInReferenceImage * 300, memory.mReference.Height);

        // smaller settings keep the memory, a higher repeat makes it anew
        GD.Settings.MaxCameraRepeatHeight_lines = 200;
        GD.SaveAllSettings(dir);
        // 200 lines fits the existing 300-line memory, so the same object is kept.
        GD.ReInitFromDirectory(dir, true, false, 100, false);
        Assert.Same(memory, GD.Memory);
        // With the first flag false, even a request for 400 lines keeps the old memory.
        GD.ReInitFromDirectory(dir, false, false, 400, false);
        Assert.Same(memory, GD.Memory);
        // The first flag true together with 400 lines, more than the 300 in place, builds new
        // memory of height 400.
        GD.ReInitFromDirectory(dir, true, false, 400, false);
        Assert.NotSame(memory, GD.Memory);
        Assert.Equal(400, GD.Memory.CurrentHeight);
      }
      finally
      {
        GD.Settings = before;
        // Disposes the memory built here, so later tests do not start with it.
        Termination.SafeDispose(ref GD.Memory);
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void TerminationThreadStopsTheRunningThreadsThenContinues()
    {
      var running = new ManualResetEventSlim();
      bool finish = false;
      // The worker runs until finish is set; Volatile makes the flag written by the termination
      // thread visible to the loop.
      nqThread worker = nqDataProcessingThreadFactory.Instance.CreateThread(id => { running.Set(); while (!Volatile.Read(ref finish)) Thread.Sleep(5); });
      worker.Start();
      Assert.True(running.Wait(5000));
      // Counts only this factory's threads; the worker must be the single one running.
      Assert.Equal(1, nqDataProcessingThreadFactory.Instance.RunningThreadsCount);

      // The window's closing continues through the context of the thread that made the termination thread.
      var continued = new ManualResetEventSlim();
      int runningWhenContinued = -1;
      // window stands in for the UI thread's context and is current while the termination thread
      // is created; the test thread's own context is restored afterwards.
      SynchronizationContext before = SynchronizationContext.Current, window = new SynchronizationContext();
      SynchronizationContext.SetSynchronizationContext(window);
      try
      {
        // The first delegate stops the worker; the second runs afterwards and must see no running
        // data-processing threads and window as its current context. An assert failing there
        // throws off the test thread, so the failure shows up as continued never being set.
        nqSystemThreadsTerminationThreadFactory.Instance.CreateThread(id =>
        {
          Volatile.Write(ref finish, true);
          nqBaseThread.TerminateThread(ref worker, 5000);
        }, id => { runningWhenContinued = nqDataProcessingThreadFactory.Instance.RunningThreadsCount; Assert.Same(window, SynchronizationContext.Current); SynchronizationContext.Current.Post(state => continued.Set(), null); }).Start();
      }
      finally
      {
        SynchronizationContext.SetSynchronizationContext(before);
      }

      // With the base SynchronizationContext, Post queues the callback to the thread pool, so
      // continued is set from there.
      Assert.True(continued.Wait(5000));
      Assert.Equal(0, runningWhenContinued);
    }

    [Fact]
    public void ProductionStartsInNoWorkflowAndItsFirstChangeMakesReady()
    {
      // a new application domain: the program's first sight of the state, untouched by other tests
      AppDomain domain = AppDomain.CreateDomain("first start", null, AppDomain.CurrentDomain.SetupInformation);
      try
      {
        // DoCallBack runs a static method in the new domain; the result returns through
        // SetData/GetData as a string, which can cross domains.
        domain.DoCallBack(FirstStates);
        Assert.Equal("NoWorkflow,MakeReady", domain.GetData("states"));
      }
      finally
      {
        AppDomain.Unload(domain);
      }
    }

    static void FirstStates()
    {
      var state = GD.Production.State;
      // With no current state the first part is an empty string, so the expected text would not
      // match.
      string first = state.Current?.Id.ToString();
      state.ChangeState();
      AppDomain.CurrentDomain.SetData("states", first + "," + state.Current?.Id);
    }

    [Fact]
    public void ARollFinishesInProductionAndTheNextTicketHasTheRollNumberTheProgramCounted()
    {
      var state = GD.Production.State;
      state.Reset();
      // The && stops at the first change that fails; two changes after Reset must reach
      // production.
      Assert.True(state.ChangeState() && state.ChangeState() && state.IsInProduction);
      tsSettings before = GD.Settings;
      try
      {
        // Two cameras of 1000 columns, two lanes, each at 0.1 mm.
        GD.Settings = new tsSettings { StripeWidthPerCamera = 1000, NumberOfStripeCamerasExpected = 2, CameraResolution_mm = 0.1, NumberOfLanes = 2 };
        // Lane 1 starts halfway through the lane coordinate range, so in pixels it must start at
        // half of the used width.
        GD.Settings.Lanes[1].left_pos = tsSettings.LaneCoordinateRange / 2;
        // The ticket made next takes its roll number from this counter: 3.
        GD.Production.RollCounter = 3;
        GD.Production.GenerateNewRollTicket();
        var roll = GD.Production.CurrentRollTicket;
        // The lanes, kept across the used width in lane units, reach the defect file in pixels.
        Assert.Equal(GD.Settings.StripeWidthTotalNumberOfUsedPixels / 2.0, roll.RepeatConfig.InPixels.Lanes[1].Left, 6);
        // Finishing the roll keeps production running; the ticket held in roll shows number 3 and
        // a repeat counter of 0.
        GD.Production.FinishRoll();
        Assert.True(state.IsInProduction);
        Assert.Equal((3, 0), (roll.RollNumber, roll.RepeatCounter));
        Assert.True(roll.UtcFinishTime >= roll.UtcCreationTime);
      }
      finally
      {
        GD.Settings = before;
        state.Reset();
      }
    }

    [Fact]
    public void CameraThreadStartsWithGDsValuesQueuesTheStripesAndReachesTheSignalTheCameraPasses()
    {
      // All program paths hang off BasePath; it points to a temporary directory here and is set
      // back in finally.
      string basePath = nqDirectory.BasePath, dir = Path.Combine(Path.GetTempPath(), "camera-" + Guid.NewGuid().ToString("N"));
      SynchronizationContext context = SynchronizationContext.Current;
      nqDirectory.BasePath = dir;
      uEyeScanThreadClass thread = null;
      var reached = new List<long>();
      nqRingBufferWithPriority<nqSignalEntry, long>.ReachedSignalHandler onReached = (s, camera, position) => reached.Add(camera);
      try
      {
        // TubeScanMain_Load, InitializeAfterGDLoad
        Directory.CreateDirectory(nqDirectory.pathRenlatixConfig);
        // the stripe camera's parameter and white balance files
        File.WriteAllText(Path.Combine(nqDirectory.pathRenlatixConfig, "ueye_SIM1280C_Stripe_0000000001.ini"), "");
        // An 8×8 bitmap saved as the stripe camera's white balance file, next to an empty
        // parameter file.
        using (var white = new Bitmap(8, 8))
          white.Save(Path.Combine(nqDirectory.pathRenlatixConfig, "whtbal_SIM1280C_Stripe_0000000001.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
        GD.ReInitFromDirectory(nqDirectory.pathRenlatixConfig, true, false, 1024, false);
        // made where the window's context is (xunit's would wait for the thread's open operation)
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        thread = new uEyeScanThreadClass(GD.Settings.NumberOfStripeCamerasExpected, GD.SystemSettings.TraversingCameraExpected, GD.StartParams.UseSimulation,
          GD.SystemSettings.EnableStripeCamerasMissingTriggerDetection, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor);
        SynchronizationContext.SetSynchronizationContext(context);
        I2C.RegisterAddressForI2COnStripeCamera = GD.SystemSettings.I2CRegisterAddress;
        // Besides configuring the cameras, this fills StripeWidthPerCamera,
        // CameraSensorHeightOfStripeCameras and the traversing camera's image size through out
        // parameters; the memory sizing below reads them.
        thread.InitCameras(new Dictionary<byte, nqEye.SerialPortType> { { 100, nqEye.SerialPortType.sptI2CxCP }, { 66, nqEye.SerialPortType.sptI2CxLE }, { 98, nqEye.SerialPortType.sptI2CxLE } },
          GD.SystemSettings.StripeCameraConfiguration.ReconnectTimeout_ms, CameraSettings.Instance, GD.Settings.IlluminationSettingsDigitalStrobe,
          GD.Settings.IlluminationSettingsEagleView, GD.SystemSettings.HardwareDefinition.HasFpgaType5M570, GD.Settings.ScanModeInspectionSetting.StripeCamera_EncoderStripeOffset_pulses,
          GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_pulses, 2, GD.SystemSettings.BayerFilter.ColorConversionMode,
          GD.SystemSettings.TraversingCameraConfiguration.CameraImage.BayerFilter.ColorConversionMode, uint.MaxValue, GD.Settings.NoOfStripeBuffers, GD.Settings.MirrorLeftRight,
          GD.Settings.MirrorUpDown, GD.Production.SoftwareTriggerForStripeCamerasEnabled, GD.Settings.NumberOfStripeCamerasExpected, GD.Settings.GetFullNumberOfCamerasExpected(),
          out GD.Settings.StripeWidthPerCamera, GD.Settings.CameraStripeHeight_lines, GD.Settings.ScanModeInspectionSetting.GlobalStripeOffset, GD.Settings.StripeOffsets,
          GD.SystemSettings.StripeCameraConfiguration.HiddenCameraAoiExtensionBottom, 200, out uint timeOutVFD_ms, GD.StartParams.UseSimulation,
          GD.StartParams.ForceUseRealTraversingCameraDuringSimulation, GD.SystemSettings.TraversingCameraExpected, GD.StartParams.TcGuiSimulation,
          GD.Settings.CameraSerialNumberOfTraversingCamera, ref GD.Settings.cameraSerialNumberOfTraversingCamera, GD.Settings.CameraSerialNumberOfCameraIDMinus1,
          GD.SystemSettings.CameraMasterGains, GD.SystemSettings.CameraGainBoosts, out GD.Settings.CameraSensorHeightOfStripeCameras,
          GD.Settings.NumberOfCameraDriverImageBuffersForTraversingCamera, out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth,
          out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight, GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines,
          GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera, GD.Settings.ColorSaturationU, GD.Settings.ColorSaturationV, GD.TCProduction.SoftwareTriggerEnabled,
          GD.Settings.WebViewingSetting.TraversingCameraMirrorLeftRight, GD.Settings.WebViewingSetting.TraversingCameraMirrorUpDown,
          GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationU, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationV,
          GD.Settings.TraversingCameraCameraMasterGainFactor, GD.SystemSettings.TraversingCameraConfiguration.StepperMotor, GD.SystemSettings.StripeCameraConfiguration.CameraHShift,
          GD.SystemSettings.StripeCameraConfiguration.CameraVShift, GD.StartParams.InputSimulationDelayMS, GD.Settings.CameraStripeHeight_lines,
          GD.StartParams.InputSimulationPixelWidth, GD.StartParams.InputSimulationStreamFileNamePattern);
        // The averaging task and the two post-init calls come after InitCameras, which they follow
        // here as well.
        thread.InitializeAveragingTask();
        GD.Settings.InitAfterCameraInitialization();
        GD.Production.InitAfterCameraInitializiation();
        // uEyeThread_ReinitMainMemory
        var image = GD.SystemSettings.TraversingCameraConfiguration.CameraImage;
        // Memory is only replaced when it is too small for the values the cameras have just
        // reported.
        if (tsMemory.IsTooSmall(GD.Memory, GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines, GD.Settings.NumberOfStripeCamerasExpected, GD.Settings.StripeWidthPerCamera,
          GD.Settings.CameraSensorHeightOfStripeCameras, GD.Settings.TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines, GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera, image.ImageWidth, image.ImageHeight))
        {
          Termination.SafeDispose(ref GD.Memory);
          GD.Memory = new tsMemory(GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines, GD.Settings.NumberOfStripeCamerasExpected, GD.Settings.StripeWidthPerCamera,
            GD.Settings.CameraSensorHeightOfStripeCameras, GD.Settings.TraversingCamera_MaxDistanceBetweenImages_StripeCameraLines, GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera, image.ImageWidth, image.ImageHeight);
        }
        thread.stripedBitmapRingBufferSnapshot = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(0, GD.Memory.StripedBitmapRingBuffer.Height);
        GD.Production.UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();
        thread.CalculateColorCorrForStripeCameras(GD.Production.UseWhiteBalanceShadowBuffer, GD.Memory.WhiteBalanceBuffer, GD.Memory.WhiteBalanceShadowBuffer, GD.Settings.WhiteBalBlueAverage,
          GD.Settings.WhiteBalGreenAverage, GD.Settings.WhiteBalRedAverage, GD.Settings.MirrorUpDown, GD.Settings.MirrorLeftRight, GD.Settings.ScanModeInspectionSetting.BackingBarIsAngled, false);
        // The memory's stripe width must match what InitCameras wrote back into the settings.
        Assert.Equal(GD.Settings.StripeWidthPerCamera, GD.Memory.CurrentStripeWidthPerCamera);

        // a defect signal three stripes ahead of the camera
        int stripe = GD.Settings.CameraStripeHeight_lines;
        long start = GD.Statistic.AccumulatedLines0;
        // Example: with 64-line stripes and start 0, the signal sits at 192, the end of the third
        // stripe.
        var signal = Signal(start + 3 * stripe, 7);
        GD.Production.qDefects.Clear();
        GD.Production.qDefects.EvtReachedSignal += onReached;
        GD.Production.qDefects.Enqueue(ref signal);
        // Empties the shared task queue, so only tasks from this camera thread are counted below.
        while (SequentialTasks.ConcurrentTasks.TryTake(out _)) { }

        // StartCameraThreadClassObject, ResumeAcquisition
        thread.MasterCamera.I2C.SendMasterInitialI2CInstructions(-1, GD.Settings.InvertEncoderDirection, GD.SystemSettings.HardwareDefinition.HasFpgaType5M570);
        GD.SetThreadClassObject(thread);
        thread.StartCameraThread();
        // Waits up to 5 s for the thread to leave NotYetStarted before it is switched to Running.
        SpinWait.SpinUntil(() => thread.GetCurrentStripeCameraState() != uEyeThreadClass.State.NotYetStarted, 5000);
        thread.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running, false);
        for (int i = 1; i <= 4; i++)
        {
          // Stripe i ends at start + i × stripe, so the signal is reached with the third stripe,
          // with the camera exactly at its position.
          Assert.True(SequentialTasks.ConcurrentTasks.TryTake(out SequentialTask task, 5000));
          var stripes = Assert.IsType<NormalInspectionTask>(task);
          Assert.Equal((stripe, start + i * stripe), (stripes.AcquiredLines[0], stripes.AccumulatedLines[0]));
        }
        Assert.Equal(new[] { start + 3 * stripe }, reached);
        // A reached signal is taken out of qDefects.
        Assert.Equal(0, GD.Production.qDefects.Count());
        // a stripe a frame, a frame at most every 200 ms of the camera clock (0.1 µs ticks)
        double stripe_m_per_s = stripe * GD.Settings.CameraResolution_mm / 1000 / 0.2;
        Assert.InRange(GD.Statistic.HardwareBasedShortAverageMachineSpeed_m_per_sec, stripe_m_per_s / 5, stripe_m_per_s * 1.01);
      }
      finally
      {
        // thread is null when construction did not happen, hence the ?. call.
        thread?.StopCameraThread(out bool _, out bool _, true);
        // Unsubscribing keeps later signals from reaching this test's list.
        GD.Production.qDefects.EvtReachedSignal -= onReached;
        Termination.SafeDispose(ref GD.Memory);
        // A fresh tsSettings replaces the values InitCameras wrote into the settings through its
        // out parameters.
        GD.Settings = new tsSettings();
        nqDirectory.BasePath = basePath;
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void SnapshotRecordingWritesTheAcceptedRepeatAndWaitsForTheMinimumDistance()
    {
      string dir = Path.Combine(Path.GetTempPath(), "snapshots-" + Guid.NewGuid().ToString("N"));
      // Buffer 0 is 8 columns by 16 lines; each 32-bit pixel gets (row << 8) | column, so the
      // green byte holds the row and the blue byte the column.
      var ring = new ExclusiveNativeBuffer(0, 8, 16, true);
      ring.Lock();
      for (int y = 0; y < 16; y++)
        for (int x = 0; x < 8; x++)
          Marshal.WriteInt32(ring.MemoryPtr, y * ring.Stride + 4 * x, (y << 8) | x);
      ring.Unlock();
      // the repeat wraps round the ring: lines 12..15, 0..3
      ExclusiveNativeSnapshootBuffer repeat = ring.CreateCircularSnapShot(12, 8);
      repeat.ColumnsInUse = 8;
      var stopped = new ManualResetEventSlim();
      try
      {
        // Buffer 1 has 10 lines, enough for an 8-line repeat; the 100 is the distance checked
        // below, and names begin with "job".
        using (var recording = new nqSnapshotRecordingClass(new ExclusiveNativeBuffer(1, 8, 10), true, "job", 100, 0.5, dir, (ImageFileFormat)"png"))
        {
          recording.ThreadStop += id => stopped.Set();
          Assert.True(recording.CanAcceptSnapshot(0));
          // Accepted at position 2000 with repeat id 7, which ends the file name.
          recording.AcceptSnaphsot(2000, repeat, 7);
          // Waits up to 5 s until a snapshot at 2100 is possible again; 2099 lies closer than 100
          // to 2000 and stays refused.
          SpinWait.SpinUntil(() => recording.CanAcceptSnapshot(2100), 5000);
          Assert.False(recording.CanAcceptSnapshot(2099));
        }
        // Disposing at the using's end stops the recording thread; ThreadStop signals that, after
        // which the file is read.
        Assert.True(stopped.Wait(5000));
        string file = Assert.Single(Directory.GetFiles(dir));
        Assert.StartsWith("job_", Path.GetFileName(file));
        Assert.EndsWith("_1.0m_7.png", file);
        using (var bitmap = new Bitmap(file))
        {
          Assert.Equal((8, 8), (bitmap.Width, bitmap.Height));
          Assert.Equal((12 << 8) | 3, bitmap.GetPixel(3, 0).ToArgb() & 0xFFFFFF);
          Assert.Equal((3 << 8) | 5, bitmap.GetPixel(5, 7).ToArgb() & 0xFFFFFF);
        }
      }
      finally
      {
        Directory.Delete(dir, true);
      }
    }
  }
}
