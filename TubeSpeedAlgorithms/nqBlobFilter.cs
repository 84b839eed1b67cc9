using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Native;

namespace TubeSpeedAlgorithms
{
  /// <summary>
  /// Blob detector of the defect inspection. ProcessFilter finds the connected defect pixels
  /// (8-neighbourhood, every non-zero feature map pixel is a defect pixel) and keeps the blobs that
  /// pass the limits: blobs smaller than the exclusion size in both directions are dropped as noise,
  /// blobs closer than the splash distance are joined to one blob, then a blob needs the minimum width
  /// or height (both with CoupledSizeFiltering) and, with the area sub-filter, at least
  /// MinAreaDensityInPercent of MinAreaWidth x MinAreaHeight defect pixels. Kept blobs are numbered
  /// from 1 in reading order (top, then left). A blob record written by WriteSingleDefectToMemoryStream*
  /// is the header nqDefectFile reads (ushort flags, int defect pixels, int rle blocks, int live pixels,
  /// ushort left, top, right, bottom) followed by its visual data: per row of the blob a 32 bit block
  /// (x offset from left | run length &lt;&lt; 16) and the run's live pixels as 24 bit BGR for every run,
  /// then a 0 block as contour marker closing the row.
  /// </summary>
  public class nqBlobFilter : IDisposable
  {
    public class TimingInfo
    {
      public long Ticks_ProcessFilter_Total;
      public long Ticks_ProcessFilter_PostProcess;
      public long Ticks_ProcessImage_Total;
      public long Ticks_ProcessImage_BuildObjectsMap;
      public long Ticks_ProcessImage_ResetObjectsInfo;
      public long Ticks_ProcessImage_CollectObjectsInfo;
      public long Ticks_ProcessImage_ProcessBlobs;
      public long Ticks_ProcessImage_Sort;
    }

    private class ObjectInfo
    {
      public int Left, Top, Right, Bottom, Pixels;
      public ObjectInfo JoinedTo;
      public int Number;
    }

    private const int BlobHeaderSize = 22;

    private readonly int width;
    private readonly int numberOfThreads;
    private int[] objectsMap;
    private readonly List<int> parents = new List<int>();
    private ObjectInfo[] objects = new ObjectInfo[0];
    private readonly List<ObjectInfo> blobs = new List<ObjectInfo>();
    private int mapWidth;
    private int mapHeight;
    private bool disposed;

    public int MinBlobWidth { get; set; }
    public int MinBlobHeight { get; set; }
    public bool CoupledSizeFiltering { get; set; }
    public bool AreaSubFilterEnabled { get; set; }
    public int MinAreaWidth { get; set; }
    public int MinAreaHeight { get; set; }
    public int MinAreaDensityInPercent { get; set; }
    public int MinBlobExclusionWidth { get; set; }
    public int MinBlobExclusionHeight { get; set; }
    public int MinBlobSplashWidth { get; set; }
    public int MinBlobSplashHeight { get; set; }
    public readonly TimingInfo Timing = new TimingInfo();

    // aNumberOfThreads: the filter works on the calling thread, the value is kept as given
    public nqBlobFilter(int aWidth, int aHeight, int aNumberOfThreads)
    {
      width = aWidth;
      numberOfThreads = aNumberOfThreads;
      objectsMap = new int[aWidth * aHeight];
    }

    public bool HasDefects { get { return blobs.Count > 0; } }

    public int GetBlobCount()
    {
      return blobs.Count;
    }

    public void GetBlobsBounds(int aBlob, out int aLeft, out int aTop, out int aRight, out int aBottom)
    {
      ObjectInfo blob = blobs[aBlob - 1];
      aLeft = blob.Left;
      aTop = blob.Top;
      aRight = blob.Right;
      aBottom = blob.Bottom;
    }

