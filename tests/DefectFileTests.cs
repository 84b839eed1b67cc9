/*
 * Builds one fixture for each test: two reference buffers with different pixel seeds, a live ring
 * buffer, and a feature map whose marked blobs are filtered once. It also fills a per-lane result
 * table and lane areas. Rolls are written through the nqDefectFile writer and read back through
 * the reading constructor, a shared read-only instance or the index streams. The tests check entry
 * counts, defective lanes, packed reference pixels and each blob's visual stream, and they also
 * cover the built-in test writers, the index capacity, missing directories and a mismatched index
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Native;
using TubeRecorder.DefectFile;
using TubeRecorder.DefectFile.Index;
using TubeSpeedAlgorithms;
using TubeSystem;
using Xunit;

namespace Tests
{
  public class DefectFileTests : IDisposable
  {
    /// <summary>
    /// RegX and RegY are passed as registration offsets for every entry; stored live pixels come
    /// from positions shifted by them.
    /// </summary>
    const int W = 64, H = 48, RegX = 2, RegY = 3;
    /// <summary>
    /// Every test gets its own directory, so rolls of the same name never collide.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "DefectFileTests_" + Guid.NewGuid().ToString("N"));
    readonly ExclusiveNativeBuffer[] references = { Reference(1), Reference(2) };
    /// <summary>
    /// The live buffer holds 64 rows starting at TopLine 50; row indices wrap, as the &amp; 63 in
    /// the pixel check shows.
    /// </summary>
    readonly ExclusiveNativeSnapshootBuffer live = new ExclusiveNativeSnapshootBuffer(0, W, 64) { TopLine = 50 };
    readonly ExclusiveNativeBuffer featureMap = new ExclusiveNativeBuffer(1, W, H);
    readonly nqBlobFilter filter = new nqBlobFilter(W, H, 1) { MinBlobWidth = 3, MinBlobHeight = 3, MinBlobExclusionWidth = 2, MinBlobExclusionHeight = 2 };
    /// <summary>
    /// Lane 1 gets 20 + 5 = 25 defective pixels from two rows of the table, and lane 3 gets 7.
    /// These are the two lanes the entries must report.
    /// </summary>
    readonly int[,] result = new int[8, 32];
    readonly int[] laneAreas = new int[32];

    public DefectFileTests()
    {
      Directory.CreateDirectory(dir);
      // Each live pixel encodes 200, its row and its column, so any stored copy reveals where it
      // was taken from.
      Fill(live, (x, row) => (200 << 16) | (row << 8) | x);
      Fill(featureMap, (x, y) => 0);
      // blob 1: a 5 x 4 block; blob 2: an L of 6 + 10 pixels; a single pixel that is only noise
      Mark(5, 9, 3, 6);
      Mark(30, 35, 10, 10);
      Mark(30, 30, 11, 20);
      Mark(50, 50, 40, 40);
      Assert.True(filter.ProcessFilter(featureMap));
      result[0, 1] = 20;
      result[1, 1] = 5;
      result[0, 3] = 7;
      for (int i = 0; i < laneAreas.Length; i++)
        laneAreas[i] = 100;
    }

    public void Dispose()
    {
      // Runs pending finalizers of defect-file objects before their directory is deleted.
      GC.Collect();
      GC.WaitForPendingFinalizers();
      Directory.Delete(dir, true);
    }

    static ExclusiveNativeBuffer Reference(int seed)
    {
      // Only 60 of 64 columns and 40 of 48 rows are in use. The stored reference holds just that
      // area, packed at 60 pixels per row.
      var reference = new ExclusiveNativeBuffer(0, W, H) { ColumnsInUse = W - 4, RowsInUse = H - 8 };
      Fill(reference, (x, y) => (seed << 20) | (y << 8) | x);
      return reference;
    }

    internal static void Fill(ExclusiveNativeBuffer buffer, Func<int, int, int> pixel)
    {
      // The pointer is only readable while the buffer is locked, so every access sits between Lock
      // and Unlock.
      buffer.Lock();
      for (int y = 0; y < buffer.Height; y++)
        for (int x = 0; x < buffer.Width; x++)
          Marshal.WriteInt32(buffer.MemoryPtr, y * buffer.Stride + 4 * x, pixel(x, y));
      buffer.Unlock();
    }

    void Mark(int left, int right, int top, int bottom)
    {
      featureMap.Lock();
      for (int y = top; y <= bottom; y++)
        for (int x = left; x <= right; x++)
          Marshal.WriteByte(featureMap.MemoryPtr, y * featureMap.Stride + 4 * x, 1);
      featureMap.Unlock();
    }

    nqDefectFile CreateWriter(string name)
    {
      // The sizes 32 and 8 match the lane-area array and the result table.
      return new nqDefectFile(32, 8, dir, name, 100, nqReferenceEntryPixelFormat.refBGRA, 4, W, H, DateTime.UtcNow);
    }

    // an inspection entry of repeat aRepeat against reference aReference (a new reference entry when it changes)
    void Inspect(nqDefectFile writer, int aRepeat, int aReference)
    {
      // The first value is 1000 times the repeat number. Each call gets a fresh
      // WasteOperationControl, so no lane is in waste.
      writer.DefectFileCreateInspectionEntry((ulong)(1000 * aRepeat), (ulong)aRepeat, RegX, RegY, 1.0, 0.9,
        references[aReference - 1], (ulong)aReference, (ulong)aReference, live, featureMap, new[] { filter },
        result, laneAreas, W - 4, new WasteOperationControl(), null, false);
    }

    // roll: reference 1, defects of repeats 1 and 2, reference 2, defects of repeats 3 and 4
    void WriteRoll(string name)
    {
      // The four inspections give six entries, numbered from 0: R, D1, D2, R, D3, D4. Entry 1 is
      // repeat 1, entry 3 is the second reference and entry 4 is repeat 3.
      using (var writer = CreateWriter(name))
      {
        Inspect(writer, 1, 1);
        Inspect(writer, 2, 1);
        Inspect(writer, 3, 2);
        Inspect(writer, 4, 2);
      }
    }

    void AssertDefectEntry(nqDefectFile.EntryData entry, int repeat, int reference)
    {
      Assert.Equal(nqDefectFileEntryType.dfeDefect, entry.Type);
      Assert.Equal((ulong)repeat, entry.CurrentRepeatNumber);
      Assert.Equal(2u, entry.NumberOfDefectiveLanes);
      entry.CurrentLane.SelectIndexedPosition(0);
      Assert.Equal(1, entry.CurrentLane.RealLaneNumber);
      Assert.Equal(25u, entry.CurrentLane.NumberOfDefectivePixels);
      entry.CurrentLane.SelectIndexedPosition(1);
      Assert.Equal(3, entry.CurrentLane.RealLaneNumber);
      Assert.Equal(7u, entry.CurrentLane.NumberOfDefectivePixels);

      // Compares the reference area in use: source rows are W * 4 bytes apart, stored rows (W - 4)
      // * 4. For y = 1 and x = 0 that is offset 256 against offset 240.
      references[reference - 1].Lock();
      for (int y = 0; y < H - 8; y++)
        for (int x = 0; x < W - 4; x++)
          Assert.Equal(Marshal.ReadInt32(references[reference - 1].MemoryPtr, y * W * 4 + 4 * x), Marshal.ReadInt32(entry.ReferenceDataPtr, (y * (W - 4) + x) * 4));
      references[reference - 1].Unlock();

      Assert.Equal(2u, entry.NumberOfStoredBlobs);
      for (int blob = 1; blob <= 2; blob++)
      {
        // Blob headers are indexed from 0, while the filter numbers its blobs from 1.
        entry.GotoAndReadBlobHeader((uint)blob - 1);
        var read = entry.CurrentBlob;
        filter.GetBlobsBounds(blob, out int left, out int top, out int right, out int bottom);
        Assert.Equal(new[] { left, top, right, bottom }, new int[] { read.Left, read.Top, read.Right, read.Bottom });
        Assert.Equal(nqDefectBlobFlags.dbfHasPosition | nqDefectBlobFlags.dbfHasDefectPixels | nqDefectBlobFlags.dbfHasLivePixels | nqDefectBlobFlags.dbfIsProduceDefect, read.DefectFlags);
        // visual data: per row (x offset | length << 16) blocks each followed by its BGR pixels, a 0 block ends the row
        var pixels = new Dictionary<int, int>();
        // The offset walks the whole stream. A block's low 16 bits give the x offset from Left and
        // its high 16 bits the run length, and each pixel takes 3 bytes. For blob 2 (Left 30), row
        // 10 is one block 6 << 16 with six pixels; each later row is 1 << 16 with one pixel.
        int offset = 0;
        for (int y = read.Top; y <= read.Bottom; y++)
        {
          for (uint block; (block = (uint)Marshal.ReadInt32(read.VisualDataStream, offset)) != 0; )
          {
            offset += 4;
            for (int i = 0, x = read.Left + (int)(block & 0xFFFF); i < block >> 16; i++, x++, offset += 3)
              pixels[y * W + x] = Marshal.ReadByte(read.VisualDataStream, offset) | Marshal.ReadByte(read.VisualDataStream, offset + 1) << 8 | Marshal.ReadByte(read.VisualDataStream, offset + 2) << 16;
          }
          // Skips the 0 block that ends the row.
          offset += 4;
        }
        Assert.Equal(read.VisualDataLength, offset);
        // The counts are 20 for blob 1 and 16 for blob 2.
        Assert.Equal(read.NumberOfDefectPixels, pixels.Count);
        featureMap.Lock();
        foreach (var pixel in pixels)
        {
          int x = pixel.Key % W, y = pixel.Key / W;
          Assert.Equal(1, Marshal.ReadByte(featureMap.MemoryPtr, y * featureMap.Stride + 4 * x));
          // The live pixel is read shifted by the registration, with its row wrapped in the ring.
          // At y = 3, x = 5 the row is (50 + 3 + 3) & 63 = 56, giving (200 << 16) | (56 << 8) | 7.
          Assert.Equal((200 << 16) | (((live.TopLine + y + RegY) & 63) << 8) | (x + RegX), pixel.Value);
        }
        featureMap.Unlock();
      }
    }

    [Fact]
    public void RollReadsBackEntriesAtRandom()
    {
      WriteRoll("roll");
      using (var reader = new nqDefectFile(dir, "roll"))
      {
        Assert.Equal(6ul, reader.TotalNumberOfEntries);
        Assert.Equal(2ul, reader.NumberOfReferenceEntries);
        Assert.Equal(4ul, reader.NumberOfDefectEntries);
        // Entries are read out of order, backwards and forwards.
        reader.GotoAndReadEntry(4);
        AssertDefectEntry(reader.CurrentEntry, 3, 2);
        reader.GotoAndReadEntry(1);
        AssertDefectEntry(reader.CurrentEntry, 1, 1);
        reader.GotoAndReadEntry(3);
        Assert.True(reader.CurrentEntry.IsReference);
        Assert.Equal((uint)(W - 4), reader.CurrentEntry.ReferenceColumnsInUse);
      }
    }

    [Fact]
    public void ReferenceReadRightAfterItsDefectEntryIsTheReference()
    {
      WriteRoll("roll");
      using (var reader = new nqDefectFile(dir, "roll"))
      {
        // Entry 4 is a defect against the reference stored at entry 3. Reading entry 3 next must
        // still yield the reference entry.
        reader.GotoAndReadEntry(4);
        reader.GotoAndReadEntry(3);
        Assert.True(reader.CurrentEntry.IsReference);
      }
    }

    [Fact]
    public void LaneInWasteHasItsDefectPixelsNotCounted()
    {
      // Lane 1 defective on two steps with activation 1: in waste (Waste|Start, then Waste).
      var waste = new WasteOperationControl();
      var results = new uint[20];
      results[0] = 1;
      for (int i = 0; i < 2; i++)
        waste.ProcessStates(1, 1, false, results, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(uint.MaxValue, 20)), 20);
      // The waste object that saw lane 1 twice is handed to the writer, so lane 1 is left out and
      // only lane 3 remains.
      using (var writer = CreateWriter("waste"))
        writer.DefectFileCreateInspectionEntry(1000, 1, RegX, RegY, 1.0, 0.9, references[0], 1, 1, live, featureMap, new[] { filter },
          result, laneAreas, W - 4, waste, null, false);
      using (var reader = new nqDefectFile(dir, "waste"))
      {
        reader.GotoAndReadEntry(1);
        Assert.Equal(1u, reader.CurrentEntry.NumberOfDefectiveLanes);
        reader.CurrentEntry.CurrentLane.SelectIndexedPosition(0);
        Assert.Equal(3, reader.CurrentEntry.CurrentLane.RealLaneNumber);
      }
    }

    [Fact]
    public void RewindWalksAllEntriesInOrder()
    {
      WriteRoll("roll");
      using (var reader = new nqDefectFile(dir, "roll"))
      {
        reader.GotoAndReadEntry(5);
        // Rewind restarts at the first entry after a jump to the last one. ReadHeadersAndNext
        // returns false after the sixth entry.
        reader.Rewind();
        var walked = new List<string>();
        while (reader.ReadHeadersAndNext())
          walked.Add(reader.CurrentEntry.IsReference ? "R" : "D" + reader.CurrentEntry.CurrentRepeatNumber + "/" + reader.CurrentEntry.NumberOfDefectiveLanes);
        Assert.Equal(new[] { "R", "D1/2", "D2/2", "R", "D3/2", "D4/2" }, walked);
      }
    }

    [Fact]
    public void SharedInstanceReadsWhileTheRollIsWritten()
    {
      using (var writer = CreateWriter("live"))
      {
        Inspect(writer, 1, 1);
        Inspect(writer, 2, 1);
        // The shared instance reads entries written before it was created, and entry 4, which is
        // written afterwards.
        using (var shared = writer.CreateSharedReadOnlyInstance())
        {
          shared.GotoAndReadEntry(2);
          AssertDefectEntry(shared.CurrentEntry, 2, 1);
          Inspect(writer, 3, 2);
          shared.GotoAndReadEntry(4);
          AssertDefectEntry(shared.CurrentEntry, 3, 2);
        }
      }
    }

    [Fact]
    public void IndexStreamsHoldAllThenOnlyNewEntries()
    {
      using (var writer = CreateWriter("index"))
      {
        Inspect(writer, 1, 1);
        Inspect(writer, 2, 1);
        Assert.Equal(new ulong[] { 0, 1, 2 }, EntryNumbers(writer.GetAllIndexData()));
        Inspect(writer, 3, 2);
        // New-index data holds only entries added since the last fetch, so a second fetch is
        // empty. All-index data is not affected by fetching.
        Assert.Equal(new ulong[] { 3, 4 }, EntryNumbers(writer.GetNewIndexData()));
        Assert.Empty(EntryNumbers(writer.GetNewIndexData()));
        Assert.Equal(new ulong[] { 0, 1, 2, 3, 4 }, EntryNumbers(writer.GetAllIndexData()));
      }
    }

    /// <summary>
    /// Parses the stream as an int32 count, then, only when the count is non-zero, a uint32 record
    /// size and that many records. The entry number is taken from each record's first 8 bytes. The
    /// whole stream must be consumed.
    /// </summary>
    static ulong[] EntryNumbers(Stream stream)
    {
      stream.Position = 0;
      var reader = new BinaryReader(stream);
      var numbers = new ulong[reader.ReadInt32()];
      if (numbers.Length > 0)
      {
        uint size = reader.ReadUInt32();
        for (int i = 0; i < numbers.Length; i++)
          numbers[i] = BitConverter.ToUInt64(reader.ReadBytes((int)size), 0);
      }
      Assert.Equal(stream.Length, stream.Position);
      return numbers;
    }

    [Fact]
    public void BuiltInTestWritersWriteTheirEntries()
    {
      using (var writer = CreateWriter("test"))
        writer.DefectFileCreateTest(640, 100);
      using (var writer = CreateWriter("inspection"))
      {
        writer.DefectFileCreateTestInspectionEntries(references[0], live, featureMap, filter, null, null);
      }
      // The last argument caps the number of entries: writing the test index fits into 10 and into
      // 8, but not into 7.
      using (var index = new nqDefectIndexFile(dir, "index", 10))
        index.IndexFileCreate("index");

      using (var reader = new nqDefectFile(dir, "test"))
      {
        Assert.Equal(new ulong[] { 5, 2, 3 }, new[] { reader.TotalNumberOfEntries, reader.NumberOfReferenceEntries, reader.NumberOfDefectEntries });
        reader.GotoAndReadEntry(1);
        Assert.Equal(2u, reader.CurrentEntry.NumberOfStoredBlobs);
        reader.CurrentEntry.GotoAndReadBlobHeader(1);
        Assert.Equal(new[] { 100, 300, 200, 400 }, new int[] { reader.CurrentEntry.CurrentBlob.Left, reader.CurrentEntry.CurrentBlob.Top, reader.CurrentEntry.CurrentBlob.Right, reader.CurrentEntry.CurrentBlob.Bottom });
      }
      using (var reader = new nqDefectFile(dir, "inspection"))
      {
        Assert.Equal(new ulong[] { 5, 2, 3 }, new[] { reader.TotalNumberOfEntries, reader.NumberOfReferenceEntries, reader.NumberOfDefectEntries });
        reader.GotoAndReadEntry(4);
        Assert.Equal(2u, reader.CurrentEntry.NumberOfStoredBlobs);
      }
      // The index test writes 8 entries: 2 references and 6 defects.
      using (var index = new nqDefectIndexFile(dir, "index"))
        Assert.Equal(new ulong[] { 8, 2, 6 }, new[] { index.TotalNumberOfEntries, index.NumberOfReferenceEntries, index.NumberOfDefectEntries });
    }

    [Fact]
    public void FilesThatCannotBeCreatedThrowAndAFullIndexTakesNoMoreEntries()
    {
      string missing = Path.Combine(dir, "missing");
      // A directory that does not exist makes both constructors throw IOException.
      Assert.Throws<IOException>(() => new nqDefectFile(32, 8, missing, "roll", 100, nqReferenceEntryPixelFormat.refBGRA, 4, W, H, DateTime.UtcNow));
      Assert.Throws<IOException>(() => new nqDefectIndexFile(missing, "index", 10));
      // Their finalizers write no header into the handles that were never opened.
      GC.Collect();
      GC.WaitForPendingFinalizers();

      using (var index = new nqDefectIndexFile(dir, "eight", 8))
        index.IndexFileCreate("eight");
      using (var index = new nqDefectIndexFile(dir, "seven", 7))
        Assert.Throws<Exception>(() => index.IndexFileCreate("seven"));
      // The failed seven-entry file is exactly one entry shorter than the eight-entry file.
      Assert.Equal(new FileInfo(Directory.GetFiles(dir, "eight.*")[0]).Length - nqDefectIndexFile.EntryData.indexFileCurrentVersionEntrySize,
        new FileInfo(Directory.GetFiles(dir, "seven.*")[0]).Length);
    }

    [Fact]
    public void RollWhoseIndexDoesNotMatchIsRefused()
    {
      WriteRoll("roll");
      using (var writer = CreateWriter("other"))
        Inspect(writer, 1, 1);
      // The copied index lists the other roll's 2 entries, while this roll holds 6, so opening it
      // fails with that message.
      File.Copy(Path.Combine(dir, "other.tdi"), Path.Combine(dir, "roll.tdi"), true);
      var refused = Assert.Throws<Exception>(() => new nqDefectFile(dir, "roll"));
      Assert.Contains("total number 2 of entries in index file does not mach expected number 6", refused.Message);
    }
  }

  public class BlobFilterTests
  {
    [Fact]
    public void LimitsDropNoiseJoinSplashesAndFilterSizes()
    {
      // Both kept blobs meet only the width minimum of 6. With CoupledSizeFiltering on, none is
      // kept and ProcessFilter returns false.
      using (var map = new ExclusiveNativeBuffer(0, 40, 20))
      using (var filter = new nqBlobFilter(40, 20, 1) { MinBlobWidth = 6, MinBlobHeight = 6, MinBlobExclusionWidth = 2, MinBlobExclusionHeight = 2, MinBlobSplashWidth = 2, MinBlobSplashHeight = 2 })
      {
        map.Lock();
        for (int i = 0; i < 40 * 20; i++)
          Marshal.WriteInt32(map.MemoryPtr, 4 * i, 0);
        Action<int, int, int, int> mark = (l, r, t, b) =>
        {
          for (int y = t; y <= b; y++)
            for (int x = l; x <= r; x++)
              Marshal.WriteByte(map.MemoryPtr, y * map.Stride + 4 * x, 255);
        };
        // The gap between the two splashes is 2 pixels, within the 2 x 2 splash limit, so they
        // join into one blob from x 1 to 8.
        mark(1, 3, 1, 3);     // two 3 x 3 splashes 2 pixels apart: one blob 8 wide
        mark(6, 8, 1, 3);
        mark(20, 20, 1, 1);   // noise
        mark(15, 24, 10, 10); // a line 10 x 1
        mark(30, 32, 15, 16); // 3 x 2: too small
        map.Unlock();

        Assert.True(filter.ProcessFilter(map));
        Assert.Equal(2, filter.GetBlobCount());
        filter.GetBlobsBounds(1, out int l1, out int t1, out int r1, out int b1);
        filter.GetBlobsBounds(2, out int l2, out int t2, out int r2, out int b2);
        Assert.Equal(new[] { 1, 1, 8, 3, 15, 10, 24, 10 }, new[] { l1, t1, r1, b1, l2, t2, r2, b2 });

        filter.CoupledSizeFiltering = true;
        Assert.False(filter.ProcessFilter(map));

        filter.CoupledSizeFiltering = false;
        filter.AreaSubFilterEnabled = true;
        // With the area sub-filter at 4 x 4 and a required density of 100 percent, only the joined
        // splash blob survives.
        filter.MinAreaWidth = filter.MinAreaHeight = 4;
        filter.MinAreaDensityInPercent = 100;
        filter.ProcessFilter(map);
        Assert.Equal(1, filter.GetBlobCount()); // 18 pixels fill 4 x 4, 10 do not
      }
    }
  }
}
