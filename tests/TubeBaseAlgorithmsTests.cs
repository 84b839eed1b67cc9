/*
 * Checks the inspection's image algorithms against small synthetic images whose expected results
 * can be worked out by hand: registration, morphology, cell averages, min/max templates, fine and
 * coarse defect detection, zone detection, distance measurement, edge location, LED codes and
 * camera stabilization. Every test changes the shared GD state, so the constructor installs one
 * 128-column stripe camera with a 32-line repeat, and Dispose puts back the settings, memory,
 * extra-line count and zone processing it saved. The helpers Fill, Byte and Gray write and read
 * pixels. TwoLanes, Templates and Inspect form a chain: Templates rebuilds GD.Memory through
 * TwoLanes, so Inspect only works after Templates has built the maps it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Native;
using TubeAlgorithms;
using TubeBase;
using TubeSpeedAlgorithms;
using Xunit;

namespace Tests
{
  /// <summary>The image-processing algorithms of the inspection, on small synthetic buffers.</summary>
  [Collection("GD")]
  public class TubeBaseAlgorithmsTests : IDisposable
  {
    const int W = 128, Repeat = 32, Extra = 4;
    /// <summary>
    /// Field initializers run before the constructor body, so these fields capture GD's values
    /// before the constructor overwrites them.
    /// </summary>
    readonly tsSettings previousSettings = GD.Settings;
    readonly tsMemory previousMemory = GD.Memory;
    readonly int previousExtra = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;
    readonly nqZoneProcessing previousZoneProcessing = GD.Production.ZoneProcessing;

    public TubeBaseAlgorithmsTests()
    {
      // Fields not named here keep the defaults of a new tsSettings. MaxCameraRepeatHeight_lines
      // 64 gives memory room for twice the normal repeat.
      GD.Settings = new tsSettings { NumberOfStripeCamerasExpected = 1, StripeWidthPerCamera = W, PhysicalRepeatHeight_mm = Repeat * 0.1, MaxCameraRepeatHeight_lines = 64 };
      GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat = Extra;
    }

    /// <summary>
    /// xUnit calls Dispose after each test. The "GD" collection keeps these tests from running in
    /// parallel, and restoring GD here keeps one test's changes from reaching the next.
    /// </summary>
    public void Dispose()
    {
      GD.Settings = previousSettings;
      GD.Memory = previousMemory;
      GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat = previousExtra;
      // Two tests replace ZoneProcessing, so it is restored as well.
      GD.Production.ZoneProcessing = previousZoneProcessing;
    }

    /// <summary>Writes rows 0 up to aRows (a buffer with margin rows may hold more than Height).</summary>
    internal static void Fill(ExclusiveNativeBuffer buffer, Func<int, int, int> pixel, int? rows = null)
    {
      // Pixels are 32-bit and written at (y * Width + x) * 4, so this assumes rows are packed with
      // no padding. A rows value greater than Height also fills the margin rows that follow.
      buffer.Lock();
      for (int y = 0; y < (rows ?? buffer.Height); y++)
        for (int x = 0; x < buffer.Width; x++)
          Marshal.WriteInt32(buffer.MemoryPtr, (y * buffer.Width + x) * 4, pixel(x, y));
      buffer.Unlock();
      // The in-use size is always set to the full Width and Height, even when rows wrote more or
      // fewer lines.
      buffer.ColumnsInUse = buffer.Width;
      buffer.RowsInUse = buffer.Height;
    }

    internal static byte Byte(ExclusiveNativeBuffer buffer, int x, int y)
    {
      buffer.Lock();
      // Addresses by Stride with one byte per pixel, so it is meant for single-channel buffers
      // such as the ones in a GrRGB tuple.
      try { return Marshal.ReadByte(buffer.MemoryPtr, y * buffer.Stride + x); }
      finally { buffer.Unlock(); }
    }

    /// <summary>
    /// Packs one value into red (bits 16..23), green (8..15) and blue (0..7). For example,
    /// Gray(200) is 0xC8C8C8.
    /// </summary>
    internal static int Gray(int value) { return value << 16 | value << 8 | value; }

    /// <summary>
    /// Builds a deterministic pseudo-random gray texture. The same (x, y) always gives the same
    /// value, so a shifted copy is made just by shifting the arguments.
    /// </summary>
    static int Pattern(int x, int y)
    {
      uint h = (uint)(x * 73856093) ^ (uint)(y * 19349663);
      // Xor-shift and multiply steps spread the bits; all arithmetic wraps in uint. Only the low
      // byte becomes the gray value.
      h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
      return Gray((int)(h & 0xff));
    }

    /// <summary>
    /// Creates four cleared 16 x 16 channel buffers to serve as a GrRGB tuple.
    /// </summary>
    static ExclusiveNativeBufferGrRGBTuple Tuple() { return new ExclusiveNativeBufferGrRGBTuple(Channel(), Channel(), Channel(), Channel()); }
    static ExclusiveNativeBuffer Channel()
    {
      var channel = new ExclusiveNativeBuffer(0, 16, 16) { ColumnsInUse = 16, RowsInUse = 16 };
      // Clearing starts every pixel at 0, so any 255 found later was written by the code under
      // test.
      channel.Clear();
      return channel;
    }

    [Fact]
    public void FastNccFindsTheShiftOfTheRegistrationZone()
    {
      var reference = new ExclusiveNativeBuffer(0, W, 96);
      Fill(reference, Pattern);
      // the live repeat is the reference 3 pixels right and 2 lines down, its top deep in the ring
      var live = new ExclusiveNativeSnapshootBuffer(0, W, 128) { TopLine = 100 };
      Fill(live, (x, y) => Pattern(x - 3, ((y - 100) & 127) - 2));
      var ncc = new nqFastNcc64x64();
      ncc.SetupTemplateImage(reference, 30, 40);
      ncc.SetupLiveImage(live, 30, 40);

      // Expects a match score above 0.99 at exactly the planted offset of (3, 2).
      Assert.True(ncc.Registration(false, false, 0, out int relX, out int relY) > 0.99);
      Assert.Equal(3, relX);
      Assert.Equal(2, relY);
      // a direction switched off is not searched; a shift limit shorter than the offset misses it
      ncc.Registration(true, false, 0, out relX, out relY);
      // With the first flag set, the x offset comes back as 0.
      Assert.Equal(0, relX);
      // A shift limit of 1 is smaller than the planted offset, so the score falls below 0.99.
      Assert.True(ncc.Registration(false, false, 1, out relX, out relY) < 0.99);
    }

    [Fact]
    public void ErodeShrinksAndDilateGrowsAMask()
    {
      var mask = Tuple();
      foreach (var channel in new[] { mask.R, mask.G, mask.B })
      {
        channel.Lock();
        // Plants a 3 x 3 block of 255 at columns and rows 5..7 in each colour channel.
        for (int y = 5; y < 8; y++)
          for (int x = 5; x < 8; x++)
            Marshal.WriteByte(channel.MemoryPtr, y * channel.Stride + x, 255);
        channel.Unlock();
      }
      var eroded = Tuple();
      var dilated = Tuple();
      nqMorph.ErodeRawRGBChannels(mask, eroded);
      nqMorph.DilateRawRGBChannels(mask, dilated);

      // Counts the 255 pixels in a 16 x 16 channel; i % 16 is the column and i / 16 is the row.
      Func<ExclusiveNativeBuffer, int> set = c => Enumerable.Range(0, 256).Count(i => Byte(c, i % 16, i / 16) == 255);
      // Erosion leaves only the centre (6, 6) of the 3 x 3 block.
      Assert.Equal(1, set(eroded.G));
      Assert.Equal(255, Byte(eroded.B, 6, 6));
      // Dilation grows the block to 5 x 5 = 25 pixels, columns and rows 4..8. So (4, 8) is set and
      // (3, 8) is not.
      Assert.Equal(25, set(dilated.R));
      Assert.Equal(255, Byte(dilated.R, 4, 8));
      Assert.Equal(0, Byte(dilated.R, 3, 8));
    }

    [Fact]
    public void LiveAverageOfChannelsTakesTheGridCellsMovedByTheRegistration()
    {
      var live = new ExclusiveNativeSnapshootBuffer(0, 16, 8) { TopLine = 6 };
      // red counts the column, green the row of the snapshot, blue is fixed
      Fill(live, (x, y) => x << 16 | ((y - 6) & 7) << 8 | 90);
      live.RowsInUse = 8;
      var average = Tuple();
      // Cells are 4 columns by 2 rows, and the x offset of 2 moves the grid 2 columns right. The
      // 16 x 8 image gives 4 x 4 cells.
      nqCalc.CalculateLiveAverageChannels(2, 0, live, average, 4, 2);

      Assert.Equal(4, average.R.ColumnsInUse);
      Assert.Equal(4, average.R.RowsInUse);
      // cell (1, 2): columns 6..9, rows 4..5
      Assert.Equal(7, Byte(average.R, 1, 2));
      Assert.Equal(4, Byte(average.G, 1, 2));
      Assert.Equal(90, Byte(average.B, 1, 2));
      // Gray averages all three channels over the cell's 8 pixels: red sums to 60, green to 36 and
      // blue to 720, and 816 / 24 = 34.
      Assert.Equal((60 + 36 + 720) / 24, Byte(average.Gray, 1, 2));
      // the last cell reaches past the image: only its columns 14 and 15 count
      Assert.Equal(14, Byte(average.R, 3, 0));

      // The packed average starts at the registration's grid phase: RegX 10 on a grid of 4 starts
      // at column 2, so the first cell is the mean of columns 2..5.
      var packed = new ExclusiveNativeBuffer(0, 16, 8);
      Fill(packed, (x, y) => x << 16);
      var packedAverage = new ExclusiveNativeBuffer(0, 16, 8);
      nqCalc.CalculateLiveAverage(10, 0, packed, packedAverage, 4, 2);
      packedAverage.Lock();
      // The mean of columns 2..5 is 3.5, which truncates to 3 in the red byte.
      Assert.Equal(3 << 16, Marshal.ReadInt32(packedAverage.MemoryPtr));
      packedAverage.Unlock();
    }

    /// <summary>The web: light, with dark bars in every third group of 8 columns, 6 of 16 lines high, and a thin line at column 110.</summary>
    static int Web(int x, int line) { return Gray((x / 8) % 3 == 0 && line % 16 < 6 || x == 110 && line % 16 >= 8 && line % 16 < 12 ? 40 : 200); }

    /// <summary>Memory for the small repeat, two lanes (columns 0..63 and 64..127), a reference of two repeats, the second a little lighter.</summary>
    static void TwoLanes()
    {
      // Replaces GD.Memory, so each call starts with new, empty maps.
      GD.Memory = new tsMemory(W, 64, 1, W, 64, 64, 1, 8, 8);
      GD.Settings.NumberOfLanes = 2;
      GD.Settings.Lanes[0] = new LANEstruc { left_pos = 0, width = 64, enabled = true };
      GD.Settings.Lanes[1] = new LANEstruc { left_pos = 64, width = 64, enabled = true };
      // A third lane entry begins at column W, right after the two lanes in use.
      GD.Settings.Lanes[2] = new LANEstruc { left_pos = W };
      // the last repeat's visible extra lines lie in the margin after the reference
      Fill(GD.Memory.mReferenceClone, (x, y) => Web(x, y) + (y >= Repeat ? Gray(6) : 0), GD.Memory.mReferenceClone.Height + Extra);
    }

    /// <summary>The fine inspection's templates of the reference.</summary>
    static nqFineInspection Templates(List<nqShape> exclusion = null, List<nqShape> secondary = null)
    {
      // Builds fresh memory and reference first, so the templates always come from the web
      // pattern.
      TwoLanes();
      var fine = new nqFineInspection();
      var result = new nqTemplateGeneratorResult();
      // The exclusion and secondary shapes are passed straight through. Lanes are given as a deep
      // copy of the settings' lanes.
      fine.Signed_GenerateMinMaxImagesAndInspectionZonesMultipleZones(false, true, true, exclusion, secondary, null, GD.Settings.GetDeepLanesCopy(), false, false, result);
      Assert.True(result.NewMinMaxReady && result.NewInspectionZonesReady);
      return fine;
    }

    /// <summary>Inspects the ring holding the web (with a change of its pixels) as the repeat.</summary>
    static bool Inspect(nqFineInspection fine, Func<int, int, int> change, int[,] results, nqBlobFilter[] filters, bool referenceToLive = true, int repeat = Repeat)
    {
      var ring = GD.Memory.StripedBitmapRingBuffer;
      // A non-negative value from change replaces the web pixel; -1 keeps the web. change is
      // called a second time to take the value it returned.
      Fill(ring, (x, y) => change(x, y) >= 0 ? change(x, y) : Web(x, y));
      var snapshot = ring.CreateCircularSnapShot(0, repeat + 2 * Extra);
      var m = GD.Memory;
      // The three zone maps (primary, secondary, matrix) line up with the three blob filters. The
      // tests use results[image, lane] and read the return value as "a defect was found".
      return fine.Signed_FineInspection(new[] { m.mPrimaryInspectionZonesByte, m.mSecondaryInspectionZonesByte, m.mMatrixInspectionZonesByte }, m.mLaneInfoByte,
        m.mFeatureMapByte, m.mFeatureMapDWord, m.mMinRefGrRGB, m.mMaxRefGrRGB, m.mAvgRefGrRGB, snapshot, 0, 0, filters, false, true, true, referenceToLive,
        results, new nqFineInspection.TimeProfileCreateMinMax(), new nqFineInspection.TimeProfileDefectDetect());
    }

    static nqBlobFilter[] Filters()
    {
      // Gives one filter per zone map, each with a 2 x 2 minimum blob size, so the 4 x 4 spots
      // below are large enough to count.
      return Enumerable.Range(0, 3).Select(i => new nqBlobFilter(W, 64, 1) { MinBlobWidth = 2, MinBlobHeight = 2, MinBlobExclusionWidth = 2, MinBlobExclusionHeight = 2 }).ToArray();
    }

    /// <summary>A black 4 x 4 spot on the light web of lane 2.</summary>
    static int Spot(int x, int y) { return x >= 90 && x < 94 && y >= Extra + 20 && y < Extra + 24 ? 0 : -1; }

    [Fact]
    public void MinMaxTemplatesBoundEveryRepeatOfTheReference()
    {
      Templates();
      var m = GD.Memory;
      for (int y = 0; y < Repeat; y++)
        for (int x = 0; x < W; x += 3)
          foreach (int repeat in new[] { 0, 1 })
          {
            // The & 0xff takes the blue byte. Both repeats of the reference must lie within the
            // min and max templates at the same line.
            int value = (Web(x, Extra + y) + (repeat == 1 ? Gray(6) : 0)) & 0xff;
            Assert.InRange(value, Byte(m.mMinRefGrRGB.B, x, Extra + y), Byte(m.mMaxRefGrRGB.B, x, Extra + y));
          }
      // the band is no wider than the tolerances make it: a light pixel's band leaves out black
      Assert.True(Byte(m.mMinRefGrRGB.R, 100, Extra + 10) > 100);
      // The average of 200 and 206 (the two repeats) is 203.
      Assert.Equal(203, Byte(m.mAvgRefGrRGB.G, 100, Extra + 10));
    }

    [Fact]
    public void FineInspectionFindsAPlantedDefectInItsLaneAndPassesACleanRepeat()
    {
      var fine = Templates();
      var results = new int[4, 32];
      var filters = Filters();
      Assert.True(Inspect(fine, Spot, results, filters));
      // one blob, counted in lane 2 (column 2: lanes count from 1), image 0
      Assert.Equal(1, results[0, 2]);
      Assert.Equal(1, results.Cast<int>().Sum());
      // (91, 25) lies inside the spot; 255 there marks a defect found in a primary zone.
      Assert.Equal(255, Byte(GD.Memory.mDefectResult.R, 91, Extra + 21));

      results = new int[4, 32];
      Assert.False(Inspect(fine, (x, y) => -1, results, filters));
      Assert.Equal(0, results.Cast<int>().Sum());
      // A clean inspection leaves 0 at the pixel that held the defect before.
      Assert.Equal(0, Byte(GD.Memory.mDefectResult.R, 91, Extra + 21));
    }

    [Fact]
    public void FineInspectionAtTheLongestRepeatStaysInItsMapsAndFindsADefectInTheRepeatsLastLines()
    {
      // the longest repeat the settings allow (64 lines), in memory and filters sized from the settings
      GD.Settings.PhysicalRepeatHeight_mm = GD.Settings.MaxCameraRepeatHeight_lines * 0.1;
      var fine = Templates();
      var results = new int[4, 32];
      int last = Extra + GD.Settings.MaxCameraRepeatHeight_lines - 4;
      Assert.True(Inspect(fine, (x, y) => x >= 90 && x < 94 && y >= last ? 0 : -1, results, Filters(), true, GD.Settings.MaxCameraRepeatHeight_lines));
      Assert.Equal(1, results[0, 2]);
      Assert.Equal(255, Byte(GD.Memory.mDefectResult.R, 91, last + 2));
      var m = GD.Memory;
      var maps = new[] { m.mMinRefGrRGB, m.mMaxRefGrRGB, m.mAvgRefGrRGB }.SelectMany(t => new[] { t.Gray, t.R, t.G, t.B })
        .Concat(new[] { m.mLaneInfoByte, m.mFeatureMapByte, m.mPrimaryInspectionZonesByte, m.mSecondaryInspectionZonesByte, m.mMatrixInspectionZonesByte, m.mInspectionZones, m.mDefectResult.R });
      // Every map must be in use for at least Extra + 64 = 68 rows and never more than its Height.
      Assert.All(maps, map => Assert.InRange(map.RowsInUse, Extra + GD.Settings.MaxCameraRepeatHeight_lines, map.Height));
    }

    [Fact]
    public void ExclusionRegionsAndTheMaskHideAndSecondaryZonesTakeTheirOwnFilter()
    {
      var around = new nqShape { Location = new System.Drawing.Point(86, Extra + 16), Size = new System.Drawing.Size(12, 12) };
      var results = new int[4, 32];
      Assert.False(Inspect(Templates(exclusion: new List<nqShape> { around }), Spot, results, Filters()));

      // the zone editor's mask pen painted over the spot in the zone pixel map
      var map = new System.Drawing.Bitmap(W, Repeat);
      using (var graphics = System.Drawing.Graphics.FromImage(map))
        graphics.FillRectangle(new System.Drawing.SolidBrush(DrawPenCommand.PenColorMask), 86, 16, 12, 12);
      GD.Production.ZoneProcessing = new nqZoneProcessing(new List<System.Drawing.Color> { DrawContourCommand.EraseDrawingColor }, DrawPenCommand.PenColorMask) { ZonePixelMap = map };
      Assert.False(Inspect(Templates(), Spot, results, Filters()));
      // Cleared before the next Templates call, so the mask does not hide the spot again.
      GD.Production.ZoneProcessing = null;

      var filters = Filters();
      Assert.True(Inspect(Templates(secondary: new List<nqShape> { around }), Spot, results, filters));
      // The spot inside a secondary zone is counted by filter 1, the secondary map's filter, and
      // not by filter 0.
      Assert.Equal(0, filters[0].GetBlobCount());
      Assert.Equal(1, filters[1].GetBlobCount());
      // A secondary-zone defect is marked 254, unlike the 255 of a primary zone.
      Assert.Equal(254, Byte(GD.Memory.mDefectResult.R, 91, Extra + 21));
    }

    [Fact]
    public void MissingPrintIsFoundByComparingTheReferenceWithTheLiveImage()
    {
      var fine = Templates();
      // a stroke of the thin line is not printed: no band of the reference, widened round its
      // neighbours, can tell; only the reference's mean against the live band does
      Func<int, int, int> missing = (x, y) => x == 110 && y >= 8 && y < 12 ? Gray(200) : -1;
      // With referenceToLive off, the missing stroke goes unseen.
      Assert.False(Inspect(fine, missing, new int[4, 32], Filters(), referenceToLive: false));
      var results = new int[4, 32];
      Assert.True(Inspect(fine, missing, results, Filters()));
      Assert.Equal(1, results[0, 2]);
    }

    [Fact]
    public void ZoneProcessingFindsTheLanesAndTheLabelTopOfAStripedReference()
    {
      GD.Memory = new tsMemory(W, 64, 1, W, 64, 64, 1, 8, 8);
      // labels (a checkered print) in columns 8..39, 56..87 and 100..123, lines 8..23 of the repeat
      Func<int, bool> label = x => (x >= 8 && x < 40) || (x >= 56 && x < 88) || (x >= 100 && x < 124);
      Fill(GD.Memory.mReference, (x, y) => label(x) && y - Extra >= 8 && y - Extra < 24 && (x + y) % 2 == 0 ? Gray(30) : Gray(220));
      // At a view scale of 0.5, every reference column is halved in the positions below.
      GD.Settings.UserControlWindowScaleWidth = 0.5f;
      var zones = new nqZoneProcessing(new List<System.Drawing.Color> { DrawContourCommand.EraseDrawingColor }, DrawPenCommand.PenColorMask);

      var result = zones.RunAutoMatrixDetection(new nqZoneProcessing.AutoMatrixDetectionAsyncTaskArguments { DoLaneDetection = true, DoLabelTopCorrection = true });
      Assert.True(result.LaneDetectionSucceeded);
      // left edge, the middles of the two gaps, right edge, in the reference view's pixels
      Assert.Equal(new[] { 4, 24, 47, 62 }, result.LaneDividerPositions);
      Assert.True(result.LabelTopCorrectionSucceeded);
      Assert.Equal(8, result.LabelTopPosition);

      // a plain reference has no lanes, and an asynchronous run hands its result out once
      Fill(GD.Memory.mReference, (x, y) => Gray(220));
      zones.StartAutoMatrixDetectionAsync(new nqZoneProcessing.AutoMatrixDetectionAsyncTaskArguments { DoLaneDetection = true });
      nqZoneProcessing.AutoMatrixDetectionAsyncTaskResult pending;
      // Polls until the run is done; when it returns false, pending holds the finished result.
      while (zones.CheckIfAutoMatrixDetectionIsPending(out pending))
        System.Threading.Thread.Sleep(5);
      Assert.False(pending.LaneDetectionSucceeded);
      Assert.Null(pending.LabelTopCorrectionSucceeded);
      // A second check after the result was handed out gives false and null.
      Assert.False(zones.CheckIfAutoMatrixDetectionIsPending(out pending));
      Assert.Null(pending);
    }

    [Fact]
    public void DistanceBetweenTwoMarksIsMeasuredAgainstTheReference()
    {
      GD.Memory = new tsMemory(W, 64, 1, W, 64, 64, 1, 8, 8);
      // two dark marks across the web, their upper edges 20 lines apart on the reference
      Func<int, int, Func<int, int, int>> web = (a, b) => (x, y) => Gray(y >= a && y < a + 4 || y >= b && y < b + 4 ? 30 : 210);
      Fill(GD.Memory.mReference, web(10, 30));
      var zone = new DomainObjects.Inspection.MeasurementData { Id = 7 };
      zone.Reticles.Add(new DomainObjects.Inspection.ReticleData { Location = new System.Drawing.Point(50, 10), ProcessingAreaWidth = 10, ProcessingAreaHeight = 24 });
      zone.Reticles.Add(new DomainObjects.Inspection.ReticleData { Location = new System.Drawing.Point(50, 30), ProcessingAreaWidth = 10, ProcessingAreaHeight = 24 });
      var monitoring = nqDistanceMonitoring.Instance;
      monitoring.CreateZones(new nqMeasurementSettings { MeasurementZones = { zone } }, false);
      Assert.False(zone.ReferenceFailed);
      // The upper edges are 20 lines apart, and 20 lines × 0.1 mm = 2.0 mm.
      Assert.Equal(2.0, monitoring.Zones[0].ReferenceDistanceInMillimeter, 6);

      var ring = GD.Memory.StripedBitmapRingBuffer;
      // The snapshot is taken before the fills below, and each DoMeasure call reads what the ring
      // holds at that moment.
      var live = ring.CreateCircularSnapShot(0, Repeat + 2 * Extra);
      // 2 lines further apart is within the tolerance (0.5 mm)
      Fill(ring, web(10, 32));
      // 22 lines apart is 0.2 mm off the reference; within tolerance, so there are no results.
      Assert.Null(monitoring.DoMeasure(live, 1, 0, false));
      Assert.False(zone.Failed);
      // 8 lines further apart is not
      Fill(ring, web(10, 38));
      var results = monitoring.DoMeasure(live, 2, 0, false);
      Assert.Equal(TubeContracts.Enums.MeasurementFailure.OutOfTolerance, results.Single().MeasurementError);
      // 28 lines is 2.8 mm, which is 0.8 mm more than the 2.0 mm reference.
      Assert.Equal(0.8, results[0].DifferenceInMillimeter, 6);
      Assert.True(zone.Failed);
      // Records the repeat index passed to DoMeasure (2) as the last repeat with a defect.
      Assert.Equal(2, zone.RepeatIndexLastDefect);
      // without its second mark the partner edge is missing
      Fill(ring, (x, y) => Gray(y >= 10 && y < 14 ? 30 : 210));
      // Only one mark is present. The enum member's spelling is used as it stands.
      Assert.Equal(TubeContracts.Enums.MeasurementFailure.PatnerEdgesNotFound, monitoring.DoMeasure(live, 3, 0, false)[0].MeasurementError);
    }

    [Fact]
    public void EdgeTemplateLocatesTheBandWithTheEdges()
    {
      var image = new ExclusiveNativeBuffer(0, 256, 64);
      // horizontal edges (4 dark, 4 light lines) only in columns 160..199, flat gray elsewhere
      Fill(image, (x, y) => Gray(x >= 160 && x < 200 ? (y / 4 % 2 == 0 ? 40 : 220) : 128));
      // Sets the band width to 40 columns, matching the striped area's width.
      GD.SystemSettings.TraversingCameraConfiguration.CameraImage.Stabilization.NumberOfColumns = 40;
      var t = nqEdgeMathTemplate.Instance;
      t.SetParams(256, 64, 256, 8, 0, 8, 0, 0.25, 0.75);
      nqEdgeMath.MakeLogFromGrayscale2SSE2_DiffOfLogOfShrink_double(image, t.MorphBuffers, t.ChannelBuffers, t.TempBuffer, 256, 8, 8, 0, 0, out double spread,
        t.Ysums, t.Xsums, t.Lookup, t.Weight_x, t.Weight_y, out int firstColumn, out int jitter);
      // Finds the band at column 160 with no jitter. A spread above 0.5 means the band clearly
      // stands out from the flat columns.
      Assert.Equal(160, firstColumn);
      Assert.Equal(0, jitter);
      Assert.True(spread > 0.5);
    }

    [Fact]
    public void LedCodeReadsBackWhatWasDrawn()
    {
      var stripe = new ExclusiveNativeBuffer(0, 200, 8);
      stripe.Clear();
      // The buffer stays locked until the end, because the raw pointer is used throughout.
      stripe.Lock();
      IntPtr pixels = stripe.MemoryPtr;
      var code = nqTraversingCameraCode.Instance;
      // LEDs from column 50 towards the left edge, and from column 150 towards the right one
      TubeSystem.nqFastMemoryDraw.DrawLEDCode(pixels, 200, 8, 50, -15, 11);
      TubeSystem.nqFastMemoryDraw.DrawLEDCode(pixels, 200, 8, 150, 15, 6);
      Assert.Equal(11, code.ReadTraversingCameraSyncLedsState(200, false, false, pixels, 50, 3, 128, 8));
      Assert.Equal(6, code.ReadTraversingCameraSyncLedsState(200, false, false, pixels, 150, 3, 128, 8));
      // the stripe stored mirrored left to right: the LEDs are read where the mirror put them
      for (int y = 0; y < 8; y++)
        for (int x = 0; x < 100; x++)
        {
          // For each row, swaps column x with 199 - x across the left half, mirroring the stripe;
          // column 50 moves to 149.
          int a = Marshal.ReadInt32(pixels, (y * 200 + x) * 4), b = Marshal.ReadInt32(pixels, (y * 200 + 199 - x) * 4);
          Marshal.WriteInt32(pixels, (y * 200 + x) * 4, b);
          Marshal.WriteInt32(pixels, (y * 200 + 199 - x) * 4, a);
        }
      // With the mirror flag set, column 50 is read at its mirrored place and gives 11 again.
      // Without the flag it reads the cleared area and gives 0.
      Assert.Equal(11, code.ReadTraversingCameraSyncLedsState(200, true, false, pixels, 50, 3, 128, 8));
      Assert.Equal(0, code.ReadTraversingCameraSyncLedsState(200, false, false, pixels, 50, 3, 128, 8));
      stripe.Unlock();
    }

    [Fact]
    public void TriggerPositionsOfTheLedCodeAreFoundWithinTheRepeat()
    {
      var positions = new System.Collections.Concurrent.ConcurrentQueue<AbsLine_TopLine>();
      foreach (long line in new long[] { 900, 1150, 1990 })
        positions.Enqueue(new AbsLine_TopLine { AbsLine = line, TopLine = (int)line % 512 });
      var code = nqTraversingCameraCode.Instance;
      // the repeat from line 1000, 500 lines: 900 is past (more than a stripe of 64 before), 1150 lies within
      Assert.True(code.IsLedCodeWithinLines(positions, 1000, 500, 64, out int topLine));
      Assert.Equal(1150 % 512, topLine);
      // The second call finds nothing: 1150 is not found again, and 1990 lies past 1500.
      Assert.False(code.IsLedCodeWithinLines(positions, 1000, 500, 64, out topLine));
      Assert.Equal(-1, topLine);
      // the last position, counted from the registered repeat's top within a label repeat of 300 lines
      Assert.Equal((1990 - 1210) % 300, code.LocateTraversingCameraSequence_lines(300, positions, 1200, 10, out long absolute));
      Assert.Equal(1990, absolute);
      // An empty queue gives int.MaxValue.
      Assert.Equal(int.MaxValue, code.LocateTraversingCameraSequence_lines(300, new System.Collections.Concurrent.ConcurrentQueue<AbsLine_TopLine>(), 1200, 0, out absolute));
    }

    [Fact]
    public void StabilizationFindsHowFarTheTraversingCameraImageMoved()
    {
      // Every column holds the same texture, and shift moves the picture shift lines down.
      Func<int, Func<int, int, int>> picture = shift => (x, y) => Pattern(0, y - shift);
      var image = new ExclusiveNativeBuffer(0, 32, 96);
      var locking = new System.Threading.ReaderWriterLockSlim();
      IntPtr reference = IntPtr.Zero, live = IntPtr.Zero;
      int referenceLength = 0, liveLength = 0;
      var code = nqTraversingCameraCode.Instance;
      Fill(image, picture(0));
      Assert.True(code.ComputeTraversingCameraImages(locking, image, 32, 48, 16, ref referenceLength, 4, 20, ref live, true, true, ref reference, ref liveLength, out int start));
      Assert.Equal(16, start);
      Assert.True(code.ComputeTraversingCameraRegistration(reference, live, 16, 48, out int registrationY) > 0.99);
      Assert.Equal(0, registrationY);
      // the web moved 5 lines down in the next image
      Fill(image, picture(5));
      // Passing false here keeps the reference taken from the unshifted image.
      code.ComputeTraversingCameraImages(locking, image, 32, 48, 16, ref referenceLength, 4, 20, ref live, true, false, ref reference, ref liveLength, out start);
      Assert.True(code.ComputeTraversingCameraRegistration(reference, live, 16, 48, out registrationY) > 0.99);
      Assert.Equal(5, registrationY);
      // a writer holding the image: nothing is computed
      locking.EnterWriteLock();
      bool computed = true;
      var other = new System.Threading.Thread(() => computed = code.ComputeTraversingCameraImages(locking, image, 32, 48, 16, ref referenceLength, 4, 20, ref live, true,
        false, ref reference, ref liveLength, out start));
      other.Start();
      // Join waits while the lock is still held; releasing it first would let the other thread's
      // call go ahead.
      other.Join();
      locking.ExitWriteLock();
      Assert.False(computed);
    }

    [Fact]
    public void CoarseInspectionFindsADefectiveCellInItsLaneAndPassesACleanRepeat()
    {
      TwoLanes();
      var m = GD.Memory;
      // Limits the band calculation to the first repeat's rows.
      m.mReferenceClone.RowsInUse = Repeat;
      // as the coarse generation does it: cell bands over both repeats, eroded and dilated, lane zones
      nqCalc.CalculateMinMaxOnCurrentBufferChannels(m.mReferenceClone, m.mMinRefGrRGBTmp, m.mMaxRefGrRGBTmp, 4, 4, 30, 30, 30, true, 30, 30, 30);
      nqMorph.ErodeRawRGBChannels(m.mMinRefGrRGBTmp, m.mMinRefGrRGB);
      nqMorph.DilateRawRGBChannels(m.mMaxRefGrRGBTmp, m.mMaxRefGrRGB);
      nqCalc.CalculateInspectionZones(m.mInspectionZones, m.mLaneAreas, m.mMinRefGrRGBTmp.RowsInUse, m.mMinRefGrRGBTmp.ColumnsInUse, 1, 2, 4, 1, GD.Settings.Lanes);
      // Lane 2 is 64 / 4 = 16 cells wide and 32 / 4 = 8 cells high, so it has 128 cells.
      Assert.Equal(16 * 8, m.mLaneAreas[2]);

      Func<bool, int> inspect = withSpot =>
      {
        var results = new int[4, 32];
        var ring = m.StripedBitmapRingBuffer;
        // a black 16 x 12 spot on the light web of lane 2
        Fill(ring, (x, y) => withSpot && x >= 80 && x < 96 && y >= 12 && y < 24 ? 0 : Web(x, y));
        var live = ring.CreateCircularSnapShot(0, Repeat + 2 * Extra);
        live.ColumnsInUse = W;
        nqCalc.CalculateLiveAverageChannels(0, 0, live, m.mMinLiveGrRGB, 4, 4);
        nqMorph.AverageRawChannel(m.mMinLiveGrRGB, m.mAvgLiveGrRGB);
        int cells = nqCalc.CalculateDefectImageChannels(results, m.mDefectResult.R, m.mAvgLiveGrRGB, m.mInspectionZones, m.mMinRefGrRGB, m.mMaxRefGrRGB, 4, 4, 1, 2, 1);
        // Each defective cell is counted in lane 2, and none in lane 1.
        Assert.Equal(cells, results[0, 2]);
        Assert.Equal(0, results[0, 1]);
        return cells;
      };
      Assert.True(inspect(true) > 0);
      Assert.Equal(0, inspect(false));
    }

    [Fact]
    public void ZonesAndMeasurementZonesAreKeptWithTheSettings()
    {
      var settings = new tsSettings();
      var triangle = new nqShape { ShapeType = nqShapeType.Polygon, Location = new System.Drawing.Point(1, 2), Size = new System.Drawing.Size(10, 10) };
      triangle.PolygonPoints.AddRange(new[] { new System.Drawing.Point(1, 2), new System.Drawing.Point(11, 2), new System.Drawing.Point(6, 12) });
      // The triangle goes in the second argument; the loaded settings show it as a secondary zone,
      // with no exclusion regions.
      settings.SetZones(null, new List<nqShape> { triangle }, null);
      var zone = new DomainObjects.Inspection.MeasurementData { Id = 3, Orientation = TubeContracts.Enums.MeasurementOrientation.Horizontal };
      zone.Reticles.Add(new DomainObjects.Inspection.ReticleData { Location = new System.Drawing.Point(5, 6), ProcessingAreaWidth = 30 });
      settings.mMeasurementSettings.MeasurementZones.Add(zone);
      string file = System.IO.Path.GetTempFileName();
      try
      {
        TubeStorage.Xml.CustomXmlSerializer.SerializeToFile(settings, file, TubeStorage.Xml.CustomXmlSerializer.EncodingEnum.Utf8, "Tests", 1, System.IO.FileOptions.None);
        var loaded = TubeStorage.Xml.CustomXmlDeserializer.DeserializeTypeFile<tsSettings>(file);
        Assert.Empty(loaded.ExclusionRegions);
        nqShape shape = loaded.SecondaryInspectionZones.Single();
        Assert.Equal(new System.Drawing.Point(6, 12), shape.PolygonPoints[2]);
        // At row 10 the triangle runs from about x = 5 to x = 7, so (2, 10) lies outside. (6, 4)
        // lies between the two slanted edges.
        Assert.True(shape.Contains(6, 4) && !shape.Contains(2, 10));
        var reticle = loaded.mMeasurementSettings.MeasurementZones.Single().Reticles.Single();
        Assert.Equal(new System.Drawing.Point(5, 6), reticle.Location);
        Assert.Equal(30, reticle.ProcessingAreaWidth);
        Assert.Equal(TubeContracts.Enums.MeasurementOrientation.Horizontal, loaded.mMeasurementSettings.MeasurementZones[0].Orientation);
      }
      finally
      {
        // Runs whether or not the asserts pass, so the temporary file never stays behind.
        System.IO.File.Delete(file);
      }
    }

    [Fact]
    public void ZonePixelMapIsSavedWithTheJobAndLoadedWithIt()
    {
      string previousBase = TubeSystem.nqDirectory.BasePath;
      // Points BasePath at a new, uniquely named temporary folder, so the job is saved there and
      // not in the real base path.
      TubeSystem.nqDirectory.BasePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zones-" + Guid.NewGuid().ToString("N"));
      try
      {
        var map = new System.Drawing.Bitmap(8, 4);
        map.SetPixel(3, 2, DrawPenCommand.PenColorMask);
        // Replaces the shared ZoneProcessing; Dispose restores the previous one.
        var zones = GD.Production.ZoneProcessing = new nqZoneProcessing(new List<System.Drawing.Color>(), DrawPenCommand.PenColorMask) { ZonePixelMap = map };
        GD.SaveJob("Job1");
        // Clears the map in memory so the load below has to come from the saved job.
        zones.DiscardZonePixelMap(false);
        Assert.Null(zones.MaskedPixels(8, 4));
        zones.ZonePixelMapFromFile(System.IO.Path.Combine(TubeSystem.nqDirectory.pathJobs, "Job1"));
        bool[] masked = zones.MaskedPixels(8, 4);
        // Index 2 × 8 + 3 = 19 is pixel (3, 2), the only masked pixel.
        Assert.True(masked[2 * 8 + 3]);
        Assert.Equal(1, masked.Count(m => m));
      }
      finally
      {
        // Deletes the temporary tree and restores BasePath, even when an assert failed.
        System.IO.Directory.Delete(TubeSystem.nqDirectory.BasePath, true);
        TubeSystem.nqDirectory.BasePath = previousBase;
      }
    }
  }
}