    /// <summary>Finds the blobs of the feature map (its first width columns, all its rows); true if any passed the limits.</summary>
    public bool ProcessFilter(ExclusiveNativeBuffer aFeatureMap)
    {
      if (disposed)
        throw new ObjectDisposedException("nqBlobFilter");
      long start = Stopwatch.GetTimestamp();
      ProcessImage(aFeatureMap);
      long post = Stopwatch.GetTimestamp();
      for (int i = 0; i < blobs.Count; i++)
        blobs[i].Number = i + 1;
      long end = Stopwatch.GetTimestamp();
      Timing.Ticks_ProcessFilter_PostProcess = end - post;
      Timing.Ticks_ProcessFilter_Total = end - start;
      return HasDefects;
    }

    private void ProcessImage(ExclusiveNativeBuffer aFeatureMap)
    {
      long t0 = Stopwatch.GetTimestamp();
      BuildObjectsMap(aFeatureMap);
      long t1 = Stopwatch.GetTimestamp();
      objects = new ObjectInfo[parents.Count];
      blobs.Clear();
      long t2 = Stopwatch.GetTimestamp();
      CollectObjectsInfo();
      long t3 = Stopwatch.GetTimestamp();
      ProcessBlobs();
      long t4 = Stopwatch.GetTimestamp();
      blobs.Sort((a, b) => a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.Left.CompareTo(b.Left));
      long t5 = Stopwatch.GetTimestamp();
      Timing.Ticks_ProcessImage_BuildObjectsMap = t1 - t0;
      Timing.Ticks_ProcessImage_ResetObjectsInfo = t2 - t1;
      Timing.Ticks_ProcessImage_CollectObjectsInfo = t3 - t2;
      Timing.Ticks_ProcessImage_ProcessBlobs = t4 - t3;
      Timing.Ticks_ProcessImage_Sort = t5 - t4;
      Timing.Ticks_ProcessImage_Total = t5 - t0;
    }

    private int Find(int aLabel)
    {
      while (parents[aLabel] != aLabel)
      {
        parents[aLabel] = parents[parents[aLabel]];
        aLabel = parents[aLabel];
      }
      return aLabel;
    }

    private int Join(int aLabel, int aOther)
    {
      if (aOther == 0)
        return aLabel;
      if (aLabel == 0)
        return Find(aOther);
      int a = Find(aLabel), b = Find(aOther);
      if (a == b)
        return a;
      parents[Math.Max(a, b)] = Math.Min(a, b);
      return Math.Min(a, b);
    }

    // first pass of the labelling: a label per pixel, labels of touching pixels joined
    private unsafe void BuildObjectsMap(ExclusiveNativeBuffer aFeatureMap)
    {
      mapWidth = Math.Min(width, aFeatureMap.Width);
      mapHeight = aFeatureMap.Height;
      if (objectsMap.Length < width * mapHeight)
        objectsMap = new int[width * mapHeight];
      parents.Clear();
      parents.Add(0);
      bool locked = !aFeatureMap.IsLocked;
      if (locked)
        aFeatureMap.Lock();
      try
      {
        byte* map = (byte*)aFeatureMap.MemoryPtr;
        int stride = aFeatureMap.Stride;
        int bpp = aFeatureMap.BytesPerPixel;
        for (int y = 0; y < mapHeight; y++)
        {
          byte* line = map + (long)y * stride;
          int row = y * width;
          for (int x = 0; x < mapWidth; x++)
          {
            if (line[x * bpp] == 0)
            {
              objectsMap[row + x] = 0;
              continue;
            }
            int label = x > 0 ? objectsMap[row + x - 1] : 0;
            if (y > 0)
            {
              int up = row - width + x;
              if (x > 0) label = Join(label, objectsMap[up - 1]);
              label = Join(label, objectsMap[up]);
              if (x + 1 < mapWidth) label = Join(label, objectsMap[up + 1]);
            }
            if (label == 0)
            {
              label = parents.Count;
              parents.Add(label);
            }
            objectsMap[row + x] = label;
          }
        }
      }
      finally
      {
        if (locked)
          aFeatureMap.Unlock();
      }
    }

