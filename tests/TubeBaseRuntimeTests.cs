using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AuxiliaryFunctions;
using TubeBase;
using TubeBase.SystemQueues;
using TubeSystem;
using TubeSystem.Threads.DataProcessing;
using Xunit;

namespace Tests
{
  /// <summary>GD's runtime: signal queues, the repeat height, the task queue, the main memory, the termination thread.</summary>
  [Collection("GD")]
  public class TubeBaseRuntimeTests
  {
    static nqSignalEntry Signal(long position, int repeat, bool skippable = false, EntrySource source = EntrySource.INSPECTION)
    {
      return new nqSignalEntry { SignalPosition = position, RepeatID = repeat, IsSkipable = skippable, SignalSource = source };
    }

    [Fact]
    public void SignalsAreInsertedByPositionRemovedAndReachedWhenTheCameraPassesThem()
    {
      var outputs = new List<bool>();
      var queue = new nqRingBufferWithPriority<nqSignalEntry, long>(8, e => e.SignalPosition, e => e.RepeatID, e => e.IsSkipable, e => e.func, outputs.Add);
      var reached = new List<Tuple<int, long, long>>();
      queue.EvtReachedSignal += (s, camera, position) => reached.Add(Tuple.Create(s.RepeatID, camera, position));

      foreach (var s in new[] { Signal(1000, 1), Signal(3000, 3), Signal(2000, 2, true, EntrySource.Workflow), Signal(2040, 4) })
      {
        var entry = s;
        queue.OrderedInsertWithTolerance(ref entry, 50);
      }
      // 2040 lies within 50 of 2000: it keeps its place behind it
      Assert.Equal("1,2,4,3", string.Join(",", queue.ToString().Split('\n').Select(l => l.Split('(')[1].Split(',')[0].Replace("repeat ", ""))));

      Assert.False(queue.Process(out bool set, 999, 2, true, -1));
      Assert.False(set);
      Assert.True(queue.Process(out set, 1000, 2, true, -1));
      Assert.True(set);
      Assert.Equal(Tuple.Create(1, 1000L, 1000L), reached.Single());
      // the output stays on for two stripes
      Assert.False(queue.Process(out set, 1010, 2, true, -1));
      Assert.True(queue.Process(out set, 1020, 2, true, -1));
      Assert.Equal(new[] { true, false }, outputs);

      Assert.True(queue.SkipWorkflowSignal(2));
      Assert.False(queue.SkipWorkflowSignal(4));
      queue.RemoveEntries(e => e.RepeatID == 4, true);
      Assert.Equal(1, queue.Count());
      // a dynamic stop distance gives the signal that many lines early
      Assert.True(queue.Process(out set, 2900, 1, true, 100));
      Assert.Equal(Tuple.Create(3, 2900L, 3000L), reached.Last());
      Assert.Equal(0, queue.Count());

      var late = Signal(5000, 5);
      queue.Enqueue(ref late);
      queue.ClearOldEntries(6000);
      Assert.Equal(0, queue.Count());
    }

    [Fact]
    public void RepeatHeightAverageTakesOnlyValuesWithinTheTolerance()
    {
      var averages = new List<double>();
      var height = new nqToleranceQueue<double, double>(3, 0.1, 1000.0);
      height.EvtAverageValue += (old, value) => averages.Add(value);
      Assert.True(height.Push(1030));
      Assert.False(height.Push(1200));
      Assert.Equal(1030, height.LastAcceptedValue);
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
      var tasks = SequentialTasks.ConcurrentTasks;
      nqThread consumer = nqDataProcessingThreadFactory.Instance.CreateThread(id =>
      {
        foreach (SequentialTask task in tasks.GetConsumingEnumerable())
        {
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
      Assert.False(nqBaseThread.TerminateThread(ref consumer, 5000));
      Assert.Equal(new[] { SequentialTaskType.CreateDefaultBlobFilters, SequentialTaskType.ProcessNormalData,
        SequentialTaskType.SpecialDefectImageProcessFromDefectQueueBuffer, SequentialTaskType.SpecialShowLastDefaultLiveView }, taken.ToArray());
    }

    [Fact]
    public void MainMemoryFollowsTheSettingsAndIsKeptWhenTheyShrink()
    {
      string dir = Path.Combine(Path.GetTempPath(), "gdmem-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      tsSettings before = GD.Settings;
      try
      {
        GD.Settings.NumberOfStripeCamerasExpected = 2;
        GD.Settings.StripeWidthPerCamera = 64;
        GD.Settings.MaxCameraRepeatHeight_lines = 300;
        GD.SaveAllSettings(dir);
        GD.ReInitFromDirectory(dir, true, false, 100, true);
        tsMemory memory = GD.Memory;
        Assert.Equal(new[] { 128, 300, 2, 64, 512 }, new[] { memory.CurrentWidth, memory.CurrentHeight, memory.CurrentNumberOfCameras,
          memory.CurrentStripeWidthPerCamera, memory.StripedBitmapRingBuffer.Height });
        Assert.Equal(2, memory.WhiteBalanceBuffer.Length);
        Assert.Equal(GD.SystemSettings.RepeatsInReferenceImage * 300, memory.mReference.Height);

        // smaller settings keep the memory, a higher repeat makes it anew
        GD.Settings.MaxCameraRepeatHeight_lines = 200;
        GD.SaveAllSettings(dir);
        GD.ReInitFromDirectory(dir, true, false, 100, false);
        Assert.Same(memory, GD.Memory);
        GD.ReInitFromDirectory(dir, false, false, 400, false);
        Assert.Same(memory, GD.Memory);
        GD.ReInitFromDirectory(dir, true, false, 400, false);
        Assert.NotSame(memory, GD.Memory);
        Assert.Equal(400, GD.Memory.CurrentHeight);
      }
      finally
      {
        GD.Settings = before;
        Termination.SafeDispose(ref GD.Memory);
        Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void TerminationThreadStopsTheRunningThreadsThenContinues()
    {
      var running = new ManualResetEventSlim();
      bool finish = false;
      nqThread worker = nqDataProcessingThreadFactory.Instance.CreateThread(id => { running.Set(); while (!Volatile.Read(ref finish)) Thread.Sleep(5); });
      worker.Start();
      Assert.True(running.Wait(5000));
      Assert.Equal(1, nqDataProcessingThreadFactory.Instance.RunningThreadsCount);

      // The window's closing continues through the context of the thread that made the termination thread.
      var continued = new ManualResetEventSlim();
      int runningWhenContinued = -1;
      SynchronizationContext before = SynchronizationContext.Current, window = new SynchronizationContext();
      SynchronizationContext.SetSynchronizationContext(window);
      try
      {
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

      Assert.True(continued.Wait(5000));
      Assert.Equal(0, runningWhenContinued);
    }
  }
}
