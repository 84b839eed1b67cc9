/*
 * Tests the camera layer through nqEye: each test opens a real or simulated camera, drives it and
 * closes it with ExitCamera. Before a simulated camera can open, OpenSimulatedCamera records a
 * stream with nqCameraStreamWriter into a temporary directory. The constructor creates that
 * directory and Dispose deletes it, so each test instance gets its own. Capture tests keep one
 * order: set up the memories and the queue, start video, then wait for and unlock each image.
 * After that they stop video and release the queue, the memories and the camera. The test that
 * changes the static nqDirectory.BasePath restores it in a finally block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Native;
using TubeHardware;
using TubeSystem;
using TubeSystem.CameraLiveStream;
using Xunit;

namespace Tests
{
  /// <summary>
  /// TubeHardware's jobs through nqEye, made the way TubeScan and TubeCalibration make it: a real camera on the
  /// uEye stand-in (CreateRealCamera) and a simulated one over stream files written by TubeSystem's
  /// camera stream writer (CreateSimulatedCamera).
  /// </summary>
  [Collection("GD")]
  public class TubeHardwareTests : IDisposable
  {
    /// <summary>
    /// Width is the simulated image's column count, StripeLines the rows in each simulated stripe,
    /// and StreamLines the rows recorded into the stream, so 64 rows give eight stripes of 8.
    /// </summary>
    const int Width = 16, StripeLines = 8, StreamLines = 64;
    /// <summary>
    /// The GUID keeps the directory unique to each test instance, so one test never sees another's
    /// stream, ini or bitmap files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "hardware-" + Guid.NewGuid().ToString("N"));

    public TubeHardwareTests()
    {
      Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
      // The recursive delete also removes the recorded stream and any ini or bitmap files a test
      // wrote.
      Directory.Delete(dir, true);
    }

    /// <summary>
    /// The defaults of zero leave the stripe unshifted; the geometry test opens it with the same
    /// 12, 5 and 20 it hands to ComputeStripeStartAndStripeHeight.
    /// </summary>
    static nqEye OpenRealCamera(int hShift = 0, int vShift = 0, int hidden = 0)
    {
      return nqEye.CreateRealCamera(nqEye.CameraModes.Stripe, 1, hShift, vShift, hidden, nqEye.DefaultPortTypeAssociation);
    }

    /// <summary>Records one stream of StreamLines lines whose pixels hold (line &lt;&lt; 8 | column) and opens a simulated camera on it.</summary>
    nqEye OpenSimulatedCamera()
    {
      var writer = new nqCameraStreamWriter();
      // Start, Record and Stop run in this order, and the simulated camera is opened on the files
      // only after Stop.
      writer.Start(Width, 1, dir, nqLineNumberDraw.CreateEmpty(), nqSyncLedStateDraw.CreateEmpty());
      using (var stream = new ExclusiveNativeBuffer(-1, Width, StreamLines, false))
      {
        // The buffer stays locked while its MemoryPtr is written and recorded.
        stream.Lock();
        for (int i = 0; i < Width * StreamLines; i++)
          Marshal.WriteInt32(stream.MemoryPtr, 4 * i, (i / Width) << 8 | (i % Width));
        writer.Record(new[] { stream.MemoryPtr }, StreamLines, new[] { 0 }, 0, 0, false);
        stream.Unlock();
      }
      writer.Stop();
      // Opens in stripe mode on the files matched by the writer's file name pattern, with
      // StripeLines rows per stripe and Width columns.
      return nqEye.CreateSimulatedCamera(nqEye.CameraModes.Stripe, 1, 0, 0, 0, 0, 4, 4, StripeLines, Width,
        Path.Combine(dir, nqFile.InputSimulationStreamFileNamePattern));
    }

    [Fact]
    public void CountsCamerasAndReadsTheSdkVersion()
    {
      // The out overload reports the connected count and returns a status; the two-argument
      // overload returns a count directly, here the 3 it is passed.
      Assert.Equal(uEye.IS_SUCCESS, nqEye.GetNumberOfCameras(out int connected, true, 3, false, false));
      Assert.Equal(1, connected);
      Assert.Equal(3, nqEye.GetNumberOfCameras(false, 3));
      Assert.Matches(@"SDK Version 1\.0\.1$", nqEye.GetDLLVersion());
      Assert.Matches(@"Simulator Version \d+(\.\d+)+$", nqEyeSimulation.GetDLLVersion());
    }

    [Fact]
    public void OpensRealAndSimulatedCamerasWithTheirIdentity()
    {
      nqEye real = OpenRealCamera();
      Assert.True(real.IsOpen());
      Assert.Equal("0000000001", real.GetSerialNumber());
      Assert.Equal("SIM1280C", real.GetCameraModel());
      Assert.Equal(1280, real.GetResolution().X);
      Assert.Equal(1024, real.GetResolution().Y);
      Assert.Equal(nqEye.SerialPortType.sptI2CxLE, real.PortType);
      real.ExitCamera();
      Assert.False(real.IsOpen());

      nqEye simulated = OpenSimulatedCamera();
      Assert.True(simulated.IsOpen());
      Assert.Equal("SC00000001", simulated.GetSerialNumber());
      Assert.Equal("UI124xLE-C", simulated.GetCameraModel());
      // The simulated camera's width is the Width it was opened with, not the real camera's 1280.
      Assert.Equal(Width, simulated.GetResolution().X);
      Assert.Equal(nqEye.SerialPortType.sptI2CxLE, simulated.PortType);
      Assert.Equal(100, simulated.GetComportNumber());
      simulated.ExitCamera();
    }

    [Fact]
    public void StripeGeometryGivesAnEvenAoiTheCameraTakes()
    {
      // Mirrored: (1024 - 101) / 2 + 3 + 5 = 469, 20 hidden rows earlier 449, even 448; the
      // height 101 + 20 + 1 = 122 keeps the row lost by rounding.
      nqEye.ComputeStripeStartAndStripeHeight(true, 12, true, 5, 20, 1024, 101, 3, out int x, out int desiredY, out int y, out int height);
      Assert.Equal(new[] { 12, 469, 448, 122 }, new[] { x, desiredY, y, height });
      // Not mirrored: the shifts are not used, 463 becomes 462, the height 121 is rounded up.
      nqEye.ComputeStripeStartAndStripeHeight(false, 12, false, 5, 20, 1024, 100, 1, out x, out desiredY, out y, out height);
      Assert.Equal(new[] { 0, 463, 462, 122 }, new[] { x, desiredY, y, height });

      nqEye real = OpenRealCamera(12, 5, 20);
      // The camera opened with shifts 12, 5 and 20 accepts the mirrored geometry worked out above.
      Assert.Equal(uEye.IS_SUCCESS, real.set_stripeAOI(true, true, 1024, 1200, 101, 3));
      // The illumination sets the flash delay and duration it is given.
      real.SetIllumination(200, 30, -3, false);
      var flash = new uEye.IO_FLASH_PARAMS();
      // IO copies the flash parameters into 8 bytes of unmanaged memory, which are marshalled into
      // the structure and freed before the assert.
      IntPtr param = Marshal.AllocHGlobal(8);
      real.IO(uEye.IS_IO_CMD_FLASH_GET_PARAMS, param, 8);
      Marshal.PtrToStructure(param, flash);
      Marshal.FreeHGlobal(param);
      Assert.Equal((-3, 30u), (flash.s32Delay, flash.u32Duration));
      real.ExitCamera();
    }

    [Fact]
    public void SimulatedLiveCaptureDeliversStripesInOrderWithLineCountStamps()
    {
      nqEye camera = OpenSimulatedCamera();
      // Four memories of Width by StripeLines pixels, so each holds one stripe of 8 stream lines.
      camera.InitializeImageMemory(4, Width, StripeLines);
      Assert.Equal(uEye.IS_SUCCESS, camera.InitImageQueue(0));
      Assert.Equal(uEye.IS_SUCCESS, camera.CaptureVideo(0));
      var info = new uEye.UEYEIMAGEINFO();
      int size = Marshal.SizeOf(typeof(uEye.UEYEIMAGEINFO));
      // Waits for one image, reads its id, device timestamp and the pixel at the given column,
      // then unlocks the memory so the queue can reuse it; the result is [id, timestamp, pixel].
      Func<int, int[]> next = column =>
      {
        IntPtr image = IntPtr.Zero;
        int id = 0;
        Assert.Equal(uEye.IS_SUCCESS, camera.WaitForNextImage(1000, ref image, ref id));
        Assert.Equal(uEye.IS_SUCCESS, camera.GetImageInfo(id, ref info, size));
        int[] seen = { id, (int)info.u64TimestampDevice, Marshal.ReadInt32(image, 4 * column) };
        Assert.Equal(uEye.IS_SUCCESS, camera.UnlockSeqBuf(-1, image));
        return seen;
      };

      Assert.Equal(new[] { 1, 8, 0 << 8 | 3 }, next(3));
      Assert.Equal(new[] { 2, 16, 8 << 8 | 3 }, next(3));
      ((nqEyeSimulation)camera).SimulateMissingTriggers(1);
      Assert.Equal(new[] { 3, 32, 24 << 8 | 3 }, next(3));
      ((nqEyeSimulation)camera).SimulateXOffset(2);
      // An X offset of 2 shifts the columns, so column 3 reads column 1's pixel, 32 << 8 | 1 =
      // 8193.
      Assert.Equal(new[] { 4, 40, 32 << 8 | 1 }, next(3));

      Assert.Equal(uEye.IS_SUCCESS, camera.StopLiveVideo(0));
      IntPtr none = IntPtr.Zero;
      int noId = 0;
      // With video stopped no image arrives, so a short wait ends in IS_TIMED_OUT instead of
      // blocking.
      Assert.Equal(uEye.IS_TIMED_OUT, camera.WaitForNextImage(10, ref none, ref noId));
      camera.FreeImageMem();
      camera.ExitCamera();
    }

    [Fact]
    public void RealCameraCapturesIntoItsImageMemoryQueue()
    {
      nqEye camera = OpenRealCamera();
      // The AOI gets the same 1280 by 64 size that the memories get next.
      Assert.Equal(uEye.IS_SUCCESS, camera.SetAoi(0, 0, 1280, 64));
      camera.InitializeImageMemory(3, 1280, 64);
      Assert.Equal(uEye.IS_SUCCESS, camera.InitImageQueue(0));
      Assert.Equal(uEye.IS_SUCCESS, camera.CaptureVideo(0));
      var info = new uEye.UEYEIMAGEINFO();
      int size = Marshal.SizeOf(typeof(uEye.UEYEIMAGEINFO));
      ulong lastStamp = 0;
      for (int frame = 1; frame <= 4; frame++)
      {
        IntPtr image = IntPtr.Zero;
        int id = 0;
        Assert.Equal(uEye.IS_SUCCESS, camera.WaitForNextImage(2000, ref image, ref id));
        // The three memories are used in turn, so frames 1 to 4 get ids 1, 2, 3 and then (4 - 1) %
        // 3 + 1 = 1 again.
        Assert.Equal((frame - 1) % 3 + 1, id);
        Assert.Equal(uEye.IS_SUCCESS, camera.GetImageInfo(id, ref info, size));
        // Device timestamps must rise strictly from frame to frame; lastStamp starts at 0.
        Assert.True(info.u64TimestampDevice > lastStamp);
        lastStamp = info.u64TimestampDevice;
        Assert.Equal(uEye.IS_SUCCESS, camera.UnlockSeqBuf(-1, image));
      }
      Assert.Equal(uEye.IS_SUCCESS, camera.StopLiveVideo(0));
      // It returns the memory count, 3, even though the loop already unlocked each image.
      Assert.Equal(3, camera.UnlockAllImageBuffers());
      camera.ExitImageQueue();
      camera.FreeImageMem();
      camera.ExitCamera();
    }

    [Fact]
    public void CaptureStatusForLockedMemoriesIsReadAndUnlockingAllResumesCapture()
    {
      nqEye camera = OpenRealCamera();
      Assert.Equal(uEye.IS_SUCCESS, camera.SetAoi(0, 0, 1280, 64));
      camera.InitializeImageMemory(2, 1280, 64);
      camera.InitImageQueue(0);
      camera.CaptureVideo(0);
      IntPtr image = IntPtr.Zero;
      int id = 0;
      // Both memories stay locked, so the third frame has nowhere to go.
      Assert.Equal(uEye.IS_SUCCESS, camera.WaitForNextImage(2000, ref image, ref id));
      Assert.Equal(uEye.IS_SUCCESS, camera.WaitForNextImage(2000, ref image, ref id));
      Assert.Equal(uEye.IS_CAPTURE_STATUS, camera.WaitForNextImage(2000, ref image, ref id));
      // The array overload reports the no-destination-memory flag, and the single-camera call
      // right after gets no flags, so the first read consumed the status.
      Assert.Equal(nqEyeStatus.nqEyeStatusFlags.IS_CAP_STATUS_API_NO_DEST_MEM, nqEyeStatus.CaptureStatusAndLogErrors(new[] { camera }, 0, true));
      Assert.Equal((nqEyeStatus.nqEyeStatusFlags)0, nqEyeStatus.CaptureStatusAndLogErrors(camera, 0, true));
      // Releasing both locked memories at once lets the next wait receive an image again.
      Assert.Equal(2, camera.UnlockAllImageBuffers());
      Assert.Equal(uEye.IS_SUCCESS, camera.WaitForNextImage(2000, ref image, ref id));
      camera.StopLiveVideo(0);
      camera.ExitImageQueue();
      camera.FreeImageMem();
      camera.ExitCamera();
    }

    [Fact]
    public void FindsIniAndWhiteBalanceFilesAndBuildsTheWhiteBalanceTable()
    {
      string basePath = nqDirectory.BasePath;
      // BasePath is static and shared, so it points at the temporary directory only inside try and
      // is restored in finally even when an assert throws.
      nqDirectory.BasePath = dir;
      try
      {
        string config = nqDirectory.pathNycamConfig;
        Directory.CreateDirectory(config);
        // The legacy per-camera ini is taken over under the model and mode name.
        File.WriteAllText(Path.Combine(config, "ueye 0000000001.ini"), "[Timing]");
        nqEye camera = OpenRealCamera();
        // The legacy file is renamed to the model, mode and serial form; a file holding only the
        // [Timing] header still yields a pixel clock of 40.
        camera.LoadIniFile(100, out uint pixelClock);
        Assert.Equal(40u, pixelClock);
        Assert.True(File.Exists(Path.Combine(config, "ueye_SIM1280C_Stripe_0000000001.ini")));
        Assert.False(File.Exists(Path.Combine(config, "ueye 0000000001.ini")));

        string whiteBalance = camera.GetWhiteBalanceFilename(0, false, true);
        Assert.Equal("whtbal_SIM1280C_Stripe_0000000001.bmp", whiteBalance);
        using (var bitmap = new Bitmap(8, 4, PixelFormat.Format32bppArgb))
        {
          using (var g = Graphics.FromImage(bitmap))
            g.Clear(Color.FromArgb(200, 100, 64));
          bitmap.Save(Path.Combine(config, whiteBalance), ImageFormat.Bmp);
        }
        using (var table = new ExclusiveNativeBuffer(-1, 8, 4, false))
        {
          camera.CalculateColorCorr(table, 100, 100, 100, false, false, false, false);
          table.Lock();
          // Gains average * 128 / pixel: red 100*128/200 = 64, green 128, blue 200.
          Assert.Equal(64 << 16 | 128 << 8 | 200, Marshal.ReadInt32(table.MemoryPtr, 4 * 13));
          table.Unlock();
        }
        camera.ExitCamera();
      }
      finally
      {
        nqDirectory.BasePath = basePath;
      }
    }

    [Fact]
    public void SerialBusWritesAndControllerWordsAreReadBack()
    {
      nqEye camera = OpenRealCamera();
      // A write to device 0x50, register 0x07 returns 0 and is read back unchanged through
      // ReadI2C.
      Assert.Equal(0, camera.WriteOverSerialBus(nqEye.SerialPortType.sptAuto, 0x50, 0x07, true, new byte[] { 0x12, 0x34 }));
      byte[] data = new byte[2];
      Assert.Equal(0, camera.ReadI2C(0x50, 0x07, ref data));
      Assert.Equal(new byte[] { 0x12, 0x34 }, data);

      camera.I2C.SendMasterInitialI2CInstructions(2, true, false);
      camera.I2C.SetDefectIO(false);
      camera.I2C.SetGlobalTriggerDisableIO();
      camera.I2C.ResetGlobalTriggerDisableIO();
      byte[] io = new byte[1];
      camera.ReadI2C(I2C.ControllerAddress, I2C.IORegister, ref io);
      // The global trigger disable was set and then reset, so only the flash duration 2, shifted
      // into place, and the encoder-reverse and defect bits remain.
      Assert.Equal(2 << I2C.IOFlashDurationShift | I2C.IOEncoderReverse | I2C.IODefect, io[0]);
      // The bus counted five writes and no errors.
      Assert.Equal(5, camera.I2CErrors.Write.Transfers);
      Assert.Equal(0, camera.I2CErrors.Write.Errors);
      camera.ExitCamera();
    }
  }
}