    // second pass: each pixel gets the final label of its object, bounds and pixels per object
    private void CollectObjectsInfo()
    {
      for (int y = 0; y < mapHeight; y++)
      {
        for (int x = 0; x < mapWidth; x++)
        {
          int index = y * width + x;
          if (objectsMap[index] == 0)
            continue;
          int label = Find(objectsMap[index]);
          objectsMap[index] = label;
          ObjectInfo info = objects[label];
          if (info == null)
            objects[label] = new ObjectInfo { Left = x, Top = y, Right = x, Bottom = y, Pixels = 1 };
          else
          {
            info.Left = Math.Min(info.Left, x);
            info.Right = Math.Max(info.Right, x);
            info.Bottom = y;
            info.Pixels++;
          }
        }
      }
    }

    private void ProcessBlobs()
    {
      List<ObjectInfo> candidates = new List<ObjectInfo>();
      foreach (ObjectInfo info in objects)
      {
        if (info != null && (info.Right - info.Left + 1 >= MinBlobExclusionWidth || info.Bottom - info.Top + 1 >= MinBlobExclusionHeight))
          candidates.Add(info);
      }
      // splashes: objects with gaps up to the splash size between their bounds become one blob
      for (bool joined = true; joined; )
      {
        joined = false;
        for (int i = 0; i < candidates.Count; i++)
        {
          for (int j = candidates.Count - 1; j > i; j--)
          {
            ObjectInfo a = candidates[i], b = candidates[j];
            if (b.Left - a.Right - 1 > MinBlobSplashWidth || a.Left - b.Right - 1 > MinBlobSplashWidth
                || b.Top - a.Bottom - 1 > MinBlobSplashHeight || a.Top - b.Bottom - 1 > MinBlobSplashHeight)
              continue;
            a.Left = Math.Min(a.Left, b.Left);
            a.Top = Math.Min(a.Top, b.Top);
            a.Right = Math.Max(a.Right, b.Right);
            a.Bottom = Math.Max(a.Bottom, b.Bottom);
            a.Pixels += b.Pixels;
            b.JoinedTo = a;
            candidates.RemoveAt(j);
            joined = true;
          }
        }
      }
      foreach (ObjectInfo blob in candidates)
      {
        bool wide = blob.Right - blob.Left + 1 >= MinBlobWidth;
        bool high = blob.Bottom - blob.Top + 1 >= MinBlobHeight;
        if (CoupledSizeFiltering ? !(wide && high) : !(wide || high))
          continue;
        if (AreaSubFilterEnabled && blob.Pixels * 100L < (long)MinAreaDensityInPercent * MinAreaWidth * MinAreaHeight)
          continue;
        blobs.Add(blob);
      }
    }

    // number of the kept blob a labelled pixel belongs to, 0 if none
    private int BlobNumberAt(int aIndex)
    {
      int label = objectsMap[aIndex];
      if (label == 0)
        return 0;
      ObjectInfo info = objects[label];
      while (info.JoinedTo != null)
        info = info.JoinedTo;
      return info.Number;
    }

    public int WriteSingleDefectToMemoryStreamFromExclBuffer(IntPtr aStream, ExclusiveNativeBuffer aLiveOriginal, ushort aDefectFlags, int aBlob, int aMaxSize,
                                                             ExclusiveNativeBuffer aFeatureMapByte)
    {
      return WriteSingleDefect(aStream, aLiveOriginal, 0, 0, false, aDefectFlags, aBlob, aMaxSize);
    }

    public int WriteSingleDefectToMemoryStreamFromRingBuffer(IntPtr aStream, ExclusiveNativeSnapshootBuffer aLiveOriginal, int aRegX, int aRegY, ushort aDefectFlags, int aBlob,
                                                             int aMaxSize, ExclusiveNativeBuffer aFeatureMapByte)
    {
      return WriteSingleDefect(aStream, aLiveOriginal, aRegX, aRegY, true, aDefectFlags, aBlob, aMaxSize);
    }

