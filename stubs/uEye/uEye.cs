/*
 * Stand-in for the uEye camera SDK class `uEye` (no registry serves it). It simulates one colour
 * camera with a 1280 x 1024 sensor: in live mode every WaitForNextImage writes a new frame of the
 * current AOI (32 bits a pixel, blue-green-red-0) into the image memory it was given. The scene is
 * a set of colour bars, a grid and a white line that moves one step each frame; gain, gamma,
 * saturation and the mirror effects change the pixels written. Parameter files are only checked
 * for presence, I2C writes are kept per device and register, edge enhancement is only stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public class uEye
{
  public const int IS_SUCCESS = 0;
  public const int IS_NO_SUCCESS = -1;
  public const int IS_IGNORE_PARAMETER = -1;
  public const int IS_TIMED_OUT = 122;
  public const int IS_INVALID_PARAMETER = 125;
  public const uint IS_AOI_IMAGE_SET_AOI = 0x0001;
  public const int IS_SET_TRIGGER_HI_LO = 0x1001;
  public const int IS_SET_TRIGGER_SOFTWARE = 0x1008;
  public const int IS_SET_ROP_MIRROR_UPDOWN = 0x0008;
  public const int IS_SET_ROP_MIRROR_LEFTRIGHT = 0x0040;

  const int SensorWidth = 1280, SensorHeight = 1024, FramePeriod_ms = 100;

  public struct SENSORINFO
  {
    public ushort SensorID;
    public string strSensorName;
    public byte nColorMode;
    public uint nMaxWidth;
    public uint nMaxHeight;
  }

  public struct CAMINFO
  {
    public string SerNo;
    public string ID;
    public string Version;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct IS_RECT
  {
    public int s32X;
    public int s32Y;
    public int s32Width;
    public int s32Height;
  }

  class ImageMem
  {
    public IntPtr Ptr;
    public int Id, Width, Height, Bits;
    public bool Locked;
  }

  readonly object sync = new object();
  readonly Dictionary<int, ImageMem> memories = new Dictionary<int, ImageMem>();
  readonly List<ImageMem> sequence = new List<ImageMem>();
  readonly Dictionary<int, byte[]> i2cRegisters = new Dictionary<int, byte[]>();
  bool open, live, queue;
  int nextMemId = 1, nextSequence;
  long frameNo;
  DateTime nextFrameAt;
  IS_RECT aoi = new IS_RECT { s32Width = SensorWidth, s32Height = SensorHeight };
  int masterGain, redGain, greenGain, blueGain, gamma = 100, saturationU = 100, saturationV = 100;
  int triggerMode = IS_SET_TRIGGER_SOFTWARE, triggerDelay_us, edgeEnhancement, hardwareGamma;
  bool mirrorUpDown, mirrorLeftRight;

  public static int GetDLLVersion() { return (1 << 24) | (0 << 16) | 1; }

  public static int GetNumberOfCameras(ref int pnNumCams)
  {
    pnNumCams = 1;
    return IS_SUCCESS;
  }

  public int InitCamera(int hCam, int hWnd)
  {
    lock (sync) open = true;
    return IS_SUCCESS;
  }

  public int ExitCamera()
  {
    lock (sync)
    {
      open = live = queue = false;
      foreach (ImageMem m in memories.Values) Marshal.FreeHGlobal(m.Ptr);
      memories.Clear();
      sequence.Clear();
      Monitor.PulseAll(sync);
    }
    return IS_SUCCESS;
  }

  public bool IsOpen() { lock (sync) return open; }

  public int LoadParameters(string pFilename) { return File.Exists(pFilename) ? IS_SUCCESS : IS_NO_SUCCESS; }

  public int GetSensorInfo(ref SENSORINFO pInfo)
  {
    pInfo.SensorID = 1;
    pInfo.strSensorName = "SIM1280C";
    pInfo.nColorMode = 2; // colour sensor
    pInfo.nMaxWidth = SensorWidth;
    pInfo.nMaxHeight = SensorHeight;
    return IS_SUCCESS;
  }

  public int GetCameraInfo(ref CAMINFO pInfo)
  {
    pInfo.SerNo = "0000000001";
    pInfo.ID = "Simulated camera";
    pInfo.Version = "1.0";
    return IS_SUCCESS;
  }

  public int AllocImageMem(int width, int height, int bits, ref IntPtr ppcImg, ref int pid)
  {
    if (width <= 0 || height <= 0 || bits != 32) return IS_INVALID_PARAMETER;
    lock (sync)
    {
      ImageMem m = new ImageMem { Ptr = Marshal.AllocHGlobal(width * height * 4), Id = nextMemId++, Width = width, Height = height, Bits = bits };
      memories[m.Id] = m;
      ppcImg = m.Ptr;
      pid = m.Id;
    }
    return IS_SUCCESS;
  }

  public int AddToSequence(IntPtr pMem, int nId)
  {
    lock (sync)
    {
      ImageMem m;
      if (!memories.TryGetValue(nId, out m) || m.Ptr != pMem) return IS_INVALID_PARAMETER;
      sequence.Add(m);
    }
    return IS_SUCCESS;
  }

  public int InitImageQueue(int nMode)
  {
    lock (sync)
    {
      if (sequence.Count == 0) return IS_NO_SUCCESS;
      queue = true;
    }
    return IS_SUCCESS;
  }

  public int ExitImageQueue()
  {
    lock (sync) { queue = false; Monitor.PulseAll(sync); }
    return IS_SUCCESS;
  }

  public int CaptureVideo(int wait)
  {
    lock (sync)
    {
      if (!open) return IS_NO_SUCCESS;
      if (!live) nextFrameAt = DateTime.UtcNow.AddMilliseconds(FramePeriod_ms + triggerDelay_us / 1000);
      live = true;
      Monitor.PulseAll(sync);
    }
    return IS_SUCCESS;
  }

  public int StopLiveVideo(int wait)
  {
    lock (sync) { live = false; Monitor.PulseAll(sync); }
    return IS_SUCCESS;
  }

  /// <summary>
  /// Waits for the next frame of the live video, writes it into the next free memory of the
  /// sequence and hands that memory out locked until UnlockSeqBuf.
  /// </summary>
  public int WaitForNextImage(uint timeout, ref IntPtr ppcImg, ref int pid)
  {
    ImageMem target;
    IS_RECT rect;
    byte[][] lut;
    int sat;
    bool lr, ud;
    long frame;
    lock (sync)
    {
      DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
      while (true)
      {
        if (!queue) return IS_NO_SUCCESS;
        DateTime now = DateTime.UtcNow;
        target = NextFree();
        if (live && target != null && now >= nextFrameAt) break;
        if (now >= deadline) return IS_TIMED_OUT;
        DateTime until = live && nextFrameAt < deadline ? nextFrameAt : deadline;
        Monitor.Wait(sync, TimeSpan.FromMilliseconds(Math.Max(1, (until - now).TotalMilliseconds)));
      }
      nextFrameAt = DateTime.UtcNow.AddMilliseconds(FramePeriod_ms + triggerDelay_us / 1000);
      nextSequence = sequence.IndexOf(target) + 1;
      target.Locked = true;
      rect = aoi;
      lut = BuildLut();
      sat = (saturationU + saturationV) / 2;
      lr = mirrorLeftRight;
      ud = mirrorUpDown;
      frame = ++frameNo;
    }
    if ((long)rect.s32Width * rect.s32Height > (long)target.Width * target.Height)
      rect.s32Height = target.Width * target.Height / rect.s32Width;
    Render(target.Ptr, rect, lut, sat, lr, ud, frame);
    ppcImg = target.Ptr;
    pid = target.Id;
    return IS_SUCCESS;
  }

  ImageMem NextFree()
  {
    for (int k = 0; k < sequence.Count; k++)
    {
      ImageMem m = sequence[(nextSequence + k) % sequence.Count];
      if (!m.Locked) return m;
    }
    return null;
  }

  public int UnlockSeqBuf(int nNum, IntPtr pcMem)
  {
    lock (sync)
    {
      ImageMem m;
      if (!memories.TryGetValue(nNum, out m) || m.Ptr != pcMem) return IS_INVALID_PARAMETER;
      m.Locked = false;
      Monitor.PulseAll(sync);
    }
    return IS_SUCCESS;
  }

  public int AOI(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    if (nCommand != IS_AOI_IMAGE_SET_AOI || cbSizeOfParam < Marshal.SizeOf(typeof(IS_RECT))) return IS_INVALID_PARAMETER;
    IS_RECT r = (IS_RECT)Marshal.PtrToStructure(pParam, typeof(IS_RECT));
    if (r.s32X < 0 || r.s32Y < 0 || r.s32Width < 2 || r.s32Height < 2 || (r.s32Y & 1) != 0 || (r.s32Height & 1) != 0
        || r.s32X + r.s32Width > SensorWidth || r.s32Y + r.s32Height > SensorHeight)
      return IS_INVALID_PARAMETER;
    lock (sync) aoi = r;
    return IS_SUCCESS;
  }

  public int SetTriggerDelay(int nTriggerDelay)
  {
    if (nTriggerDelay < 0) return IS_INVALID_PARAMETER;
    lock (sync) triggerDelay_us = nTriggerDelay;
    return IS_SUCCESS;
  }

  /// <summary>Hardware trigger (hi-lo edge) or software trigger; the simulated trigger line pulses at the frame rate.</summary>
  public int SetExternalTrigger(int nTriggerMode)
  {
    if (nTriggerMode != IS_SET_TRIGGER_HI_LO && nTriggerMode != IS_SET_TRIGGER_SOFTWARE && nTriggerMode != 0) return IS_INVALID_PARAMETER;
    lock (sync) triggerMode = nTriggerMode;
    return IS_SUCCESS;
  }

  public int SetHardwareGain(int nMaster, int nRed, int nGreen, int nBlue)
  {
    foreach (int g in new[] { nMaster, nRed, nGreen, nBlue })
      if (g != IS_IGNORE_PARAMETER && (g < 0 || g > 100)) return IS_INVALID_PARAMETER;
    lock (sync)
    {
      if (nMaster != IS_IGNORE_PARAMETER) masterGain = nMaster;
      if (nRed != IS_IGNORE_PARAMETER) redGain = nRed;
      if (nGreen != IS_IGNORE_PARAMETER) greenGain = nGreen;
      if (nBlue != IS_IGNORE_PARAMETER) blueGain = nBlue;
    }
    return IS_SUCCESS;
  }

  public int SetHardwareGamma(int nMode)
  {
    lock (sync) hardwareGamma = nMode;
    return IS_SUCCESS;
  }

  /// <summary>Gamma times 100 (1 .. 1000); 100 leaves the pixels as they are.</summary>
  public int SetGamma(int nGamma)
  {
    if (nGamma < 1 || nGamma > 1000) return IS_INVALID_PARAMETER;
    lock (sync) gamma = nGamma;
    return IS_SUCCESS;
  }

  /// <summary>Colour saturation in percent (0 .. 200) for the U and V chroma.</summary>
  public int SetSaturation(int ChromU, int ChromV)
  {
    if (ChromU < 0 || ChromU > 200 || ChromV < 0 || ChromV > 200) return IS_INVALID_PARAMETER;
    lock (sync) { saturationU = ChromU; saturationV = ChromV; }
    return IS_SUCCESS;
  }

  public int SetEdgeEnhancement(int nEnable)
  {
    if (nEnable < 0 || nEnable > 2) return IS_INVALID_PARAMETER;
    lock (sync) edgeEnhancement = nEnable;
    return IS_SUCCESS;
  }

  public int SetRopEffect(int effect, int param, int reserved)
  {
    lock (sync)
    {
      if (effect == IS_SET_ROP_MIRROR_UPDOWN) mirrorUpDown = param != 0;
      else if (effect == IS_SET_ROP_MIRROR_LEFTRIGHT) mirrorLeftRight = param != 0;
      else return IS_INVALID_PARAMETER;
    }
    return IS_SUCCESS;
  }

  public int WriteI2C(int nDeviceAddr, int nRegisterAddr, byte[] pbData, int nLen)
  {
    if (pbData == null || nLen < 1 || nLen > pbData.Length) return IS_INVALID_PARAMETER;
    byte[] copy = new byte[nLen];
    Array.Copy(pbData, copy, nLen);
    lock (sync) i2cRegisters[(nDeviceAddr & 0xFF) << 16 | (nRegisterAddr & 0xFFFF)] = copy;
    return IS_SUCCESS;
  }

  /// <summary>Per channel (blue, green, red): master and colour gain, then gamma.</summary>
  byte[][] BuildLut()
  {
    byte[][] lut = new byte[3][];
    int[] channelGain = { blueGain, greenGain, redGain };
    for (int c = 0; c < 3; c++)
    {
      lut[c] = new byte[256];
      double factor = (1 + 3 * masterGain / 100.0) * (1 + channelGain[c] / 100.0);
      for (int v = 0; v < 256; v++)
        lut[c][v] = (byte)Math.Min(255, Math.Round(255 * Math.Pow(Math.Min(1, v * factor / 255), 100.0 / gamma)));
    }
    return lut;
  }

  static readonly int[,] Bars = { { 235, 235, 235 }, { 16, 235, 235 }, { 235, 235, 16 }, { 16, 235, 16 }, { 235, 16, 235 }, { 16, 16, 235 }, { 235, 16, 16 }, { 120, 120, 120 } };

  /// <summary>Scene in sensor coordinates (blue, green, red), read through the AOI and the mirrors.</summary>
  static unsafe void Render(IntPtr mem, IS_RECT r, byte[][] lut, int sat, bool lr, bool ud, long frame)
  {
    int lineX = SensorWidth / 4 + (int)(frame * 8 % (SensorWidth / 2));
    uint* p = (uint*)mem.ToPointer();
    for (int y = 0; y < r.s32Height; y++)
    {
      int sy = r.s32Y + y;
      if (ud) sy = SensorHeight - 1 - sy;
      for (int x = 0; x < r.s32Width; x++)
      {
        int sx = r.s32X + x;
        if (lr) sx = SensorWidth - 1 - sx;
        int bar = sx * 8 / SensorWidth, b, g, rd;
        if (Math.Abs(sx - lineX) < 3) b = g = rd = 255;
        else if (sx % 64 == 0 || sy % 64 == 0) b = g = rd = 60;
        else
        {
          int shade = 160 + 95 * sy / SensorHeight;
          b = Bars[bar, 0] * shade / 255; g = Bars[bar, 1] * shade / 255; rd = Bars[bar, 2] * shade / 255;
        }
        int grey = (b + g + rd) / 3;
        b = Clamp(grey + (b - grey) * sat / 100); g = Clamp(grey + (g - grey) * sat / 100); rd = Clamp(grey + (rd - grey) * sat / 100);
        p[y * r.s32Width + x] = (uint)(lut[0][b] | lut[1][g] << 8 | lut[2][rd] << 16);
      }
    }
  }

  static int Clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
}
