/*
 * Builds a two-lane, one-camera GD setup in a temporary base folder, writes two inspection entries
 * into a defect file and checks two readers of that file. The constructor fills a reference image,
 * a live snapshot and a one-rectangle feature map, then runs the blob filter over the map, so both
 * written entries carry the same blob. One test opens the dynamic roll map on the file still being
 * written and checks the images its queued show task filled. The other test closes the file and
 * parses it into offline roll map data. Dispose puts back the GD settings and base path the
 * constructor replaced.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Native;
using TubeBase;
using TubeBase.RollMapOffline;
using TubeRecorder.DefectFile;
using TubeSpeedAlgorithms;
using TubeSystem;
using TubeSystem.Objects;
using Xunit;

namespace Tests
{
  /// <summary>The roll's defect file from GD.Production, shown by the dynamic roll map's thread and read into an offline roll map.</summary>
  [Collection("GD")]
  public class TubeBaseRollMapTests : IDisposable
  {
    /// <summary>
    /// These sizes feed both the buffers and GD.Settings in the constructor, so the written entries
    /// and the settings describe the same image size.
    /// </summary>
    const int W = 64, H = 48;
    readonly string basePath = Path.Combine(Path.GetTempPath(), "rollmap-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so these keep the base path and settings
    /// that were in force before the test replaced them.
    /// </summary>
    readonly string previousBasePath = nqDirectory.BasePath;
    readonly tsSettings previousSettings = GD.Settings;
    readonly ExclusiveNativeBuffer reference = new ExclusiveNativeBuffer(0, W, H) { ColumnsInUse = W, RowsInUse = H };
    readonly ExclusiveNativeSnapshootBuffer live = new ExclusiveNativeSnapshootBuffer(0, W, 64);
    readonly ExclusiveNativeBuffer featureMap = new ExclusiveNativeBuffer(1, W, H);
    /// <summary>
    /// The feature rectangle set in the constructor is 4 by 3 pixels, above the 2 by 2 minimum
    /// here, and the constructor asserts that filtering it succeeds.
    /// </summary>
    readonly nqBlobFilter filter = new nqBlobFilter(W, H, 1) { MinBlobWidth = 2, MinBlobHeight = 2, MinBlobExclusionWidth = 1, MinBlobExclusionHeight = 1 };

    public TubeBaseRollMapTests()
    {
      nqDirectory.BasePath = basePath;
      Directory.CreateDirectory(basePath);
      GD.Settings = new tsSettings { NumberOfStripeCamerasExpected = 1, StripeWidthPerCamera = W, MaxCameraRepeatHeight_lines = H, NumberOfLanes = 2 };
      // Each value holds the row in its second byte and the column in its low byte, with a
      // different high tag for reference and live, so a copied pixel shows where it came from;
      // reference (3, 20) is 0x00101403.
      DefectFileTests.Fill(reference, (x, y) => 0x00100000 | (y << 8) | x);
      DefectFileTests.Fill(live, (x, y) => 0x00C00000 | (y << 8) | x);
      // Marks columns 10 to 13 of rows 5 to 7; the mask checks later read (11, 6) inside the
      // rectangle and (20, 6) outside it.
      DefectFileTests.Fill(featureMap, (x, y) => x >= 10 && x < 14 && y >= 5 && y < 8 ? 1 : 0);
      Assert.True(filter.ProcessFilter(featureMap));
    }

    public void Dispose()
    {
      // Releases the write file that the first test opened through GD.Production before its folder
      // is deleted.
      GD.Production.DisposeDefectStorageFileWrite();
      GD.Settings = previousSettings;
      nqDirectory.BasePath = previousBasePath;
      // Finalizers of dropped native buffers and file objects run here, so their handles can be
      // closed before the recursive delete.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      Directory.Delete(basePath, true);
    }

    static int Pixel(ExclusiveNativeBuffer buffer, int x, int y, int bytesPerPixel = 4)
    {
      buffer.Lock();
      // Four-byte pixels are read at y × Stride + 4 × x, and one-byte mask pixels at y × Stride +
      // x; the buffer stays locked only for the read.
      int value = bytesPerPixel == 4 ? Marshal.ReadInt32(buffer.MemoryPtr, y * buffer.Stride + 4 * x) : Marshal.ReadByte(buffer.MemoryPtr, y * buffer.Stride + x);
      buffer.Unlock();
      return value;
    }

    // repeats 1 and 2 with a defect in lane 1 (the reference is entry 0, the defects entries 1 and 2)
    void WriteRoll(nqDefectFile writer)
    {
      // The same result array goes into both entries, so the two repeats carry identical results.
      var result = new int[8, 32];
      result[0, 1] = 12;
      // The offline test expects defect positions 1.0 and 2.0 with storage indices 1 and 2 from
      // these two calls, and the 0.75 passed here is the RegQuality that the show task reports.
      for (int repeat = 1; repeat <= 2; repeat++)
        writer.DefectFileCreateInspectionEntry((ulong)(H * repeat), (ulong)repeat, 0, 0, 1.0, 0.75, reference, 1, 1, live, featureMap, new[] { filter },
          result, Enumerable.Repeat(100, 32).ToArray(), W, new WasteOperationControl(), null, false);
    }

    [Fact]
    public void RollMapThreadShowsThePickedDefectOfTheRollBeingWritten()
    {
      GD.Production.CurrentlyLoadedJobName = "job";
      nqDefectFile writer = GD.Production.CreateDefectStorageFileWrite();
      // The write path follows from the loaded job name: base path, Jobs, the job name, then
      // DefectFilm.
      Assert.Equal(Path.Combine(basePath, "Jobs", "job", "DefectFilm"), GD.Production.defectFileWritePath);
      WriteRoll(writer);
      // The reference buffer starts only W / 4 columns wide, and the check after the block shows
      // that showing a defect sets its columns in use to the full reference width.
      var buffers = new DefectImageBuffers(new ExclusiveNativeBuffer(0, W / 4, H), new ExclusiveNativeBuffer(1, W, H), new ExclusiveNativeBuffer(2, W, H));
      using (var rollMap = new nqDynamicRollMapProcessingClass(buffers, GD.Production.CurrentRollTicket, writer, convertSlotsToRollMapsIfRequired: false))
      {
        // Empties the shared task queue, so the next task taken is the one this selection queued.
        while (SequentialTasks.ConcurrentTasks.TryTake(out _)) { }
        // Picks storage entry 2, which is the second repeat, and passes 5u, which returns as the
        // task's WasteMask.
        rollMap.SelectStorageIndicies(2, -1, 5u);
        Assert.True(SequentialTasks.ConcurrentTasks.TryTake(out SequentialTask task, 5000));
        var show = Assert.IsType<ShowDefectImageTask>(task);
        Assert.Same(buffers, show.DefectImages);
        Assert.Equal((5u, 0.75), (show.WasteMask, show.RegQuality));
      }
      // The using block has disposed the roll map by now, but the buffers still hold what the show
      // task copied into them.
      Assert.Equal(reference.Width, buffers.ReferenceImageBuffer.ColumnsInUse);
      Assert.Equal(Pixel(reference, 3, 20), Pixel(buffers.ReferenceImageBuffer, 3, 20));
      // Outside the blob the defect image holds the reference pixel, while inside the blob, at
      // (11, 6), it holds the live pixel.
      Assert.Equal(Pixel(reference, 3, 20), Pixel(buffers.DefectImageBuffer, 3, 20));
      Assert.Equal(Pixel(live, 11, 6), Pixel(buffers.DefectImageBuffer, 11, 6));
      Assert.Equal(1, Pixel(buffers.DefectMaskImageBuffer, 11, 6, 1));
      Assert.Equal(0, Pixel(buffers.DefectMaskImageBuffer, 20, 6, 1));
    }

    [Fact]
    public void OfflineRollMapGetsTheDefectsOfTheDefectFile()
    {
      // The using block closes the writer before the reader opens the same folder and roll name.
      using (var writer = new nqDefectFile(32, 8, basePath, "roll", 100, nqReferenceEntryPixelFormat.refBGRA, 2, W, H, DateTime.UtcNow))
        WriteRoll(writer);
      var data = new DefectsData(new nqDefectPresentersRegistrar(), new nqBookmarksPresentersRegistrar());
      using (var reader = new nqDefectFile(basePath, "roll", true))
        nqRollMapOffline.ParseRollMap(reader, data);
      // the file's lane 1 is the roll map's first lane, as the live roll map adds it
      Assert.Equal(new[] { (1.0, 1), (2.0, 2) }, data.Defects[0].Select(d => (d.DefectPosition, d.DefectStorageIndex)));
      // The second lane of the roll map gets no defects, and Maximum is the last position written,
      // 2.0.
      Assert.Empty(data.Defects[1]);
      Assert.Equal(2.0, data.Maximum);
    }
  }
}
