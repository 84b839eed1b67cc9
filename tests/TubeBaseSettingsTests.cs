/*
 * Runs GD's static settings through load, change and save cycles in a temporary Config folder. It
 * covers the defaults when no file is present, round trips of user and system settings through
 * ini.xml, and job folders that carry user settings while the system settings stay the machine's.
 * It also covers cylinder and calibration side files, change events, derived geometry values and
 * the interpolation of traversing camera calibration points. Each test reloads from its own folder
 * first, and Dispose resets GD.Settings to new defaults before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TubeBase;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeSystem;
using Xunit;

namespace Tests
{
  /// <summary>GD's settings tree: loaded from a config or job folder, saved back, and the values computed from it.</summary>
  [Collection("GD")]
  public class TubeBaseSettingsTests : IDisposable
  {
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "gdsettings-" + Guid.NewGuid().ToString("N"));
    readonly string config;

    public TubeBaseSettingsTests()
    {
      config = Path.Combine(dir, "Config");
      Directory.CreateDirectory(config);
    }

    public void Dispose()
    {
      GD.Settings = new tsSettings();
      Directory.Delete(dir, true);
    }

    /// <summary>
    /// SaveTicks records when the file was written and so differs between two saves; removing it
    /// lets two saved files be compared as text.
    /// </summary>
    static string Xml(string file) => Regex.Replace(File.ReadAllText(file), "<SaveTicks>.*</SaveTicks>", "");

    [Fact]
    public void SettingsOfAFolderWithoutFilesAreTheDefaultsAndAreSavedThereChangedAndReloaded()
    {
      // Set before the reload to show that the reload replaces it: the folder without files gives
      // 1.
      GD.Settings.NumberOfLanes = 7;
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      Assert.Equal(1, GD.Settings.NumberOfLanes);
      // The lanes array has MaxNumberOfLanes + 1 entries whatever the lane count is.
      Assert.Equal(tsSettings.MaxNumberOfLanes + 1, GD.Settings.Lanes.Length);
      Assert.True(GD.SystemSettings.bMetric);
      Assert.Empty(GD.SystemSettings.CylinderSettings);
      // Loading the defaults writes nothing into the folder.
      Assert.Empty(Directory.GetFiles(config));

      // The changed values reach user settings, system settings and several nested system
      // configurations, so the one save below must carry all of them.
      GD.Settings.NumberOfLanes = 3;
      GD.Settings.Lanes[1].left_pos = 341;
      GD.Settings.PhysicalRepeatHeight_mm = 123.4;
      GD.Settings.MirrorLeftRight = true;
      GD.Settings.LRDefectWindowDefectImageMonoColor = 0xFF00FF00;
      GD.Settings.CameraSerialNumberOfCameraIDMinus1[1] = "4102779513";
      GD.SystemSettings.bMetric = false;
      GD.SystemSettings.CurrentLanguage = nqLanguage.Dutch;
      GD.SystemSettings.RollmapConfiguration.RollmapDirection = nqRollMapConfiguration.RollmapSettingsRollDirection.RightLeft;
      GD.SystemSettings.ZoneProcessingConfiguration.MatrixColorArgb = Color.Teal.ToArgb();
      GD.SystemSettings.TraversingCameraConfiguration.StepperMotor.StallParameters.AbsThr_Reverse = 9;
      GD.SystemSettings.DistanceMonitoringConfiguration.FilterType = GrayValueProfileFilterType.Average;
      GD.SystemSettings.RecentOperators.Add("Anna");
      GD.SaveSettings();

      // The version is what the next start's upgrade check reads.
      string ini = Path.Combine(config, "ini.xml");
      Assert.Equal(nqTubeScanVersion.TubeScanAssemblyVersion, XDocument.Load(ini).Root.Element("Version").Value);
      // The save stamps SaveTicks with the current time, checked here as within the last minute.
      Assert.True(GD.SystemSettings.SaveTicks > DateTime.UtcNow.AddMinutes(-1).Ticks);

      // With fresh settings in place, every value asserted below must come from the saved file.
      GD.Settings = new tsSettings();
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      Assert.Equal(3, GD.Settings.NumberOfLanes);
      Assert.Equal(341, GD.Settings.Lanes[1].left_pos);
      Assert.Equal(123.4, GD.Settings.PhysicalRepeatHeight_mm);
      // MirrorLeftRight, set at the top level, is read back through WebViewingSetting.
      Assert.True(GD.Settings.WebViewingSetting.MirrorLeftRight);
      Assert.Equal(0xFF00FF00, GD.Settings.LRDefectWindowDefectImageMonoColor);
      // A camera ID without a serial number keeps its place.
      Assert.Equal(new[] { null, "4102779513", null }, GD.Settings.CameraSerialNumberOfCameraIDMinus1.Take(3));
      // The array keeps its full MaxNumberOfStripeCameras length after the reload, not only the
      // three entries compared above.
      Assert.Equal(tsSettings.MaxNumberOfStripeCameras, GD.Settings.CameraSerialNumberOfCameraIDMinus1.Length);
      Assert.False(GD.SystemSettings.bMetric);
      Assert.Equal(nqLanguage.Dutch, GD.SystemSettings.CurrentLanguage);
      // The colour was stored as an ARGB integer and is read back through the MatrixColor
      // property.
      Assert.Equal(Color.Teal.ToArgb(), GD.SystemSettings.ZoneProcessingConfiguration.MatrixColor.ToArgb());
      // The cast to the parameters interface is what gives access to StallParameters.
      Assert.Equal(9, ((TubeHardware.StepperMotor.Parameters.nqIStepperMotorParameters)GD.SystemSettings.TraversingCameraConfiguration.StepperMotor).StallParameters.AbsThr_Reverse);
      Assert.Equal(new[] { "Anna" }, GD.SystemSettings.RecentOperators);

      // Everything else came back too: the reloaded settings write the same file.
      string again = Path.Combine(dir, "Again");
      // Writing the reloaded settings into a second folder and comparing the text shows that every
      // field, not only the ones asserted, came back.
      GD.SaveAllSettings(again);
      Assert.Equal(Xml(ini), Xml(Path.Combine(again, "ini.xml")));
    }

    [Fact]
    public void AJobFolderGivesItsUserSettingsAndKeepsTheMachinesSystemSettings()
    {
      string basePath = nqDirectory.BasePath;
      // Job folders are placed under the base path, so the jobs land in the temporary folder; the
      // finally block restores the base path.
      nqDirectory.BasePath = dir;
      try
      {
        GD.ReInitFromDirectory(config, true, false, 1024, false);
        GD.Settings.NumberOfLanes = 4;
        GD.Settings.StripeWidthPerCamera = 8;
        GD.SystemSettings.bMetric = false;
        GD.SystemSettings.CylinderSettings.Add(new nqCylinderSetting { Name = "C1", UserEnteredLength_mm = 600 });
        // The machine state saved here is 4 lanes, a cylinder and non-metric units; the job
        // changes below come after this save.
        GD.SaveAllSettings(null);
        GD.ReInitFromDirectory(config, true, false, 1024, false);

        // The reference goes into the job as loading the job reads it: the repeats with the
        // invisible lines before and after them.
        int extra = GD.Production.NumberOfInvisibleExtraLinesBeforeAndAfterRepeat;
        // The height is two 30-line repeats plus extra invisible lines above and below them, and
        // the red pixel at extra + 31 lies in the repeat part, past its first 30 rows.
        var reference = new Bitmap(8, 2 * 30 + 2 * extra);
        reference.SetPixel(5, extra + 31, Color.Red);
        GD.Memory.mReference.FromBitmap(reference, -extra);
        GD.Memory.mReference.RowsInUse = 30;
        // This flag is reset in the finally block, so later tests do not see a reference.
        GD.Production.ReferenceImagePresent = true;

        GD.Settings.NumberOfLanes = 6;
        GD.Settings.PhysicalRepeatHeight_mm = 250;
        GD.SaveJob("Job1");
        string job = Path.Combine(nqDirectory.pathJobs, "Job1");
        // The job's user settings file holds no system settings element.
        Assert.Null(XDocument.Load(Path.Combine(job, nqFile.DefinitionUserSettingsFileName)).Root.Element("mSystemSettings"));
        using (var saved = new Bitmap(Path.Combine(job, nqFile.ReferenceFileName)))
        {
          // The saved reference has the bitmap's full size and the red pixel at the same row, so
          // the invisible lines were written with it.
          Assert.Equal(reference.Size, saved.Size);
          Assert.Equal(Color.Red.ToArgb(), saved.GetPixel(5, extra + 31).ToArgb());
        }

        GD.ReInitFromDirectory(config, true, false, 1024, false);
        // Saving the job left the config folder at 4 lanes.
        Assert.Equal(4, GD.Settings.NumberOfLanes);
        // This value is set in memory only, so its survival shows that loading a job keeps the
        // machine's system settings as they are in memory.
        GD.SystemSettings.WorkflowEditorStartupArguments = "-unsaved";
        GD.ReInitFromDirectory(job, false, true, 1024, false);
        Assert.Equal(6, GD.Settings.NumberOfLanes);
        Assert.Equal(250, GD.Settings.PhysicalRepeatHeight_mm);
        Assert.False(GD.SystemSettings.bMetric);
        Assert.Equal("-unsaved", GD.SystemSettings.WorkflowEditorStartupArguments);
        Assert.Equal("C1", GD.SystemSettings.CylinderSettings.Single().Name);

        // Saving goes to the config folder, not into the job.
        GD.SaveSettings();
        GD.ReInitFromDirectory(config, true, false, 1024, false);
        Assert.Equal(6, GD.Settings.NumberOfLanes);
      }
      finally
      {
        GD.Production.ReferenceImagePresent = false;
        nqDirectory.BasePath = basePath;
      }
    }

    [Fact]
    public void CylindersAndCalibrationPointsAreKeptInTheirFilesBesideTheSettings()
    {
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      // The names are out of order and differ in case, and the sorted list later puts A 640 before
      // b 500.
      GD.SystemSettings.CylinderSettings.AddRange(new[]
      {
        new nqCylinderSetting { Name = "b 500", UserEnteredLength_mm = 500 },
        new nqCylinderSetting { Name = "A 640", UserEnteredLength_mm = 640 },
      });
      GD.SaveCylinderSettings();
      // Settings files beside a missing ini.xml would fail the next start: it is written too.
      Assert.True(File.Exists(Path.Combine(config, "ini.xml")));
      // The list is emptied so that the load below can only fill it from the cylinder file.
      GD.SystemSettings.CylinderSettings.Clear();
      GD.LoadCylinderSettings();
      Assert.Equal(new[] { "A 640", "b 500" }, GD.SystemSettings.CylinderSettings.ToSortedList().Select(c => c.Name));

      var points = new List<nqTraversingCameraCalibrationPosition>
      {
        new nqTraversingCameraCalibrationPosition { XPosition = 100, YPosition = 40, XOffset = 3, YOffset = 2, XTraverse_steps = 1100 },
        new nqTraversingCameraCalibrationPosition { XPosition = 900, YPosition = 40, XOffset = -5, YOffset = 4, XTraverse_steps = 8800 },
      };
      // The stored points are copies, so the comparison after the reload is against objects the
      // settings never held.
      GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints = points.Select(p => p.Copy()).ToList();
      GD.SaveTCCalibrationSettings();
      // A cylinder's offset that the traversing camera corrected is kept by the save at exit.
      GD.SystemSettings.CylinderSettings.ElementFromName("b 500").LengthOffset_mm = 0.5;
      GD.SaveSettings();

      GD.Settings = new tsSettings();
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      nqTraversingCameraCalibrationSettings calibration = GD.SystemSettings.TraversingCameraCalibrationSettings;
      // Zip stops at the shorter list, so the count check on the next line is what catches a lost
      // or extra point.
      Assert.True(points.Zip(calibration.SupportingPoints, (a, b) => a.HasEqualValues(b)).All(equal => equal));
      Assert.Equal(2, calibration.SupportingPoints.Count);
      // 3 is the mean of the two points' YOffsets, 2 and 4.
      Assert.Equal(3, calibration.YOffset);
      Assert.Equal(500.5, GD.SystemSettings.CylinderSettings.ElementFromName("b 500").RealLength_mm);
      // An unknown name gives null rather than an exception.
      Assert.Null(GD.SystemSettings.CylinderSettings.ElementFromName("none"));
    }

    [Fact]
    public void SettingsEventsAreRaisedWhenTheirValuesChangeAndLanesGrowWithTheirCount()
    {
      var settings = new tsSettings { NumberOfStripeCamerasExpected = 3 };
      var raised = new List<string>();
      // Each handler appends a tag, so the final list shows both which events fired and in what
      // order.
      settings.NumberOfLanesChanged += () => raised.Add("lanes");
      settings.CountModeChanged += () => raised.Add("count");
      settings.NeedReferenceImageViewRefresh += () => raised.Add("view");
      settings.CameraIDsSwappedEvent += (first, second) => raised.Add("swap " + first + second);

      settings.NumberOfLanes = 4;
      // Setting the same count again raises no second event: the one lanes event recorded for 4 is
      // followed by one for 25.
      settings.NumberOfLanes = 4;
      Assert.Equal(tsSettings.MaxNumberOfLanes + 1, settings.Lanes.Length);
      settings.Lanes[3].left_pos = 700;
      // The array grows to count + 1, which is 26 here, and keeps existing entries such as the 700
      // in lane 3.
      settings.NumberOfLanes = 25;
      Assert.Equal(26, settings.Lanes.Length);
      Assert.Equal(700, settings.Lanes[3].left_pos);
      // For these three settings and MirrorLeftRight below, the expected list records one count
      // event and two view events.
      settings.UseLabelCountInsteadOfRepeatCount = true;
      settings.ShowLengthInsteadOfRepeatCount = false;
      settings.RotateLiveImage = true;

      // Mirroring reverses the order of the cameras across the web once.
      settings.CameraSerialNumberOfCameraIDMinus1[0] = "A";
      settings.CameraSerialNumberOfCameraIDMinus1[2] = "C";
      settings.MirrorLeftRight = true;
      // A second refresh swaps nothing more: only one swap of IDs 0 and 2 is recorded, and index 1
      // stays null.
      settings.RefreshCameraSequence();
      settings.RefreshCameraSequence();
      Assert.Equal(new[] { "C", null, "A" }, settings.CameraSerialNumberOfCameraIDMinus1.Take(3));
      Assert.Equal(new[] { "lanes", "lanes", "count", "view", "view", "swap 02" }, raised);
    }

    [Fact]
    public void RepeatAndTraversingCameraGeometryFollowTheEnteredLengths()
    {
      tsSettings settings = GD.Settings = new tsSettings
      {
        CameraResolution_mm = 0.1, StripeCamera_StaticStripeCorrectionFactor = 1.02, PhysicalRepeatHeight_mm = 250, CameraStripeHeight_lines = 50,
        StripeWidthPerCamera = 1280, NumberOfStripeCamerasExpected = 2, LeftOffsetInReferenceImage = 60, CameraToTarget_mm = 1000, LengthOffset_mm = 2,
      };
      // 250 mm at 0.1 mm a line is 2500 lines, times the correction factor 1.02, which gives 2550.
      Assert.Equal(2550, settings.CameraRepeatHeightCorrected_lines);
      // 2550 divided by the stripe height of 50 lines is 51.
      Assert.Equal(51, settings.CameraRepeatHeightCorrectedVsCameraStripeHeightRatio, 9);
      // 2500 equals 2 × 1280 minus the left offset of 60.
      Assert.Equal(2500, settings.StripeWidthTotalNumberOfUsedPixels);
      // 1000 mm is 10000 lines at 0.1 mm; times 1.02 this gives 10200, which is exactly 4 repeats
      // of 2550.
      Assert.Equal(10200, settings.CurrentCameraToTarget_lines);
      Assert.Equal(4, settings.CurrentCameraToTargetRepeatIndex, 9);

      // Without a cylinder the traversing camera takes an image each repeat, with it each turn.
      Assert.Equal(252 / settings.mSystemSettings.TraversingCamera_EncoderResolution_mm, settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses, 6);
      settings.mSystemSettings.CylinderSettings.Add(new nqCylinderSetting { Name = "C", UserEnteredLength_mm = 999, LengthOffset_mm = 1 });
      settings.TraversingCameraSelectedCylinderName = "C";
      // The cylinder's 999 mm plus its offset of 1 mm gives 1000 mm, which holds 4 labels of 250
      // mm.
      Assert.Equal(1000, settings.TraversingCamera_DistanceBetweenImages_mm, 9);
      Assert.Equal(4, settings.TraversingCamera_NumberOfLabelsOnCylinder);
      Assert.Equal(2550, settings.TraversingCamera_CorrectedLabelRepeatHeight_linesInt);

      Assert.Equal("1000", GD.RepeatCounterToText(1000));
      settings.ShowLengthInsteadOfRepeatCount = true;
      // 1000 repeats of 250 mm make 250 m, and in feet 250 / 0.3048 gives 820.2.
      Assert.Equal(string.Format("{0:0.0} m", 250.0), GD.RepeatCounterToText(1000));
      settings.mSystemSettings.bMetric = false;
      Assert.Equal(string.Format("{0:0.0} ft", 820.2), GD.RepeatCounterToText(1000));
    }

    [Fact]
    public void CalibrationPointsCorrectWhereTheTraversingCameraIsSent()
    {
      var calibration = new nqTraversingCameraCalibrationSettings();
      var traverse = new Traverse();
      // With no points, 100 px × 0.1 mm / 0.01 mm a step gives 1000 steps; swapped, the count runs
      // from the other edge: (2000 − 100) × 10 gives 19000.
      Assert.Equal(1000, calibration.StepperPositionFromImagePosition(100, traverse), 6);
      traverse.SwapXPosition = true;
      Assert.Equal(19000, calibration.StepperPositionFromImagePosition(100, traverse), 6);
      Assert.Equal(100, calibration.ImagePositionFromStepperPosition(19000, traverse));
      traverse.SwapXPosition = false;

      // The points are listed out of order on purpose. At each point, XPosition + XOffset is where
      // the user saw the place: 110 maps to 1000 steps, a correction of −100 from the plain 1100,
      // and 980 maps to 9900, a correction of +100 from 9800.
      calibration.SupportingPoints = new List<nqTraversingCameraCalibrationPosition>
      {
        new nqTraversingCameraCalibrationPosition { XPosition = 1000, XOffset = -20, YOffset = 5, XTraverse_steps = 9900 },
        new nqTraversingCameraCalibrationPosition { XPosition = 100, XOffset = 10, YOffset = 1, XTraverse_steps = 1000 },
      };
      // At a point the motor goes where the user saw the place, between two points the
      // correction goes over linearly, beyond them it is the nearest one's.
      Assert.Equal(1000, calibration.StepperPositionFromImagePosition(110, traverse), 6);
      Assert.Equal(980, calibration.ImagePositionFromStepperPosition(9900, traverse));
      // 545 lies midway between 110 and 980, so its correction is midway between −100 and +100:
      // 5450 + 0.
      Assert.Equal(5450, calibration.StepperPositionFromImagePosition(545, traverse), 6);
      // Beyond the last point the +100 of the point at 980 is kept: 15000 + 100 gives 15100.
      Assert.Equal(15100, calibration.StepperPositionFromImagePosition(1500, traverse), 6);
      // The result adds 3, the mean of the YOffsets 5 and 1.
      Assert.Equal(53, calibration.CalculateYPosition(50));
    }

    /// <summary>
    /// Only the two resolutions, the reference width and SwapXPosition hold nonzero values, and the
    /// expected numbers above come from them: 0.1 / 0.01 gives 10 steps a pixel.
    /// </summary>
    class Traverse : ITraversingCameraConfiguration
    {
      public bool SwapXPosition { get; set; }
      public double StripeCameraResolution => 0.1;
      public double StepperMotorResolution => 0.01;
      public int ReferenceImageWidth => 2000;
      public double TraversingCameraResolution => 0;
      public Size CylinderImageSize => Size.Empty;
      public Rectangle TraversingCameraRegistrationArea => Rectangle.Empty;
      public int StripeCameraRepeatHeightRounded => 0;
      public double StripeCameraRepeatHeightDouble => 0;
      public int TraversingCameraImageWidth => 0;
      public int TraversingCameraImageHeight => 0;
      public int NumberOfRepeats => 0;
      public Rotation4 DefaultImageRotation => default(Rotation4);
      public int ImageRotationToggleIndex { get; set; }
      public bool InverseRepeatCountLogic => false;
      public byte ProcessingAreaAlpha => 0;
      public double ProcessingAreaOpacity => 0;
      public bool IsLateralImageRotation => false;
      public double AoiZoomFactor { get; set; }
      public double AoiZoomLeft { get; set; }
      public double AoiZoomTop { get; set; }
      public bool SwapYPosition => false;
    }
  }
}