    // Writes the record of blob aBlob (from 1); the live pixel of map pixel (x, y) is (x + aRegX, y + aRegY)
    // of the live image, counted from TopLine round the ring in a ring buffer snapshot. If the record would
    // not fit into aMaxSize bytes, only its header is written.
    private unsafe int WriteSingleDefect(IntPtr aStream, ExclusiveNativeBuffer aLive, int aRegX, int aRegY, bool aRing, ushort aDefectFlags, int aBlob, int aMaxSize)
    {
      ObjectInfo blob = blobs[aBlob - 1];
      int runs = 0, pixels = 0;
      for (int y = blob.Top; y <= blob.Bottom; y++)
      {
        for (int x = blob.Left; x <= blob.Right; x++)
        {
          if (BlobNumberAt(y * width + x) != aBlob)
            continue;
          if (x == blob.Left || BlobNumberAt(y * width + x - 1) != aBlob)
            runs++;
          pixels++;
        }
      }
      int rleBlocks = runs + blob.Bottom - blob.Top + 1;
      bool withVisualData = BlobHeaderSize + 4 * rleBlocks + 3 * pixels <= aMaxSize;
      byte* p = (byte*)aStream;
      *(ushort*)p = aDefectFlags;
      *(int*)(p + 2) = blob.Pixels;
      *(int*)(p + 6) = withVisualData ? rleBlocks : 0;
      *(int*)(p + 10) = withVisualData ? pixels : 0;
      ushort* bounds = (ushort*)(p + 14);
      bounds[0] = (ushort)blob.Left;
      bounds[1] = (ushort)blob.Top;
      bounds[2] = (ushort)blob.Right;
      bounds[3] = (ushort)blob.Bottom;
      if (!withVisualData)
        return BlobHeaderSize;
      p += BlobHeaderSize;
      bool locked = !aLive.IsLocked;
      if (locked)
        aLive.Lock();
      try
      {
        for (int y = blob.Top; y <= blob.Bottom; y++)
        {
          long row = aRing ? ((ExclusiveNativeSnapshootBuffer)aLive).ApplyOffset(aLive.TopLine, y + aRegY) : y;
          for (int x = blob.Left; x <= blob.Right; )
          {
            if (BlobNumberAt(y * width + x) != aBlob)
            {
              x++;
              continue;
            }
            int length = 0;
            uint* block = (uint*)p;
            p += 4;
            for (; x <= blob.Right && BlobNumberAt(y * width + x) == aBlob; x++, length++)
            {
              byte* live = LivePixel(aLive, x + aRegX, row);
              p[0] = live == null ? (byte)0 : live[0];
              p[1] = live == null ? (byte)0 : live[1];
              p[2] = live == null ? (byte)0 : live[2];
              p += 3;
            }
            *block = (uint)(x - length - blob.Left) | ((uint)length << 16);
          }
          *(uint*)p = 0;
          p += 4;
        }
      }
      finally
      {
        if (locked)
          aLive.Unlock();
      }
      return BlobHeaderSize + 4 * rleBlocks + 3 * pixels;
    }

    // BGRA pixel of the live image, null outside of it
    private static unsafe byte* LivePixel(ExclusiveNativeBuffer aLive, int aX, long aY)
    {
      if (aX < 0 || aX >= aLive.Width || aY < 0 || aY >= aLive.Height)
        return null;
      return (byte*)aLive.MemoryPtr + (long)aY * aLive.Stride + aX * aLive.BytesPerPixel;
    }

    public void Dispose()
    {
      disposed = true;
      objectsMap = null;
      objects = new ObjectInfo[0];
      blobs.Clear();
    }
  }
}
