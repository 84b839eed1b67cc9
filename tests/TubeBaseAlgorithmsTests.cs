using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Native;
using TubeBase;
using Xunit;

namespace Tests
{
  /// <summary>The image-processing algorithms of the inspection, on small synthetic buffers.</summary>
  [Collection("GD")]
  public class TubeBaseAlgorithmsTests : IDisposable
  {
    const int W = 128, Repeat = 32, Extra = 4;
    readonly tsSettings previousSettings = GD.Settings;
    readonly tsMemory previousMemory = GD.Memory;
    readonly int previousExtra = GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat;

    public TubeBaseAlgorithmsTests()
    {
      GD.Settings = new tsSettings { NumberOfStripeCamerasExpected = 1, StripeWidthPerCamera = W, PhysicalRepeatHeight_mm = Repeat * 0.1, MaxCameraRepeatHeight_lines = 64 };
      GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat = Extra;
    }

    public void Dispose()
    {
      GD.Settings = previousSettings;
      GD.Memory = previousMemory;
      GD.Production.NumberOfVisibleExtraLinesBeforeAndAfterRepeat = previousExtra;
    }

    /// <summary>Writes rows 0 up to aRows (a buffer with margin rows may hold more than Height).</summary>
    internal static void Fill(ExclusiveNativeBuffer buffer, Func<int, int, int> pixel, int? rows = null)
    {
      buffer.Lock();
      for (int y = 0; y < (rows ?? buffer.Height); y++)
        for (int x = 0; x < buffer.Width; x++)
          Marshal.WriteInt32(buffer.MemoryPtr, (y * buffer.Width + x) * 4, pixel(x, y));
      buffer.Unlock();
      buffer.ColumnsInUse = buffer.Width;
      buffer.RowsInUse = buffer.Height;
    }

    internal static byte Byte(ExclusiveNativeBuffer buffer, int x, int y)
    {
      buffer.Lock();
      try { return Marshal.ReadByte(buffer.MemoryPtr, y * buffer.Stride + x); }
      finally { buffer.Unlock(); }
    }

    internal static int Gray(int value) { return value << 16 | value << 8 | value; }

    static int Pattern(int x, int y)
    {
      uint h = (uint)(x * 73856093) ^ (uint)(y * 19349663);
      h ^= h >> 13; h *= 0x5bd1e995; h ^= h >> 15;
      return Gray((int)(h & 0xff));
    }

    static ExclusiveNativeBufferGrRGBTuple Tuple() { return new ExclusiveNativeBufferGrRGBTuple(Channel(), Channel(), Channel(), Channel()); }
    static ExclusiveNativeBuffer Channel()
    {
      var channel = new ExclusiveNativeBuffer(0, 16, 16) { ColumnsInUse = 16, RowsInUse = 16 };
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

      Assert.True(ncc.Registration(false, false, 0, out int relX, out int relY) > 0.99);
      Assert.Equal(3, relX);
      Assert.Equal(2, relY);
      // a direction switched off is not searched; a shift limit shorter than the offset misses it
      ncc.Registration(true, false, 0, out relX, out relY);
      Assert.Equal(0, relX);
      Assert.True(ncc.Registration(false, false, 1, out relX, out relY) < 0.99);
    }

    [Fact]
    public void ErodeShrinksAndDilateGrowsAMask()
    {
      var mask = Tuple();
      foreach (var channel in new[] { mask.R, mask.G, mask.B })
      {
        channel.Lock();
        for (int y = 5; y < 8; y++)
          for (int x = 5; x < 8; x++)
            Marshal.WriteByte(channel.MemoryPtr, y * channel.Stride + x, 255);
        channel.Unlock();
      }
      var eroded = Tuple();
      var dilated = Tuple();
      nqMorph.ErodeRawRGBChannels(mask, eroded);
      nqMorph.DilateRawRGBChannels(mask, dilated);

      Func<ExclusiveNativeBuffer, int> set = c => Enumerable.Range(0, 256).Count(i => Byte(c, i % 16, i / 16) == 255);
      Assert.Equal(1, set(eroded.G));
      Assert.Equal(255, Byte(eroded.B, 6, 6));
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
      nqCalc.CalculateLiveAverageChannels(2, 0, live, average, 4, 2);

      Assert.Equal(4, average.R.ColumnsInUse);
      Assert.Equal(4, average.R.RowsInUse);
      // cell (1, 2): columns 6..9, rows 4..5
      Assert.Equal(7, Byte(average.R, 1, 2));
      Assert.Equal(4, Byte(average.G, 1, 2));
      Assert.Equal(90, Byte(average.B, 1, 2));
      Assert.Equal((60 + 36 + 720) / 24, Byte(average.Gray, 1, 2));
      // the last cell reaches past the image: only its columns 14 and 15 count
      Assert.Equal(14, Byte(average.R, 3, 0));
    }
  }
}
