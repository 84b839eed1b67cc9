/*
 * Stand-in for the uEye camera SDK class `uEye` (no registry serves it). It simulates one colour
 * camera with a 1280 x 1024 sensor: in live mode every WaitForNextImage writes a new frame of the
 * current AOI (32 bits a pixel, blue-green-red-0) into the image memory it was given. The scene is
 * a set of colour bars, a grid and a white line that moves one step each frame; gain, gamma,
 * saturation and the mirror effects change the pixels written. Parameter files are only checked
 * for presence, I2C writes are kept per device and register, edge enhancement, the trigger mode and
 * the hardware-gamma switch are only stored (the simulated trigger line pulses at the frame rate).
 *
 * For TubeHardware it is a set of such cameras, the stripe cameras and the traversing camera
 * of a line: UEYE_STANDIN_CAMERAS in the environment gives how many are connected (1 when unset),
 * with device ids 1..n and the device id in ten digits as serial number. Besides the above it keeps
 * the settings written (pixel clock, exposure, flash, GPIOs, shutter mode, colour mode and
 * converter, gain boost, trigger timeout), stamps every frame with the camera clock (image info),
 * reports a frame lost because no image memory was free (IS_CAPTURE_STATUS, counted for
 * CaptureStatus), answers I2C reads with what was written to that device and register (zeros
 * before), saves parameter files with its AOI and pixel clock, and has no COM port.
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
  public const int IS_INVALID_CAMERA_HANDLE = 1;
  public const int IS_CAPTURE_STATUS = 3;
  public const int IS_USE_DEVICE_ID = 0x8000;
  public const int IS_GET_COLOR_MODE = 0x8000;
  public const int IS_I2C_DO_NOT_WAIT = 0x00800000;
  public const int IS_SET_GAINBOOST_OFF = 0;
  public const int IS_SET_GAINBOOST_ON = 1;
  public const int IS_CONV_MODE_NONE = 0x00;
  public const int IS_CONV_MODE_SOFTWARE = 0x01;
  public const int IS_CONV_MODE_SOFTWARE_3X3 = 0x02;
  public const int IS_CONV_MODE_SOFTWARE_5X5 = 0x04;
  public const int IS_CONV_MODE_HARDWARE_3X3 = 0x08;
  public const int IS_CONV_MODE_OPENCL_3X3 = 0x20;
  public const int IS_CONV_MODE_OPENCL_5X5 = 0x40;
  public const uint IS_GPIO_1 = 0x01;
  public const uint IS_GPIO_2 = 0x02;
  public const uint IS_IO_CMD_GPIOS_SET_CONFIGURATION = 1;
  public const uint IS_IO_CMD_FLASH_SET_PARAMS = 2;
  public const uint IS_IO_CMD_FLASH_GET_PARAMS = 3;
  public const uint IS_EXPOSURE_CMD_SET_EXPOSURE = 1;
  public const uint IS_EXPOSURE_CMD_GET_EXPOSURE = 2;
  public const uint IS_EDGE_ENHANCEMENT_CMD_SET = 1;
  public const uint IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE = 1;
  public const uint IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE = 2;
  public const uint IS_CAPTURE_STATUS_INFO_CMD_RESET = 1;
  public const uint IS_CAPTURE_STATUS_INFO_CMD_GET = 2;
  /// <summary>Indexes of UEYE_CAPTURE_STATUS_INFO.adwCapStatusCnt_Detail.</summary>
  public const int IS_CAP_STATUS_API_NO_DEST_MEM = 1, IS_CAP_STATUS_API_IMAGE_LOCKED = 2, IS_CAP_STATUS_DRV_OUT_OF_BUFFERS = 3,
    IS_CAP_STATUS_DRV_DEVICE_NOT_READY = 4, IS_CAP_STATUS_USB_TRANSFER_FAILED = 5, IS_CAP_STATUS_DEV_TIMEOUT = 6,
    IS_CAP_STATUS_ETH_BUFFER_OVERRUN = 7, IS_CAP_STATUS_ETH_MISSED_IMAGES = 8;
  /// <summary>Camera type of the simulated cameras (a USB camera with I2C on its connector).</summary>
  const byte CameraType = 66;

  public enum PIXELCLOCK_CMD : uint { IS_PIXELCLOCK_CMD_GET = 1, IS_PIXELCLOCK_CMD_SET = 2 }

  const int SensorWidth = 1280, SensorHeight = 1024, FramePeriod_ms = 200;

  public struct SENSORINFO
  {
    public ushort SensorID;
    public string strSensorName;
    public byte nColorMode;
    public int nMaxWidth;
    public int nMaxHeight;
  }

  public struct CAMINFO
  {
    public string SerNo;
    public string id;
    public string Version;
    public string Date;
    public byte Type;
  }

  public struct UEYE_CAMERA_INFO
  {
    public uint dwDeviceID;
  }

  /// <summary>dwCount in; uci sized by the caller to dwCount and filled.</summary>
  public struct UEYE_CAMERA_LIST
  {
    public uint dwCount;
    public UEYE_CAMERA_INFO[] uci;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct UEYEIMAGEINFO
  {
    public ulong u64TimestampDevice;
  }

  /// <summary>Flash delay (us, may be negative) and duration (us); a class, so it can be filled in place.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public class IO_FLASH_PARAMS
  {
    public int s32Delay;
    public uint u32Duration;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct IO_GPIO_CONFIGURATION
  {
    public uint u32Gpio;
    public uint u32Configuration;
    public uint u32State;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct UEYE_CAPTURE_STATUS_INFO
  {
    public uint dwCapStatusCnt_Total;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
    public uint[] adwCapStatusCnt_Detail;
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
    public UEYEIMAGEINFO Info;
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
  int deviceId = 1, colorMode, colorConverter = IS_CONV_MODE_SOFTWARE_3X3, gainBoost;
  uint pixelClock = 40, shutterMode = 2, deviceFeature96, triggerTimeout, edgeEnhancementValue;
  double exposure_ms = 10;
  IO_FLASH_PARAMS flash = new IO_FLASH_PARAMS();
  readonly Dictionary<uint, IO_GPIO_CONFIGURATION> gpios = new Dictionary<uint, IO_GPIO_CONFIGURATION>();
  readonly uint[] captureStatus = new uint[256];
  readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

  static int ConnectedCameras
  {
    get
    {
      int n;
      return int.TryParse(Environment.GetEnvironmentVariable("UEYE_STANDIN_CAMERAS"), out n) && n >= 0 ? n : 1;
    }
  }

  public static int GetDLLVersion() { return (1 << 24) | (0 << 16) | 1; }

  public static int GetNumberOfCameras(ref int pnNumCams)
  {
    pnNumCams = ConnectedCameras;
    return IS_SUCCESS;
  }

  /// <summary>hCam 0 opens the first camera, hCam | IS_USE_DEVICE_ID the one with that device id, any other the one with that camera id (equal to the device id here).</summary>
  public int InitCamera(int hCam, int hWnd)
  {
    int id = hCam == 0 ? 1 : hCam & ~IS_USE_DEVICE_ID;
    if (id < 1 || id > ConnectedCameras) return IS_NO_SUCCESS;
    lock (sync) { open = true; deviceId = id; }
    return IS_SUCCESS;
  }

  public int InitCamera2(int hCam, int hWnd, out int phCam)
  {
    int ret = InitCamera(hCam, hWnd);
    phCam = ret == IS_SUCCESS ? deviceId : 0;
    return ret;
  }

  public int Renumerate(int hCam, int nMode) { return IS_SUCCESS; }

  public int Handle { get { lock (sync) return open ? deviceId : 0; } }

  /// <summary>A count of 0 asks how many cameras there are; otherwise that many entries of uci are filled.</summary>
  public static int GetCameraList(ref UEYE_CAMERA_LIST pucl)
  {
    int n = ConnectedCameras;
    if (pucl.dwCount == 0)
    {
      pucl.dwCount = (uint)n;
      return IS_SUCCESS;
    }
    if (pucl.uci == null || pucl.uci.Length < pucl.dwCount) return IS_INVALID_PARAMETER;
    int filled = Math.Min(n, (int)pucl.dwCount);
    for (int i = 0; i < filled; i++)
      pucl.uci[i] = new UEYE_CAMERA_INFO { dwDeviceID = (uint)(i + 1) };
    pucl.dwCount = (uint)filled;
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
    lock (sync) pInfo.SerNo = deviceId.ToString("D10");
    pInfo.id = "Simulated camera";
    pInfo.Version = "1.0";
    pInfo.Date = "01.01.2020";
    pInfo.Type = CameraType;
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
        if (live && target == null && now >= nextFrameAt)
        {
          // A frame is due but every image memory is locked: it is lost, and the wait says so.
          captureStatus[IS_CAP_STATUS_API_NO_DEST_MEM]++;
          nextFrameAt = now.AddMilliseconds(FramePeriod_ms + triggerDelay_us / 1000);
          return IS_CAPTURE_STATUS;
        }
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
      target.Info = new UEYEIMAGEINFO { u64TimestampDevice = (ulong)clock.Elapsed.Ticks };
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
      if (nNum == IS_IGNORE_PARAMETER)
      {
        // -1: the memory is named by its address alone.
        m = null;
        foreach (ImageMem c in memories.Values) if (c.Ptr == pcMem) m = c;
        if (m == null) return IS_INVALID_PARAMETER;
      }
      else if (!memories.TryGetValue(nNum, out m) || m.Ptr != pcMem) return IS_INVALID_PARAMETER;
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

  public int LoadParameters(byte[] pFilename) { return LoadParameters(System.Text.Encoding.ASCII.GetString(pFilename).TrimEnd('\0')); }

  /// <summary>Writes the AOI and the pixel clock into the file, ini style.</summary>
  public int SaveParameters(byte[] pFilename)
  {
    IS_RECT r;
    uint clockMHz;
    lock (sync) { r = aoi; clockMHz = pixelClock; }
    try
    {
      File.WriteAllLines(System.Text.Encoding.ASCII.GetString(pFilename).TrimEnd('\0'), new[] { "[Image size]", "Start X=" + r.s32X, "Start Y=" + r.s32Y,
        "Width=" + r.s32Width, "Height=" + r.s32Height, "[Timing]", "Pixelclock=" + clockMHz });
    }
    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
    {
      return IS_NO_SUCCESS;
    }
    return IS_SUCCESS;
  }

  public int FreeImageMem(IntPtr pcImgMem, int id)
  {
    lock (sync)
    {
      ImageMem m;
      if (!memories.TryGetValue(id, out m) || m.Ptr != pcImgMem) return IS_INVALID_PARAMETER;
      memories.Remove(id);
      sequence.Remove(m);
      Marshal.FreeHGlobal(m.Ptr);
    }
    return IS_SUCCESS;
  }

  public int SetImageMem(IntPtr pcImgMem, int id)
  {
    lock (sync)
    {
      ImageMem m;
      return memories.TryGetValue(id, out m) && m.Ptr == pcImgMem ? IS_SUCCESS : IS_INVALID_PARAMETER;
    }
  }

  public int ClearSequence()
  {
    lock (sync) { sequence.Clear(); nextSequence = 0; }
    return IS_SUCCESS;
  }

  /// <summary>The next frame of the live video is due at once.</summary>
  public int ForceTrigger()
  {
    lock (sync)
    {
      if (!live) return IS_NO_SUCCESS;
      nextFrameAt = DateTime.UtcNow;
      Monitor.PulseAll(sync);
    }
    return IS_SUCCESS;
  }

  /// <summary>Ends the live video; frames come only through the image queue.</summary>
  public int FreezeVideo(int wait) { return StopLiveVideo(wait); }

  public int GetImageInfo(int nImageBufferID, ref UEYEIMAGEINFO pImageInfo, int nImageInfoSize)
  {
    lock (sync)
    {
      ImageMem m;
      if (!memories.TryGetValue(nImageBufferID, out m) || nImageInfoSize < Marshal.SizeOf(typeof(UEYEIMAGEINFO))) return IS_INVALID_PARAMETER;
      pImageInfo = m.Info;
    }
    return IS_SUCCESS;
  }

  /// <summary>Exposure in milliseconds, a double.</summary>
  public int Exposure(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    if (cbSizeOfParam < sizeof(double)) return IS_INVALID_PARAMETER;
    double[] value = new double[1];
    lock (sync)
    {
      if (nCommand == IS_EXPOSURE_CMD_SET_EXPOSURE) { Marshal.Copy(pParam, value, 0, 1); exposure_ms = value[0]; }
      else if (nCommand == IS_EXPOSURE_CMD_GET_EXPOSURE) { value[0] = exposure_ms; Marshal.Copy(value, 0, pParam, 1); }
      else return IS_INVALID_PARAMETER;
    }
    return IS_SUCCESS;
  }

  public int IO(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    lock (sync)
    {
      if (nCommand == IS_IO_CMD_GPIOS_SET_CONFIGURATION && cbSizeOfParam >= Marshal.SizeOf(typeof(IO_GPIO_CONFIGURATION)))
      {
        IO_GPIO_CONFIGURATION gpio = (IO_GPIO_CONFIGURATION)Marshal.PtrToStructure(pParam, typeof(IO_GPIO_CONFIGURATION));
        if (gpio.u32Gpio != IS_GPIO_1 && gpio.u32Gpio != IS_GPIO_2) return IS_INVALID_PARAMETER;
        gpios[gpio.u32Gpio] = gpio;
      }
      else if (nCommand == IS_IO_CMD_FLASH_SET_PARAMS && cbSizeOfParam >= 8)
        Marshal.PtrToStructure(pParam, flash);
      else if (nCommand == IS_IO_CMD_FLASH_GET_PARAMS && cbSizeOfParam >= 8)
        Marshal.StructureToPtr(flash, pParam, false);
      else return IS_INVALID_PARAMETER;
    }
    return IS_SUCCESS;
  }

  public int EdgeEnhancement(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    if (nCommand != IS_EDGE_ENHANCEMENT_CMD_SET || cbSizeOfParam < 4) return IS_INVALID_PARAMETER;
    lock (sync) edgeEnhancementValue = (uint)Marshal.ReadInt32(pParam);
    return IS_SUCCESS;
  }

  /// <summary>Shutter mode, and the sensor's overflow compensation (feature 96), each a uint.</summary>
  public int DeviceFeature(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    if (cbSizeOfParam < 4) return IS_INVALID_PARAMETER;
    lock (sync)
    {
      if (nCommand == IS_DEVICE_FEATURE_CMD_SET_SHUTTER_MODE) shutterMode = (uint)Marshal.ReadInt32(pParam);
      else if (nCommand == IS_DEVICE_FEATURE_CMD_GET_SHUTTER_MODE) Marshal.WriteInt32(pParam, (int)shutterMode);
      else if (nCommand == 96) deviceFeature96 = (uint)Marshal.ReadInt32(pParam);
      else return IS_INVALID_PARAMETER;
    }
    return IS_SUCCESS;
  }

  /// <summary>Pixel clock in MHz, a uint.</summary>
  public int PixelClock(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    if (cbSizeOfParam < 4) return IS_INVALID_PARAMETER;
    lock (sync)
    {
      if (nCommand == (uint)PIXELCLOCK_CMD.IS_PIXELCLOCK_CMD_GET) Marshal.WriteInt32(pParam, (int)pixelClock);
      else if (nCommand == (uint)PIXELCLOCK_CMD.IS_PIXELCLOCK_CMD_SET && Marshal.ReadInt32(pParam) > 0) pixelClock = (uint)Marshal.ReadInt32(pParam);
      else return IS_INVALID_PARAMETER;
    }
    return IS_SUCCESS;
  }

  /// <summary>IS_GET_COLOR_MODE gives the mode set; any other value sets it.</summary>
  public int SetColorMode(int mode)
  {
    lock (sync)
    {
      if (mode == IS_GET_COLOR_MODE) return colorMode;
      colorMode = mode;
    }
    return IS_SUCCESS;
  }

  const int SupportedConverters = IS_CONV_MODE_NONE | IS_CONV_MODE_SOFTWARE_3X3 | IS_CONV_MODE_SOFTWARE_5X5 | IS_CONV_MODE_HARDWARE_3X3;

  public int SetColorConverter(int ColorMode, int ConvertMode)
  {
    if (ConvertMode != IS_CONV_MODE_NONE && (ConvertMode & SupportedConverters) != ConvertMode) return IS_INVALID_PARAMETER;
    lock (sync) colorConverter = ConvertMode;
    return IS_SUCCESS;
  }

  public int GetColorConverter(int ColorMode, ref int pCurrentConvertMode, ref int pDefaultConvertMode, ref int pSupportedConvertModes)
  {
    lock (sync) pCurrentConvertMode = colorConverter;
    pDefaultConvertMode = IS_CONV_MODE_SOFTWARE_3X3;
    pSupportedConvertModes = SupportedConverters;
    return IS_SUCCESS;
  }

  public int SetGainBoost(int mode)
  {
    if (mode != IS_SET_GAINBOOST_ON && mode != IS_SET_GAINBOOST_OFF) return IS_INVALID_PARAMETER;
    lock (sync) gainBoost = mode;
    return IS_SUCCESS;
  }

  /// <summary>Trigger timeout in 10 ms units.</summary>
  public int SetTriggerTimeout(uint nTimeout)
  {
    lock (sync) triggerTimeout = nTimeout;
    return IS_SUCCESS;
  }

  /// <summary>GET copies the counters of lost frames, RESET clears them.</summary>
  public int CaptureStatus(uint nCommand, IntPtr pParam, uint cbSizeOfParam)
  {
    lock (sync)
    {
      if (nCommand == IS_CAPTURE_STATUS_INFO_CMD_RESET) Array.Clear(captureStatus, 0, captureStatus.Length);
      else if (nCommand == IS_CAPTURE_STATUS_INFO_CMD_GET && cbSizeOfParam >= Marshal.SizeOf(typeof(UEYE_CAPTURE_STATUS_INFO)))
      {
        UEYE_CAPTURE_STATUS_INFO info = new UEYE_CAPTURE_STATUS_INFO { adwCapStatusCnt_Detail = (uint[])captureStatus.Clone() };
        foreach (uint count in captureStatus) info.dwCapStatusCnt_Total += count;
        Marshal.StructureToPtr(info, pParam, false);
      }
      else return IS_INVALID_PARAMETER;
    }
    return IS_SUCCESS;
  }

  /// <summary>Answers with the bytes last written to that device and register, zeros where none were.</summary>
  public int ReadI2C(int nDeviceAddr, int nRegisterAddr, ref byte[] pbData)
  {
    if (pbData == null) return IS_INVALID_PARAMETER;
    byte[] written;
    lock (sync)
    {
      if (!i2cRegisters.TryGetValue((nDeviceAddr & 0xFF) << 16 | (nRegisterAddr & 0xFFFF), out written)) written = new byte[0];
    }
    Array.Clear(pbData, 0, pbData.Length);
    Array.Copy(written, pbData, Math.Min(written.Length, pbData.Length));
    return IS_SUCCESS;
  }

  /// <summary>The simulated cameras have no COM port.</summary>
  public int GetComportNumber(ref uint pComportNumber) { return IS_NO_SUCCESS; }
}
