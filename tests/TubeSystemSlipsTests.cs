/*
 * Pins down results in TubeSystem: order status casts, defect lookup, the workflow signal queue,
 * waste states, net counters, buffer appending, live position callbacks and word-to-byte packing.
 * Most tests build their input with the class's NewDefectsData, PopulatedQueue and Translate
 * helpers, then check one result.
 */
using System.Collections.Generic;
using System.Linq;
using Native;
using TubeSystem;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.NetCounters;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The slips of TubeSystem that gave wrong results.
  /// </summary>
  public partial class TubeSystemTests
  {
    [Fact]
    public void OrderStatusCastsFindTheirInstances()
    {
      // A cast from a string or a number yields the static instance itself, which is why
      // Assert.Same holds.
      Assert.Same(nqOrderStatus.Skipped, (nqOrderStatus)"skipped");
      Assert.Same(nqOrderStatus.None, (nqOrderStatus)0);
    }

    [Fact]
    public void FindDefectReportsTheLaneOfAnAcceptedDefect()
    {
      var data = NewDefectsData();
      data.AddLaneDefect(1, 7);
      // Toggling accepts the found defect, and the search after it must still report lane 1.
      data.ToggleDefect(data.FindDefect(7, 3), 3);

      SelectedDefectEntry found = data.FindDefect(7, 3);

      Assert.Equal((1, DefectAcceptedState.Accepted), (found.Lane, found.State));
    }

    [Fact]
    public void ClearedSignalQueueIsEmptyAndSeesANewSignal()
    {
      nqWorkflowSignalQueue queue = PopulatedQueue();
      Translate(queue, 12);

      queue.Clear();
      Assert.Equal(0, queue.Count);
      queue.EnqueueWorkflowSignal(20, 10, 0, 0, 0, 0, 0);
      // The signal enqueued after Clear is the first one peeked, at position 20.
      Assert.Equal(20.0, queue.Peek().DefectPosition);
    }

    [Fact]
    public void LastSignalIsTranslatedOnlyOnce()
    {
      nqWorkflowSignalQueue queue = PopulatedQueue();
      // Translating up to 12 yields the signals at 12 and 15; a second pass up to 13 yields
      // nothing, so the last signal is not handed out again.
      Assert.Equal(new[] { 12.0, 15.0 }, Translate(queue, 12));

      Assert.Empty(Translate(queue, 13));
    }

    [Fact]
    public void WasteNamesOf012AreTheStatesTheCalculationProduces()
    {
      // TubeScan's non-automatic mode hands every defect on as Detected: it is recorded.
      var data = NewDefectsData();
      data.SetCurrentPosition(false, 4);
      data.rmwAddLaneDefectOnCurrentPosition(1, 0, WasteState.Detected);
      Assert.Equal(new[] { 4.0 }, data.Defects[0].Select(d => d.DefectPosition));

      // Its automatic mode records lanes that the calculation put into waste.
      var control = new WasteOperationControl();
      var results = new uint[20];
      results[0] = 1;
      // Lane 0 has a result of 1 and lane 1 has 0, with the second array filled with
      // uint.MaxValue; only lane 0 ends in one of the three waste states.
      control.ProcessStates(1, 1, false, results, Enumerable.Repeat(uint.MaxValue, 20).ToArray(), 2);
      Assert.NotEqual(WasteState.None, control[0] & (WasteState.Detected | WasteState.PrecautionaryArea | WasteState.UserPrecautionaryArea));
      Assert.Equal(WasteState.None, control[1] & (WasteState.Detected | WasteState.PrecautionaryArea | WasteState.UserPrecautionaryArea));
    }

    [Fact]
    public void SignalQueueFollowsTheSyncPosition()
    {
      var data = NewDefectsData();
      data.AddLaneDefect(0, 12);
      data.AddLaneDefect(0, 15);
      var queue = new nqWorkflowSignalQueue(10);

      // With repeat index 20 the queue stays empty, and Peek then returns null instead of
      // throwing.
      queue.PopulateQueue(100, 0, 10, 0, 200, 100, 300, 0, 0, data, 2, new RewinderSyncInfo { TubeScanRepeatIndex = 20 }, false);

      Assert.Equal(0, queue.Count);
      Assert.Null(queue.Peek());

      // A new sync position moves the defect queue's repeats as it moves the stop queue's.
      queue = PopulatedQueue();
      double[] before = queue.Select(s => s.EnqueueDefectSignalOnRepeatNumber).ToArray();

      queue.AdaptNewSyncPosition(new RewinderSyncInfo { TubeScanRepeatIndex = 3 }, true);

      // AdaptNewSyncPosition with index 3 adds 3 to each signal's repeat number, so 5 becomes 8.
      Assert.Equal(before.Select(r => r + 3), queue.Select(s => s.EnqueueDefectSignalOnRepeatNumber));
    }

    [Fact]
    public void OverflowWasteOfTwoZonesOnOneLaneAddsUp()
    {
      var data = NewDefectsData();
      data.LaneWaste[0].Add(new nqWasteStartStop { Start = 10, Stop = 20 });
      data.Workflow.AddUserWasteZone(false, 10, 12, 0, 0);
      data.Workflow.AddUserWasteZone(false, 15, 17, 0, 0);
      // a null entry ends the lane's defect list
      data.Defects[0].Add(null);
      var counters = new WebNetCountersSupport();

      counters.calculateNetCounters(data, 2);

      // The overall count of 6 covers both zones inside the lane's waste from 10 to 20, and the
      // lane's own counter agrees.
      Assert.Equal(6, counters.NotAcceptedOverflowDefectsCount);
      Assert.Equal(6, counters.Lanes[0].NotAcceptedOverflowDefectsCount);
    }

    [Fact]
    public void AWholePartIsAppendedFromRowZero()
    {
      // A part that is first and last is the whole: the rows counted for the image before do not count.
      var snapshot = new ExclusiveNativeSnapshootBuffer(0, 4, 16);
      int rows = 5;
      long next = nqUtilities.AppendBufferContinuousSkipFull(true, true, snapshot, 2, 0, 8, ref rows);
      // rows ends as 8, the part's own rows, not 5 + 8, and the returned next value is 10.
      Assert.Equal((8, 10L), (rows, next));
    }

    [Fact]
    public void NextDefectIsReachedOnlyForRealDefects()
    {
      var data = NewDefectsData();
      var reached = new List<(double defect, double at)>();
      // Each callback records the defect reached together with the live position at that moment.
      data.NextDefectReached = entry => reached.Add((entry.DefectPosition, data.Position));
      data.LivePositionSetToMaximum(0, 30);
      data.AddLaneDefect(0, 5);

      for (int i = 0; i < 12; i++)
        data.LivePositionIncrement(2);

      Assert.NotEmpty(reached);
      // Every callback must be for the defect at 5 and must come at a position no later than 5.
      Assert.All(reached, r => Assert.True(r.defect == 5 && r.at <= 5, r.ToString()));
    }

    [Fact]
    public void WordToByteConversionStaysWithinItsRows()
    {
      // 8 pixels a row in word form (two a 32-bit word), packed to two words a row.
      using (var words = new ExclusiveNativeBuffer(0, 8, 2))
      using (var bytes = new ExclusiveNativeBuffer(1, 2, 4))
      {
        words.Lock();
        bytes.Lock();
        unsafe
        {
          uint* w = (uint*)words.MemoryPtr.ToPointer();
          for (int row = 0; row < 2; row++)
            for (int i = 0; i < 4; i++)
              w[row * 8 + i] = (uint)(((row * 10 + 2 * i + 2) << 16) | (row * 10 + 2 * i + 1));
          uint* b = (uint*)bytes.MemoryPtr.ToPointer();
          for (int i = 0; i < 8; i++)
            b[i] = 0xEEEEEEEE;
        }
        words.Unlock();
        bytes.Unlock();
        words.ColumnsInUse = 8;
        words.RowsInUse = 2;

        nqUtilities.ConvertChannelSIMDWordToByte(words, bytes);

        bytes.Lock();
        uint[] packed = new uint[8];
        unsafe
        {
          for (int i = 0; i < 8; i++)
            packed[i] = ((uint*)bytes.MemoryPtr.ToPointer())[i];
        }
        bytes.Unlock();
        // Row 0 packs 1 to 8 into 0x04030201 and 0x08070605, and row 1 packs 11 to 18; the last
        // four words keep 0xEE, so nothing is written past the two rows.
        Assert.Equal(new uint[] { 0x04030201, 0x08070605, 0x0E0D0C0B, 0x1211100F, 0xEEEEEEEE, 0xEEEEEEEE, 0xEEEEEEEE, 0xEEEEEEEE }, packed);
      }
    }
  }
}
