/*
 * Runs TubeSystem's jobs through its public calls. These cover waste states becoming roll-map
 * waste, the production state cycle, finding and accepting defects with binary and XML round
 * trips, roll ticket storage, net counters feeding an order, rewinder signal queues, queue
 * folders, camera stream recording and clearing user changes. xUnit builds a new instance for each
 * test, so each test writes under its own temp folder, made in the constructor and deleted in
 * Dispose. The production StateManager is a single shared instance, so its test resets it first
 * and detaches its handler in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TubeContracts.Structs;
using TubeRollHistory;
using TubeStorage.Binary;
using TubeStorage.Xml;
using TubeSystem;
using TubeSystem.CameraLiveStream;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Objects.Workflow;
using TubeSystem.StateManager;
using TubeSystem.StateManager.Production;
using TubeSystem.Workflow;
using TubeSystem.Workflow.DirectoryQueues;
using TubeSystem.Workflow.NetCounters;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The jobs of TubeSystem, through its classes as TubeScan and TubeWpfControls join them.
  /// </summary>
  public partial class TubeSystemTests : IDisposable
  {
    /// <summary>
    /// The GUID suffix gives each instance its own folder, so files from one test never meet
    /// another's.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "TubeSystemTests_" + Guid.NewGuid().ToString("N"));

    public TubeSystemTests() { Directory.CreateDirectory(dir); }

    /// <summary>
    /// The delete is recursive, and an IOException such as a file still open is swallowed so
    /// cleanup cannot fail a test that has already run.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

    private static DefectsData NewDefectsData()
    {
      // Neither registrar has a presenter set here, unlike the WPF tests, which attach one to
      // record notifications.
      return new DefectsData(new nqDefectPresentersRegistrar(), new nqBookmarksPresentersRegistrar());
    }

    private static RollTicket NewTicket(string product, int rollNumber)
    {
      // Two lanes of width 150, the second starting at 150; Job4 checks that Lanes[1].Left of 150
      // survives both storage forms.
      var lanes = new[] { new LaneSize(0, 150), new LaneSize(150, 150) };
      // TicketName joins product and roll number, so "Sealed" and 4 give "Sealed4", the file name
      // Job7 expects in the queue folder.
      return new RollTicket(product, rollNumber, new RepeatConfig(500, 300, 0.1, 2, 1, false, lanes)) { TicketName = product + rollNumber };
    }

    // TubeScan writes the .tbp and TubeWpfControls reads it back into its own DefectsData.
    private static T WriteAndRead<T>(string file, object written, Func<BinaryReader, BinaryTypeIO, T> read)
    {
      // Writer and reader are each built from the same registrar instance, so the reader resolves
      // every type the writer can write.
      var io = new BinaryTypeIO(nqRegisterKnownBinaryTubeScanTypes.Instance);
      using (var writer = new BinaryWriter(new FileStream(file, FileMode.Create)))
      {
        // WriteStart comes before any object, mirrored by ReadStart on the read side before the
        // callback reads.
        io.WriteStart(writer);
        // DefectsData goes through its own IBinaryAccess.BinaryWrite and must come back through
        // BinaryRead in the callback; other objects pair io.BinaryWrite with io.BinaryRead.
        if (written is DefectsData) ((IBinaryAccess)written).BinaryWrite(io, writer);
        else io.BinaryWrite(writer, written);
      }
      // The writer's using block has closed the file, so the whole stream is there to read.
      using (var reader = new BinaryReader(new FileStream(file, FileMode.Open)))
      {
        var readIO = new BinaryTypeIO(nqRegisterKnownBinaryTubeScanTypes.Instance);
        readIO.ReadStart(reader);
        return read(reader, readIO);
      }
    }

    [Fact]
    public void Job1_WasteStatesOfLanesAndWebBecomeWasteRangesOfTheRollMap()
    {
      var control = new WasteOperationControl();
      var data = NewDefectsData();
      // A mask of all ones in 20 words against one of all zeros; with the zero mask lane 0's
      // result of 0 adds nothing.
      uint[] all = Enumerable.Repeat(0xFFFFFFFFu, 20).ToArray(), none = new uint[20];
      // Lane 0 reports a defect three times in a row, then its count is masked away.
      var steps = new[] { (1u, all), (1u, all), (1u, all), (0u, none), (0u, none) };
      foreach (var (result, masks) in steps)
      {
        var results = new uint[20];
        results[0] = result;
        control.ProcessStates(2, 1, false, results, masks, 2);
        // The position is advanced before the states are added, so the five steps land at
        // positions 1 to 5, not 0 to 4.
        data.IncrementCurrentPositionAndMaximum(false);
        for (int lane = 0; lane < 2; lane++)
          data.rmwAddLaneDefectOnCurrentPosition(lane + 1, 0, control[lane]);
        // Web waste is added on every step; GetWasteMask(2) of 1 and GetWasteMask(4) of 0 show it
        // covered position 2 but not 4.
        data.AddWebWaste(control.WebWasteState);
      }

      Assert.Equal(WasteState.None, control[0]);
      Assert.Equal(new[] { 1.0 }, data.Defects[0].Select(d => d.DefectPosition));
      Assert.Equal((2.0, 3.0), (data.LaneWaste[0][0].Start, data.LaneWaste[0][0].Stop));
      Assert.Empty(data.LaneWaste[1]);
      Assert.Equal(1u, data.GetWasteMask(2));
      Assert.Equal(0u, data.GetWasteMask(4));
    }

    [Fact]
    public void Job2_ProductionStateGoesFromNoWorkflowToMakeReadyAndInProductionAndBack()
    {
      // A shared singleton, so Reset returns it to its first state whatever an earlier test left.
      var manager = StateManager<ProductionState, IProductionState>.Instance;
      var seen = new List<IProductionState>();
      Action<IProductionState> record = seen.Add;
      manager.StateChanged += record;
      try
      {
        // Reset raises StateChanged too, which is why NoWorkflow is the first entry recorded.
        manager.Reset();
        Assert.True(manager.ChangeState());
        Assert.True(manager.ChangeState());
        Assert.True(manager.IsInProduction);
        // A third change goes back to MakeReady, not to NoWorkflow, so after Reset the state
        // alternates between MakeReady and InProduction.
        Assert.True(manager.ChangeState());
        Assert.False(manager.IsInProduction);
      }
      finally
      {
        manager.StateChanged -= record;
      }
      Assert.Equal(new IProductionState[] { ProductionStates.NoWorkflow, ProductionStates.MakeReady, ProductionStates.InProduction, ProductionStates.MakeReady }, seen);
    }

    [Fact]
    public void Job3_DefectsAreFoundAcceptedAndReachedAndTheRollMapFilesReadBack()
    {
      var data = NewDefectsData();
      var reached = new List<double>();
      data.NextDefectReached = entry => reached.Add(entry.DefectPosition);
      data.LivePositionSetToMaximum(0, 30);
      data.SetCurrentPosition(false, 5);
      data.AddLaneDefectOnCurrentPosition(1);
      data.SetCurrentPosition(false, 9);
      data.AddLaneDefectOnCurrentPosition(0);
      // Lane argument 2 means index 1, so this range lands in LaneWaste[1]; the stop at 12 closes
      // it, and after the round trip it reads 9.0 to 11.0.
      data.rmwAddLaneDefectOnCurrentPosition(2, 0, WasteState.Waste | WasteState.Start);
      data.SetCurrentPosition(false, 12);
      data.rmwAddLaneDefectOnCurrentPosition(2, 0, WasteState.Stop);
      data.Bookmarks.AddNewInspectionOnBookmark(4);
      // Inspection counts as off from 0: the on mark at 4 closes that span, and the off mark at 20
      // with no later on stays open up to double.MaxValue.
      data.Bookmarks.AddNewInspectionOffBookmark(20);
      data.Workflow.AddUserWasteZone(false, 14, 16, 0, 1);

      SelectedDefectEntry found = data.FindDefect(9, 2);
      Assert.Equal((0, DefectAcceptedState.NotAccepted), (found.Lane, found.State));
      // One toggle turns the not accepted defect at 9 into an accepted one.
      Assert.Equal(DefectAcceptedState.Accepted, data.ToggleDefect(found, 2));
      Assert.Equal(new[] { 5.0, 9.0, 12.0 }, data.Bookmarks.RedCollection);
      data.AddLaneDefect(0, 17);
      // The new ignore zone covers 17 on lane 0, so toggling the defects in it accepts the one
      // just added; AcceptedDefects[0] later holds 9 and 17.
      data.Workflow.ToggleDefectsInIgnoreZone(data.Workflow.AddUserIgnoreZone(17, 18, 0, 0));

      data.SetCurrentPosition(false, 0);
      // Ten steps of 2 move the live position from 0 to 20, past 5 and 9; only the unaccepted
      // defect at 5 raises NextDefectReached.
      for (int i = 0; i < 10; i++)
        data.LivePositionIncrement(2);
      Assert.Contains(5.0, reached);
      Assert.DoesNotContain(9.0, reached);

      var tbp = WriteAndRead(Path.Combine(dir, "rollmap.tbp"), data, (reader, io) =>
      {
        var loaded = NewDefectsData();
        ((IBinaryAccess)loaded).BinaryRead(io, reader, 0);
        return loaded;
      });
      Assert.Equal((9.0, 11.0), (tbp.LaneWaste[1][0].Start, tbp.LaneWaste[1][0].Stop));
      Assert.Equal(new[] { (0.0, 4.0), (20.0, double.MaxValue) }, tbp.Bookmarks.InspectionOffOnCollection.Select(o => (o.Off, o.On)));

      // The workflow's binary form is written and the read result ignored; only the file it leaves
      // matters here.
      WriteAndRead(Path.Combine(dir, "rollmap.wbp"), data.Workflow, (reader, io) => 0);
      DefectWorkflowData workflow = DefectWorkflowData.LoadDefectsDataFromFile(Path.Combine(dir, "rollmap.wxp"));
      Assert.Equal(new[] { 9.0, 17.0 }, workflow.AcceptedDefects[0].Select(d => d.DefectPosition));
      Assert.Equal((14.0, 16.0), (workflow.UserWasteZoneCollection[0].Start, workflow.UserWasteZoneCollection[0].Stop));

      // One lane is disabled alongside the zones, so the XML holds more than the zones the load
      // below checks.
      var wxp = new TubeScanWorkflow { UserWasteZones = data.Workflow.UserWasteZoneCollection.ToList(), UserDisabledLanes = new[] { 1 } };
      CustomXmlSerializer.SerializeToFile(wxp, Path.Combine(dir, "rollmap.wxp"), CustomXmlSerializer.EncodingEnum.HighAscii, "Test", null, FileOptions.None);
      var zone = TubeScanWorkflow.LoadFromFile(Path.Combine(dir, "rollmap.wxp")).UserWasteZones.Single();
      Assert.Equal((14.0, 16.0, 0, 1), (zone.Start, zone.Stop, zone.LaneStart, zone.LaneStop));
    }

    [Fact]
    public void Job4_RollTicketWithItsOrderStatusIsStoredAndLoaded()
    {
      RollTicket ticket = NewTicket("Labels", 3);
      ticket.OrderStatus = nqOrderStatus.Skipped;
      ticket.RepeatCounter = 40;

      var text = new RollTicket();
      text.Load(ticket.Store());
      RollTicket binary = WriteAndRead(Path.Combine(dir, "ticket.bin"), ticket, (reader, io) => (RollTicket)io.BinaryRead(reader));

      foreach (RollTicket loaded in new[] { text, binary })
      {
        // Assert.Same checks identity, so both loads must give back the shared
        // nqOrderStatus.Skipped object rather than an equal copy.
        Assert.Same(nqOrderStatus.Skipped, loaded.OrderStatus);
        // RollName comes from the roll number ("Roll 3"), not from TicketName "Labels3".
        Assert.Equal((ticket.RollId, "Roll 3", 150.0, 40), (loaded.RollId, loaded.RollName, loaded.RepeatConfig.Lanes[1].Left, loaded.RepeatCounter));
      }
    }

    [Fact]
    public void Job5_NetCountersOfLanesGoIntoTheRollAndTheOrder()
    {
      RollTicket ticket = NewTicket("Order5", 1);
      var order = new Order();
      order.AddRoll(ticket, store: false);

      var data = NewDefectsData();
      data.AddLaneDefect(0, 2);
      data.AddLaneDefect(1, 7);
      data.ToggleDefect(data.FindDefect(7, 2), 2);
      // This user waste zone on lane 0 covers the defect at 2.
      data.Workflow.AddUserWasteZone(false, 2, 4, 0, 0);
      var counters = new WebNetCountersSupport(ticket);
      counters.calculateNetCounters(data, 2);
      // Lane 0's difference is -2, and lane 1, whose defect at 7 was accepted, comes to +1.
      Assert.Equal((-2L, 1L), (counters.Lanes[0].TotalDifference, counters.Lanes[1].TotalDifference));

      // Handed on as the net-counter channel does: the binary form read into the shared instance.
      var io = new BinaryTypeIO(nqRegisterKnownBinaryTubeScanTypes.Instance);
      var stream = new MemoryStream();
      io.BinaryWriteData(new BinaryWriter(stream), counters);
      // The write leaves the stream at its end, so it is rewound before ReadObjectData fills the
      // existing CommunicationInstance.
      stream.Position = 0;
      io.ReadObjectData(new BinaryReader(stream), WebNetCountersSupport.CommunicationInstance);

      var history = new PdfRollDefectHistory(100, 4, 2);
      for (int repeat = 0; repeat < 10; repeat++)
        history.IncrementRepeatAndLabelCounters(1, 2, new LANEstruc[2], true);
      order.UpdateRollCounters(history, 1, 2, false);

      // Each lane's count is the ten repeats counted in history plus its difference: 10 - 2 = 8
      // and 10 + 1 = 11, which sum to the 19 below.
      Assert.Equal(new[] { 8, 11 }, order.RollCounters[0].CountersPerLane.Take(2).Select(c => c.NettoLabelCount));
      Assert.Equal((19L, 9), (order.TotalNettoLabels, order.TotalNettoRepeats));

      // A roll the order does not hold yet changes nothing.
      order.UpdateRollCounters(history, 2, 2, false);
      // Roll number 2 matches no roll of the order, so the totals stay 19 and 9.
      Assert.Equal((19L, 9), (order.TotalNettoLabels, order.TotalNettoRepeats));
    }

    [Fact]
    public void OffMarksKeepInspectionOffAndUserZonesKeepTheirRepeats()
    {
      var data = NewDefectsData();
      // Inspection is off from the start, so a further off mark leaves it off.
      data.Bookmarks.AddNewInspectionOffBookmark(7);
      Assert.Equal(new[] { (0.0, double.MaxValue) }, data.Bookmarks.InspectionOffOnCollection.Select(o => (o.Off, o.On)));
      // Cleared while on, an on mark finds nothing to close.
      data.Bookmarks.AddNewInspectionOnBookmark(10);
      data.Bookmarks.Clear();
      data.Bookmarks.AddNewInspectionOnBookmark(12);
      Assert.Empty(data.Bookmarks.InspectionOffOnCollection);

      data.Workflow.AddUserIgnoreZone(1, 2, 0, 0);
      data.Workflow.AddUserIgnoreZone(5, 6, 0, 0);
      // Separate ignore zones stay separate, in the order added.
      Assert.Equal(new[] { 1.0, 5.0 }, data.Workflow.UserIgnoreZoneCollection.Select(z => z.Start));

      // Dragged on paper from 5.4 back to 2.3: the whole repeats 3 to 5 lie inside.
      double start = 5.4, stop = 2.3;
      // The reversed ends are swapped and pulled inward to whole repeats: 2.3 rounds up to 3 and
      // 5.4 rounds down to 5.
      nqUserZone.ArrangeStartStop(ref start, ref stop);
      Assert.Equal((3.0, 5.0), (start, stop));
    }

    /// <summary>
    /// Repeats 12 and 15 on lane 0, queued at repeat 10 with 200 lines camera to target and 300
    /// lines workflow to target at 100 lines a repeat: enqueued at repeats 9 and 12.
    /// </summary>
    private static nqWorkflowSignalQueue PopulatedQueue()
    {
      var data = NewDefectsData();
      data.AddLaneDefect(0, 12);
      data.AddLaneDefect(0, 15);
      var queue = new nqWorkflowSignalQueue(10);
      // Worked from the summary: 300 lines at 100 a repeat is 3 repeats, so 12 - 3 = 9 and 15 - 3
      // = 12.
      queue.PopulateQueue(100, 0, 10, 0, 200, 100, 300, 0, 0, data, 2, new RewinderSyncInfo(), false);
      return queue;
    }

    // As TubeScan translates the final stop queue at the current repeat.
    private static List<double> Translate(nqWorkflowSignalQueue queue, int repeatCounterTotal)
    {
      var delivered = new List<double>();
      nqWorkflowSignalRepeat sig = queue.Peek();
      // Peek does not move on, but Next does, so each call delivers the signals whose enqueue
      // repeat has been reached; the rest wait for a later call.
      while (sig != null && repeatCounterTotal >= sig.EnqueueStopSignalOnRepeatNumber)
      {
        delivered.Add(sig.DefectPosition);
        sig = queue.Next();
      }
      return delivered;
    }

    [Fact]
    public void Job6_RewinderSignalsAreQueuedSkippedAndTranslatedInRepeatOrder()
    {
      nqWorkflowSignalQueue queue = PopulatedQueue();
      Assert.Equal(new[] { 9.0, 12.0 }, queue.Select(s => s.EnqueueStopSignalOnRepeatNumber));
      // Skipping marks the signal without taking it out: 15 is still delivered below and reports
      // IsSkipped.
      Assert.True(queue.MarkDefectAsSkipped(15, 0));

      // At repeat 9 only the signal enqueued at 9 is due; the one due at 12 waits for the next
      // call.
      Assert.Equal(new[] { 12.0 }, Translate(queue, 9));
      Assert.Equal(new[] { 15.0 }, Translate(queue, 12));
      // Delivered signals can still be enumerated, so Last() still finds the one for 15.
      Assert.True(queue.Last().IsSkipped);
    }

    [Fact]
    public void Job7_RollTicketsGoIntoTheSealedQueueFolderAndReadBack()
    {
      var queues = new RewinderRollTicketQueues(dir);
      RollTicket ticket = NewTicket("Sealed", 4);
      ticket.OrderStatus = nqOrderStatus.Sealed;
      queues.Sealed.Enqueue(ticket);

      // The file is named after TicketName with an .xml extension inside
      // nqDirectory.PathMailQueueSealed under the given folder.
      Assert.True(File.Exists(Path.Combine(dir, nqDirectory.PathMailQueueSealed, "Sealed4.xml")));
      RollTicket read = queues.Sealed.Items.Single();
      Assert.Equal((ticket.RollId, 4), (read.RollId, read.RollNumber));
      Assert.Same(nqOrderStatus.Sealed, read.OrderStatus);
      Assert.Empty(queues.Removed.Items);
      queues.Sealed.Dispose();
      queues.Removed.Dispose();
    }

    [Fact]
    public void Job8_CameraStripesAreRecordedOneRawFilePerCameraAsTheSimulationReadsThem()
    {
      const int width = 4, lines = 3;
      var writer = new nqCameraStreamWriter();
      Assert.True(writer.Start(width, 2, dir, nqLineNumberDraw.CreateDefault(false), nqSyncLedStateDraw.CreateDefault(false)));
      // Each stripe has one spare line, so the second camera can start a line lower and still have
      // three lines.
      var stripes = new[] { new int[width * (lines + 1)], new int[width * (lines + 1)] };
      // Camera 0 holds 0 to 15 and camera 1 holds 1000 to 1015, so a wrong line offset shows in
      // the pixel values.
      for (int i = 0; i < stripes[0].Length; i++) { stripes[0][i] = i; stripes[1][i] = 1000 + i; }
      // Pinned so that the addresses passed to Record stay valid until the handles are freed after
      // both calls.
      var handles = stripes.Select(s => GCHandle.Alloc(s, GCHandleType.Pinned)).ToArray();
      try
      {
        // The second camera's stripe starts one line further down.
        writer.Record(handles.Select(h => h.AddrOfPinnedObject()).ToArray(), lines, new[] { 0, 1 }, 1, 0, false);
        writer.Record(handles.Select(h => h.AddrOfPinnedObject()).ToArray(), lines, new[] { 0, 1 }, 2, 0, false);
      }
      finally
      {
        foreach (var h in handles) h.Free();
      }
      Assert.True(writer.Stop());

      for (int camera = 0; camera < 2; camera++)
      {
        byte[] raw = File.ReadAllBytes(Path.Combine(dir, string.Format(nqFile.InputSimulationStreamFileNamePattern, camera)));
        // Camera 1 skips one line of 4 values and takes 12, so it expects 1004 to 1015.
        int[] expected = stripes[camera].Skip(camera * width).Take(width * lines).ToArray();
        var pixels = new int[raw.Length / 4];
        // Pixels are 4-byte ints, so the file's byte count divided by 4 gives the pixel count.
        Buffer.BlockCopy(raw, 0, pixels, 0, raw.Length);
        // The two Record calls each wrote the same three lines, so the file holds them twice.
        Assert.Equal(expected.Concat(expected), pixels);
      }
    }

    [Fact]
    public void Job9_UnloadingARollClearsTheUserChangesOnly()
    {
      var data = NewDefectsData();
      data.AddLaneDefect(0, 3);
      data.AddLaneDefect(0, 12);
      data.AddLaneDefect(1, 7);
      // Added directly to LaneWaste rather than as a user zone, so clearing user changes must keep
      // it.
      data.LaneWaste[1].Add(new nqWasteStartStop { Start = 5, Stop = 8 });
      data.ToggleDefect(data.FindDefect(7, 2), 2);
      data.Workflow.ToggleDefectsInIgnoreZone(data.Workflow.AddUserIgnoreZone(11, 13, 0, 0));
      data.Workflow.AddUserWasteZone(false, 2, 4, 0, 0);
      data.Workflow.SelectLane(1);
      // Lane 1 is selected and lane 0 disabled, so both lanes have a changed state for the clear
      // to reset to lsNormal.
      data.Workflow.DisableLanes(new[] { 0 });

      // The rewinder unloads a roll so.
      data.Workflow.Clear(DefectWorkflowData.ClearWorkflowMode.ClearUserChanges);

      // Defects stay; only their acceptance is cleared.
      Assert.Equal(new[] { 3.0, 12.0 }, data.Defects[0].Select(d => d.DefectPosition));
      Assert.Equal(7.0, data.Defects[1].Single().DefectPosition);
      Assert.All(data.Workflow.AcceptedDefects, Assert.Empty);
      Assert.Empty(data.Workflow.UserWasteZoneCollection);
      Assert.Empty(data.Workflow.UserIgnoreZoneCollection);
      Assert.All(data.Workflow.UserLaneState, state => Assert.Equal(nqLaneState.lsNormal, state));
      Assert.Equal((5.0, 8.0), (data.LaneWaste[1].Single().Start, data.LaneWaste[1].Single().Stop));
    }
  }
}
