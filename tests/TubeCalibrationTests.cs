/*
 * Drives the calibration camera thread through the calibration window's start sequence, then
 * checks frames, triggers, gains, shutter modes and controller registers of the master camera. The
 * constructor points the base path at a temporary folder, writes a camera parameter file and loads
 * the settings. It then creates the thread and its cameras, rebuilds GD.Memory at the camera
 * resolution, applies each camera's area of interest and stored gains, hooks OnFrame, sends the
 * controller setup and runs the cameras on the software trigger. OnFrame runs on the camera thread
 * and appends frame times and colour means under a lock, which NextFrames and ShortestInterval
 * read from the test thread. CalibrationCodeTests checks nqCalibrationCode's pixel routines on
 * small pinned arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using AuxiliaryFunctions;
using AuxiliaryFunctions.IO;
using TubeBase;
using TubeCalibration;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeForms;
using TubeHardware;
using TubeHardware.StepperMotor.Parameters;
using TubeSystem;
using Xunit;

namespace Tests
{
  /// <summary>
  /// TubeCalibration's camera chain on the uEye stand-in, from MainWindow's start (Window_Loaded,
  /// InitializeCameras, StartCameraThreadClassObject, SendI2CCommands, SetSoftwareTrigger) with
  /// its values, to its close (ExitAllCameras). The window itself is WPF and does not run here.
  /// </summary>
  [Collection("GD")]
  public class TubeCalibrationTests : IDisposable
  {
    /// <summary>
    /// Read by the field initializer before the constructor changes the base path, so Dispose can
    /// restore it.
    /// </summary>
    readonly string basePath = nqDirectory.BasePath;
    readonly string dir = Path.Combine(Path.GetTempPath(), "calibration-" + Guid.NewGuid().ToString("N"));
    readonly uEyeCalibrationThreadClass thread;
    readonly List<DateTime> frameTimes = new List<DateTime>();
    readonly List<double[]> frameMeans = new List<double[]>();
    bool closed;

    public TubeCalibrationTests()
    {
      nqDirectory.BasePath = dir;
      string config = nqDirectory.pathRenlatixConfig;
      Directory.CreateDirectory(config);
      // The camera's parameter file, with the gains saved at the last white balance.
      File.WriteAllLines(Path.Combine(config, "ueye_SIM1280C_Stripe_0000000001.ini"),
        new[] { "[Gain]", "Red=0", "Green=0", "Blue=0", "GainBoost=0", "Master=0" });

      // Window_Loaded
      GD.ReInitFromDirectory(config, true, false, 1024, true);
      // With no traversing camera expected, only the stripe cameras are started.
      GD.SystemSettings.TraversingCameraExpected = false;

      // InitializeCameras
      int numberOfCameras = GD.Settings.NumberOfStripeCamerasExpected;
      // The first camera is opened only to read its resolution, and is exited before the thread
      // opens the cameras itself.
      nqEye firstCamera = nqEye.CreateRealCamera(nqEye.CameraModes.Stripe, 1, 0, 0, 0, nqEye.DefaultPortTypeAssociation, false);
      nqEye.Resolution camRes = firstCamera.GetResolution();
      firstCamera.ExitCamera();
      thread = new uEyeCalibrationThreadClass(numberOfCameras, false, false, false,
        (IStepperMotorConfiguration)GD.SystemSettings.TraversingCameraConfiguration.StepperMotor);
      thread.InitCameras(nqEye.DefaultPortTypeAssociation, GD.SystemSettings.StripeCameraConfiguration.ReconnectTimeout_ms,
        new CameraSettings(), GD.Settings.IlluminationSettingsDigitalStrobe, GD.Settings.IlluminationSettingsEagleView,
        GD.SystemSettings.HardwareDefinition.HasFpgaType5M570, GD.Settings.ScanModeInspectionSetting.StripeCamera_EncoderStripeOffset_pulses,
        GD.Settings.StripeCamera_EncoderStripeHeightWithOffset_pulses, GD.SystemSettings.StrobeMode == nqStrobeMode.Expert ? 64u : 2u,
        GD.SystemSettings.BayerFilter.ColorConversionMode, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.BayerFilter.ColorConversionMode,
        uint.MaxValue, 10, false, false, GD.Production.SoftwareTriggerForStripeCamerasEnabled, GD.Settings.NumberOfStripeCamerasExpected,
        GD.Settings.GetFullNumberOfCamerasExpected(), out GD.Settings.StripeWidthPerCamera, 0, 0, new int[16], 0, 0, out uint pixelClock,
        GD.StartParams.UseSimulation, GD.StartParams.ForceUseRealTraversingCameraDuringSimulation, GD.SystemSettings.TraversingCameraExpected,
        GD.StartParams.TcGuiSimulation, GD.Settings.CameraSerialNumberOfTraversingCamera, ref GD.Settings.cameraSerialNumberOfTraversingCamera,
        GD.Settings.CameraSerialNumberOfCameraIDMinus1, GD.SystemSettings.CameraMasterGains, GD.SystemSettings.CameraGainBoosts,
        out GD.Settings.CameraSensorHeightOfStripeCameras, GD.Settings.NumberOfCameraDriverImageBuffersForTraversingCamera,
        out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth, out GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight,
        GD.Settings.StripeWidthTotal, GD.Settings.MaxCameraRepeatHeight_lines, GD.Settings.NumberOfTubeScanImageBuffersForTraversingCamera,
        GD.Settings.ColorSaturationU, GD.Settings.ColorSaturationV, GD.TCProduction.SoftwareTriggerEnabled, false, false,
        GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationU, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ColorSaturationV,
        GD.Settings.TraversingCameraCameraMasterGainFactor, (nqIStepperMotorParameters)GD.SystemSettings.TraversingCameraConfiguration.StepperMotor,
        GD.SystemSettings.StripeCameraConfiguration.CameraHShift, GD.SystemSettings.StripeCameraConfiguration.CameraVShift,
        GD.StartParams.InputSimulationDelayMS, GD.Settings.CameraStripeHeight_lines, GD.StartParams.InputSimulationPixelWidth,
        GD.StartParams.InputSimulationStreamFileNamePattern);
      // uEyeThread_ReinitMainMemory
      Termination.SafeDispose(ref GD.Memory);
      // The memory is as wide as all cameras side by side and as tall as one camera frame.
      GD.Memory = new tsMemory(camRes.X * numberOfCameras, camRes.Y, numberOfCameras, camRes.X, GD.Settings.CameraSensorHeightOfStripeCameras, 1, 4,
        GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageWidth, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.ImageHeight);
      thread.stripedBitmapRingBufferSnapshot = GD.Memory.StripedBitmapRingBuffer.CreateCircularSnapShot(0, GD.Memory.StripedBitmapRingBuffer.Height);
      foreach (nqEye camera in thread.StripeCameras)
      {
        nqEye.Resolution r = camera.GetResolution();
        uEyeThreadClass.CheckUEyeReturnCode(camera.SetTriggerTimeout(uint.MaxValue / 10));
        uEyeThreadClass.CheckUEyeReturnCode(camera.SetAoi(0, 0, r.X, r.Y));
        // GainSetting.Load
        var ini = new IniFile(camera.GetIniFileName());
        // If the value is missing or unreadable, TryParse leaves master at 0.
        int.TryParse(ini.IniReadValue("Gain", "Master"), out int master);
        camera.SetHardwareGain(master, 0, 0, 0);
        camera.SetGainBoost(ini.IniReadValue("Gain", "GainBoost") == "1");
      }

      // StartCameraThreadClassObject
      thread.CameraFrameEvent += OnFrame;
      // GD.Vision now refers to this thread, as the first test asserts.
      GD.SetThreadClassObject(thread);
      GD.Vision.MasterCamera.I2C.SendMasterInitialI2CInstructions(-1, false, GD.SystemSettings.HardwareDefinition.HasFpgaType5M570);
      thread.StartCameraThread();
      // The cameras are paused while the controller is set up, and run only after the trigger is
      // chosen.
      thread.ChangeStripeCameraUndefinedStateSync(uEyeThreadClass.State.Paused);
      // SendI2CCommands (5M240), 10 mm at 0.3125 mm/px: 32 px, 90 encoder pulses
      uEyeThreadClass.CheckUEyeReturnCode(GD.Vision.MasterCamera.I2C.SelectFlashDuration_5M240(-1));
      uEyeThreadClass.CheckUEyeReturnCode(GD.Vision.MasterCamera.I2C.SelectEncoderDirection(false));
      uEyeThreadClass.CheckUEyeReturnCode(GD.Vision.MasterCamera.I2C.SendPhysicalStripeHeight(90));
      // SetSoftwareTrigger
      thread.SetTriggerDelayForStripeCameras(250000);
      thread.SetTriggerForStripeCameras(0x1008);
      thread.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);
    }

    class CameraSettings : TubeContracts.Hardware.ICameraSettings
    {
      public bool IsInspectionEnabled => false;
    }

    /// <summary>Mean blue, green, red of every 64th pixel of camera 1's frame, taken while the frame is lent.</summary>
    void OnFrame(IntPtr[] lastStripes)
    {
      var mean = new double[3];
      // 1280 × 1024 / 64 gives 20480 samples. The offset 4 × 64 × i steps over 64 four-byte pixels
      // at a time, and bytes 0, 1 and 2 are blue, green and red.
      int pixels = 1280 * 1024 / 64;
      for (int i = 0; i < pixels; i++)
        for (int c = 0; c < 3; c++)
          mean[c] += Marshal.ReadByte(lastStripes[0], 4 * 64 * i + c) / (double)pixels;
      // The frame event runs on the camera thread while the test thread reads these lists.
      lock (frameTimes)
      {
        frameTimes.Add(DateTime.UtcNow);
        frameMeans.Add(mean);
      }
    }

    /// <summary>Waits for count more frames and returns the last one's means.</summary>
    double[] NextFrames(int count)
    {
      int until;
      // The target is taken from the count at the time of the call, so only frames arriving after
      // it count.
      lock (frameTimes) until = frameTimes.Count + count;
      DateTime deadline = DateTime.UtcNow.AddSeconds(10);
      while (DateTime.UtcNow < deadline)
      {
        lock (frameTimes)
          if (frameTimes.Count >= until)
            return frameMeans[frameTimes.Count - 1];
        Thread.Sleep(10);
      }
      throw new TimeoutException("no frames");
    }

    /// <summary>The shortest time between the last count + 1 frames, in milliseconds.</summary>
    double ShortestInterval(int count)
    {
      lock (frameTimes)
        return Enumerable.Range(frameTimes.Count - count, count).Min(i => (frameTimes[i] - frameTimes[i - 1]).TotalMilliseconds);
    }

    /// <summary>Checkbox_HardwareTrigger_Checked / _Unchecked: pause, trigger word, run.</summary>
    void SwitchTrigger(bool hardware)
    {
      // The trigger is changed only while the cameras are paused.
      thread.ChangeStripeCameraStateSync(uEyeThreadClass.State.Paused);
      if (hardware)
      {
        thread.SetTriggerForStripeCameras(0x1001);
      }
      else
      {
        // Only the software path sets the 250 ms delay again before its trigger word.
        thread.SetTriggerDelayForStripeCameras(250000);
        thread.SetTriggerForStripeCameras(0x1008);
      }
      thread.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running);
    }

    /// <summary>Window_Closing: ExitAllCameras.</summary>
    void Close()
    {
      // The flag stops a second shutdown when a test has already closed and Dispose runs
      // afterwards.
      if (!closed)
        thread.StopCameraThread(out bool _, out bool _, true);
      closed = true;
    }

    public void Dispose()
    {
      Close();
      Termination.SafeDispose(ref GD.Memory);
      GD.Settings = new tsSettings();
      nqDirectory.BasePath = basePath;
      Directory.Delete(dir, true);
    }

    [Fact]
    public void StartsOnTheCamerasAndFramesComeBySoftwareThenHardwareTrigger()
    {
      Assert.True(thread.CameraInitializedOK);
      Assert.Same(thread, GD.Vision);
      Assert.Equal(new[] { 1280, 1024 }, new[] { GD.Settings.StripeWidthPerCamera, GD.Settings.CameraSensorHeightOfStripeCameras });
      Assert.Equal("0000000001", GD.Settings.CameraSerialNumberOfCameraIDMinus1[0]);
      Assert.Equal(1024, GD.Memory.CurrentCameraSensorHeightOfStripeCameras);
      Assert.True(thread.IsSCRunning);

      // Software trigger: a frame after each 250 ms delay.
      Assert.True(NextFrames(2).Sum() > 0);
      Assert.True(ShortestInterval(1) >= 250, ShortestInterval(1).ToString());
      // Hardware trigger: the delay is cleared, the frames follow the line.
      SwitchTrigger(true);
      NextFrames(3);
      // Both of the last two intervals are compared, so a single fast frame proves the hardware
      // trigger is in use.
      Assert.True(ShortestInterval(2) < 250, ShortestInterval(2).ToString());
      SwitchTrigger(false);
      NextFrames(2);
      Assert.True(ShortestInterval(1) >= 250, ShortestInterval(1).ToString());
    }

    /// <summary>Brightness and R/G/B gains (SetMasterGain), strobe mode (SetShutterModeForStripeCameras).</summary>
    [Fact]
    public void GainsAndStrobeModeReachTheCamera()
    {
      SwitchTrigger(true);
      // Frames come quickly on the hardware trigger, which keeps the waits in this test short.
      double[] plain = NextFrames(2);
      // textBoxChannelGainChanged: camera ID 1, master 0, red 100.
      thread.SetMasterGain(1, 0, 100, 0, 0);
      double[] red = NextFrames(2);
      // Index 2 is red and index 0 is blue in OnFrame's byte order: red has to rise by more than
      // 30 % while blue moves by less than 1.
      Assert.True(red[2] > 1.3 * plain[2] && Math.Abs(red[0] - plain[0]) < 1, $"{plain[2]} {red[2]}");
      // ChangeHardwareGain: master 50, the colour gains stay.
      thread.SetMasterGain(1, 50);
      double[] bright = NextFrames(2);
      Assert.True(bright[0] > 1.3 * red[0] && bright[2] >= red[2], $"{red[0]} {bright[0]}");

      thread.SetShutterModeForStripeCameras(64);
      // Each shutter mode is read back right after it is set.
      thread.StripeCameras[0].GetShutterMode(out uint pwm);
      thread.SetShutterModeForStripeCameras(2);
      thread.StripeCameras[0].GetShutterMode(out uint flash);
      Assert.Equal(new[] { 64u, 2u }, new[] { pwm, flash });
    }

    static int ReadRegister(nqEye camera, int register, int length)
    {
      byte[] data = new byte[length];
      Assert.Equal(0, camera.ReadI2C(I2C.ControllerAddress, register, ref data));
      // Two-byte registers are read high byte first: 90 comes back as bytes 0x00 and 0x5A.
      return length == 1 ? data[0] : data[0] << 8 | data[1];
    }

    /// <summary>SendI2CCommands: stripe height in encoder pulses, encoder direction, 5M570 flash duration of the front light.</summary>
    [Fact]
    public void StripeHeightEncoderDirectionAndFlashReachTheController()
    {
      nqEye master = GD.Vision.MasterCamera;
      // 90 is the stripe height that the constructor sent.
      Assert.Equal(90, ReadRegister(master, I2C.StripeHeightRegister, 2));
      GD.Vision.MasterCamera.I2C.SelectEncoderDirection(true);
      // Only the reverse bit is masked out of the IO register.
      Assert.Equal(I2C.IOEncoderReverse, ReadRegister(master, I2C.IORegister, 1) & I2C.IOEncoderReverse);

      // The list entry "19" is 3 steps of 6.4 µs, 24 controller units, sent with the standard target bit.
      GD.Vision.SendFlashDurationOverI2C_5M570(IlluminationDevice.FrontLight, nqIlluminationSetting.RoundedToPreciseDuration(19), false);
      Assert.Equal(24 | 2, ReadRegister(master, I2C.StrobedRegister_5M570 + (int)IlluminationDevice.FrontLight, 1));
    }

    /// <summary>The four output check boxes (ChangeIO), cleared again when the window closes.</summary>
    [Fact]
    public void ControllerOutputsAreSetAndClearedOnClose()
    {
      I2C i2c = GD.Vision.MasterCamera.I2C;
      i2c.SetInspectionActiveIO(true);
      i2c.SetDefectIO(true);
      i2c.SetSlowDownIO(true);
      i2c.SetFinalStopIO(true);
      // The defect output is reset after being set, so only the other three bits are expected.
      i2c.ResetDefectIO(true);
      int outputs = I2C.IOInspectionActive | I2C.IODefect | I2C.IOSlowDown | I2C.IOFinalStop;
      Assert.Equal(I2C.IOInspectionActive | I2C.IOSlowDown | I2C.IOFinalStop, ReadRegister(GD.Vision.MasterCamera, I2C.IORegister, 1) & outputs);

      Close();
      // After closing, the I2C object's cached IO value no longer has any of the four outputs set.
      Assert.Equal(0, i2c.IO & outputs);
      Assert.False(thread.StripeCameras[0].IsOpen());
      Assert.False(thread.CameraInitializedOK);
    }

    /// <summary>"I2C test...": the dialog's operation goes over the camera's bus the way i2CTestForm_I2COperation sends it (byte register).</summary>
    [Fact]
    public void I2CTestDialogWritesAndReadsOverTheCamerasBus()
    {
      using (var form = new nqI2CTestForm())
      {
        form.I2COperation += (I2COperationType operation, RegisterAdressType registerType, bool writeDontWait, byte device, int register, bool disableRewrite, ref ushort data) =>
        {
          // Writes send the two little-endian bytes of data, and reads fill them and rebuild the
          // ushort, so a written 0xA55A reads back unchanged.
          byte[] bytes = BitConverter.GetBytes(data);
          if (operation == I2COperationType.e_Write)
            return thread.MasterCamera.WriteOverSerialBus(nqEye.SerialPortType.sptAuto, device, 0x2000_0000, !writeDontWait, bytes, 0, disableRewrite);
          int returnCode = thread.MasterCamera.ReadI2C(device, 0x2000_0000, ref bytes);
          data = BitConverter.ToUInt16(bytes, 0);
          return returnCode;
        };
        form.Show();
        // The fields are used in control order: the first gets the device 0x50 and the third the
        // data; the second is left as it is.
        NumericUpDown[] fields = form.Controls.OfType<NumericUpDown>().ToArray();
        fields[0].Value = 0x50;
        fields[2].Value = 0xA55A;
        form.Controls.OfType<Button>().Single(b => b.Text == "Write").PerformClick();
        fields[2].Value = 0;
        form.Controls.OfType<Button>().Single(b => b.Text == "Read").PerformClick();
        Assert.Equal(0xA55A, fields[2].Value);
      }
    }
  }

  /// <summary>nqCalibrationCode's pixel maths on the averaged image (32-bit pixels, blue in the lowest byte).</summary>
  public class CalibrationCodeTests
  {
    /// <summary>
    /// The array is pinned only while use runs, so the pointer must not be kept after it returns.
    /// </summary>
    static unsafe T OnPixels<T>(uint[] pixels, Func<IntPtr, T> use)
    {
      fixed (uint* p = pixels)
        return use(new IntPtr(p));
    }

    [Fact]
    public void SaturatedPixelsAreMarkedRedAndNearlySaturatedOrange()
    {
      uint[] image = { 0x00FF1010, 0x0010F810, 0x00101010, 0x00F7F7F7 };
      // With threshold 247, a channel at 255 marks the pixel red 0xFFFF0000, a channel at 248
      // marks it orange 0xFFFF8000, and 247 leaves it unchanged. The result is the strongest case
      // found.
      Assert.Equal(nqCalibrationCode.SaturationTypes.Saturated, OnPixels(image, p => nqCalibrationCode.DetectAndWritePixelsSaturation(p, 2, 2, 247)));
      Assert.Equal(new uint[] { 0xFFFF0000, 0xFFFF8000, 0x00101010, 0x00F7F7F7 }, image);

      uint[] almost = { 0x00101010, 0x00F81010 };
      Assert.Equal(nqCalibrationCode.SaturationTypes.AlmostSaturated, OnPixels(almost, p => nqCalibrationCode.DetectAndWritePixelsSaturation(p, 2, 1, 247)));
      Assert.Equal(nqCalibrationCode.SaturationTypes.NotSaturated, OnPixels(new uint[] { 0x00F7F7F7, 0 }, p => nqCalibrationCode.DetectAndWritePixelsSaturation(p, 2, 1, 247)));
    }

    /// <summary>Frames summed into the packed sum image and divided back, by shifts (2, 4, 8, 16) or by division.</summary>
    [Fact]
    public void FramesAreAveragedPerChannel()
    {
      foreach (int count in new[] { 2, 3, 4, 8, 16 })
      {
        // One sum per pixel is kept for all channels, for two pixels in one row.
        var sum = new ulong[1, 2];
        for (int i = 0; i < count; i++)
        {
          // Red i, green 255 - i, blue 2 * i; the second pixel is white.
          uint[] frame = { (uint)(0x7F000000 | i << 16 | (255 - i) << 8 | 2 * i), 0x00FFFFFF };
          OnPixels(frame, p => { nqCalibrationCode.much_faster_ImageAdd(sum, p, 2, 1); return 0; });
        }
        uint[] average = new uint[2];
        OnPixels(average, p => { nqCalibrationCode.much_faster_ImageDivide(p, sum, 2, 1, count); return 0; });
        // The division truncates: with count 4 the reds are 0 to 3 with mean 1.5, giving 1; the
        // greens give 253; and the blues 0, 2, 4, 6 give 3.
        int meanRed = (count - 1) / 2;
        Assert.Equal(new[] { (uint)(meanRed << 16 | (255 - count + 1 + meanRed) << 8 | (count - 1)), 0x00FFFFFFu }, average);
      }
    }

    /// <summary>A dark-to-bright edge over four rows: its steepness against the contrast, and where it crosses mid-grey.</summary>
    [Fact]
    public void GradientAndInflectionPointOfAnEdge()
    {
      const int width = 8, height = 32;
      var image = new uint[width * height];
      for (int y = 0; y < height; y++)
      {
        // Rows up to 14 are 0, row 15 is 64, row 16 is 128, row 17 is 192, and from row 18 the 256
        // is clamped to 255.
        uint grey = (uint)Math.Max(0, Math.Min(255, (y - 14) * 64));
        for (int x = 0; x < width; x++)
          image[y * width + x] = grey << 16 | grey << 8 | grey;
      }
      double maxGradient = 0, inflection = 0;
      // MainWindow's values: radius 8, 17 rows, radius 1, 3 columns; the line at x 4 through the middle row 16.
      OnPixels(image, p => { nqCalibrationCode.GetGradient(8, 17, 1, 3, p, width, height, 4, 0, true, out maxGradient, out inflection); return 0; });
      // Two steps of 64 against the contrast 255; mid-grey 127.5 lies 1/128 row above row 16, the centre of the line's
      // pixel is +0.5.
      Assert.Equal(128 / 255.0, maxGradient, 6);
      Assert.Equal(0.5 - 1 / 128.0, inflection, 6);
    }
  }
}
