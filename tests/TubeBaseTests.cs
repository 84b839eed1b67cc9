/*
 * Checks TubeBase parts that run without cameras: settings read from a hand-written ini.xml, flash
 * duration rounding, the striped ring buffer and its snapshot, pixel addressing, the
 * single-instance claim and the assembly resolver. In xUnit, GDCollection turns off parallel runs
 * for every class marked Collection("GD"). Tests that replace GD state put the old value back in
 * finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using AuxiliaryFunctions;
using Native;
using TubeBase;
using TubeBase.ImageProcessing;
using TubeHardware;
using Xunit;

namespace Tests
{
  /// <summary>Run alone: GD is one static hub, which these tests and the calibration tests load.</summary>
  [CollectionDefinition("GD", DisableParallelization = true)]
  public class GDCollection { }

  [Collection("GD")]
  public class TubeBaseTests
  {
    [Fact]
    public void SettingsComeFromTheConfigFoldersIniXmlOrAreTheDefaults()
    {
      string dir = Path.Combine(Path.GetTempPath(), "gd-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      tsSettings before = GD.Settings;
      try
      {
        // The file sets only a few elements; the asserts below show that elements it leaves out
        // keep their defaults.
        File.WriteAllText(Path.Combine(dir, "ini.xml"),
          "<tsSettings><NumberOfStripeCamerasExpected>2</NumberOfStripeCamerasExpected>" +
          "<IlluminationSettingsDigitalStrobe><WhiteLightMaxDuration_us>32</WhiteLightMaxDuration_us></IlluminationSettingsDigitalStrobe>" +
          "<mSystemSettings><TraversingCameraExpected>true</TraversingCameraExpected><StrobeMode>Expert</StrobeMode>" +
          "<HardwareDefinition><HasFpgaType5M570>true</HasFpgaType5M570></HardwareDefinition>" +
          "<BayerFilter><ColorConversionMode>IS_CONV_MODE_HARDWARE_3X3</ColorConversionMode></BayerFilter>" +
          "<CameraMasterGains><int>40</int><int>60</int></CameraMasterGains></mSystemSettings></tsSettings>");
        GD.ReInitFromDirectory(dir, true, false, 1024, true);
        Assert.Equal(2, GD.Settings.NumberOfStripeCamerasExpected);
        // Three cameras are the two stripe cameras plus the traversing camera that the file turns
        // on.
        Assert.Equal(3, GD.Settings.GetFullNumberOfCamerasExpected());
        Assert.Equal(32u, GD.Settings.IlluminationSettingsDigitalStrobe.WhiteLightMaxDuration_us);
        Assert.True(GD.Settings.IlluminationSettingsDigitalStrobe.FrontLightEnabled);
        Assert.Same(GD.Settings.mSystemSettings, GD.SystemSettings);
        Assert.Equal(nqStrobeMode.Expert, GD.SystemSettings.StrobeMode);
        Assert.True(GD.SystemSettings.HardwareDefinition.HasFpgaType5M570);
        Assert.Equal(nqEye.nqEyeColorConverter.IS_CONV_MODE_HARDWARE_3X3, GD.SystemSettings.BayerFilter.ColorConversionMode);
        Assert.Equal(new[] { 40, 60 }, GD.SystemSettings.CameraMasterGains);
        // The traversing camera's Bayer mode is not in the file, so it keeps its own default,
        // apart from the stripe cameras' hardware mode.
        Assert.Equal(nqEye.nqEyeColorConverter.IS_CONV_MODE_SOFTWARE_3X3, GD.SystemSettings.TraversingCameraConfiguration.CameraImage.BayerFilter.ColorConversionMode);

        File.Delete(Path.Combine(dir, "ini.xml"));
        GD.ReInitFromDirectory(dir, true, false, 1024, true);
        // Without the file, the count falls back to a single stripe camera with no traversing
        // camera.
        Assert.Equal(1, GD.Settings.GetFullNumberOfCamerasExpected());
        Assert.False(GD.SystemSettings.HardwareDefinition.HasFpgaType5M570);
        Assert.Equal(tsSettings.MaxNumberOfStripeCameras, GD.Settings.CameraSerialNumberOfCameraIDMinus1.Length);
        Assert.Equal(tsSettings.MaxNumberOfStripeCameras, GD.SystemSettings.CameraGainBoosts.Length);
      }
      finally
      {
        GD.Settings = before;
        Directory.Delete(dir, true);
      }
    }

    /// <summary>The flash list shows round(k × 6.4 µs); the controller is sent k × 6.4.</summary>
    [Fact]
    public void FlashListEntriesStandForWholeControllerSteps()
    {
      for (int k = 1; k <= 10; k++)
        Assert.Equal(k * 6.4, nqIlluminationSetting.RoundedToPreciseDuration((uint)Math.Round(k * 6.4)), 9);
      // 26 / 6.4 is 4.06, which rounds to 4 steps, or 25.6.
      Assert.Equal(25.6, nqIlluminationSetting.RoundedToPreciseDuration(26), 9);
    }

    [Fact]
    public void MainMemoryRingAndItsSnapshotShareTheLines()
    {
      try
      {
        GD.Memory = new tsMemory(2 * 1280, 1000, 2, 1280, 1024, 1, 4, 0, 0);
        ExclusiveNativeBuffer ring = GD.Memory.StripedBitmapRingBuffer;
        // five repeats and 25 lines, the lag the live view allows, rounded up to a power of two
        Assert.Equal(new[] { 2560, 8192 }, new[] { ring.Width, ring.Height });
        Assert.True(ring.IsCircular);
        Assert.Equal(new[] { 2560, 1000, 2, 1280, 1024, 1, 4 }, new[] { GD.Memory.CurrentWidth, GD.Memory.CurrentHeight,
          GD.Memory.CurrentNumberOfCameras, GD.Memory.CurrentStripeWidthPerCamera, GD.Memory.CurrentCameraSensorHeightOfStripeCameras,
          GD.Memory.CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines, GD.Memory.CurrentTraversingCameraImagesLength });

        ExclusiveNativeSnapshootBuffer snapshot = ring.CreateCircularSnapShot(ring.Height + 5, 10);
        Assert.Equal(new[] { 5, 10, 2560, 8192 }, new[] { snapshot.TopLine, snapshot.RowsInUse, snapshot.Width, snapshot.Height });
        Assert.Equal(2, snapshot.ApplyOffset(snapshot.TopLine, -3 - ring.Height));
        ring.Lock();
        // A value written into the ring at row 5, column 7 is read through the snapshot's own
        // pointer at its top line, so both address the same memory.
        Marshal.WriteInt32(ring.MemoryPtr, 5 * ring.Stride + 4 * 7, 0x00123456);
        // The snapshot has a lock of its own.
        snapshot.Lock();
        Assert.Equal(0x00123456, Marshal.ReadInt32(snapshot.MemoryPtr, (int)snapshot.TopLine * snapshot.Stride + 4 * 7));
        snapshot.Unlock();
        ring.Unlock();
        // Disposing the snapshot leaves the ring's data in place.
        snapshot.Dispose();
        ring.Lock();
        Assert.Equal(0x00123456, Marshal.ReadInt32(ring.MemoryPtr, 5 * ring.Stride + 4 * 7));
        ring.Unlock();

        // SafeDispose sets the reference to null, as the next line checks.
        Termination.SafeDispose(ref GD.Memory);
        Assert.Null(GD.Memory);
      }
      finally
      {
        // Runs again in case an assert failed before the first dispose.
        Termination.SafeDispose(ref GD.Memory);
      }
    }

    /// <summary>TubeCalibration's centre pixel read: 4 bytes a pixel, rows one after the other.</summary>
    [Fact]
    public void ImagePointerAddressesThePixelOfALocation()
    {
      IntPtr start = Marshal.AllocHGlobal(6 * 4 * 4);
      try
      {
        var pointer = new ImagePointer(new TubeBase.ImageProcessing.Image(start, 6, 4, false, "centre"));
        // The stride is 6 × 4 = 24 bytes, so (3, 2) lies 2 × 24 + 3 × 4 = 60 bytes from the start.
        Assert.Equal(start.ToInt64() + 2 * 24 + 3 * 4, pointer.GetLocationPointer(new Point(3, 2)).ToInt64());
      }
      finally
      {
        Marshal.FreeHGlobal(start);
      }
    }

    /// <summary>A second instance of a program is stopped. This process holds its own program's claim after the call.</summary>
    [Fact]
    public void SecondInstanceOfAProgramIsRefused()
    {
      nqSingleInstance.EnsureSingleInstance();
      Assert.False(nqSingleInstance.ClaimInstance(nqSingleInstance.InstanceName));
      string other = "other-" + Guid.NewGuid().ToString("N");
      // A new name can be claimed once, and a second claim of it fails.
      Assert.True(nqSingleInstance.ClaimInstance(other));
      Assert.False(nqSingleInstance.ClaimInstance(other));
    }

    [Fact]
    public void AssemblyResolverHandsOnALoadedAssemblyWhateverItsVersion()
    {
      var resolver = new nqAssemblyResolver();
      Assert.Same(typeof(GD).Assembly, resolver.CurrentDomainAssemblyResolve(null, new ResolveEventArgs("TubeBase, Version=9.9.9.9, Culture=neutral, PublicKeyToken=null")));
      Assert.Null(resolver.CurrentDomainAssemblyResolve(null, new ResolveEventArgs("NoSuchAssembly, Version=1.0.0.0")));
    }
  }
}
