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

    static string Xml(string file) => Regex.Replace(File.ReadAllText(file), "<SaveTicks>.*</SaveTicks>", "");

    [Fact]
    public void SettingsOfAFolderWithoutFilesAreTheDefaultsAndAreSavedThereChangedAndReloaded()
    {
      GD.Settings.NumberOfLanes = 7;
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      Assert.Equal(1, GD.Settings.NumberOfLanes);
      Assert.Equal(tsSettings.MaxNumberOfLanes + 1, GD.Settings.Lanes.Length);
      Assert.True(GD.SystemSettings.bMetric);
      Assert.Empty(GD.SystemSettings.CylinderSettings);
      Assert.Empty(Directory.GetFiles(config));

      GD.Settings.NumberOfLanes = 3;
      GD.Settings.Lanes[1].left_pos = 341;
      GD.Settings.PhysicalRepeatHeight_mm = 123.4;
      GD.Settings.MirrorLeftRight = true;
      GD.Settings.LRDefectWindowDefectImageMonoColor = 0xFF00FF00;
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
      Assert.True(GD.SystemSettings.SaveTicks > DateTime.UtcNow.AddMinutes(-1).Ticks);

      GD.Settings = new tsSettings();
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      Assert.Equal(3, GD.Settings.NumberOfLanes);
      Assert.Equal(341, GD.Settings.Lanes[1].left_pos);
      Assert.Equal(123.4, GD.Settings.PhysicalRepeatHeight_mm);
      Assert.True(GD.Settings.WebViewingSetting.MirrorLeftRight);
      Assert.Equal(0xFF00FF00, GD.Settings.LRDefectWindowDefectImageMonoColor);
      Assert.False(GD.SystemSettings.bMetric);
      Assert.Equal(nqLanguage.Dutch, GD.SystemSettings.CurrentLanguage);
      Assert.Equal(Color.Teal.ToArgb(), GD.SystemSettings.ZoneProcessingConfiguration.MatrixColor.ToArgb());
      Assert.Equal(9, ((TubeHardware.StepperMotor.Parameters.nqIStepperMotorParameters)GD.SystemSettings.TraversingCameraConfiguration.StepperMotor).StallParameters.AbsThr_Reverse);
      Assert.Equal(new[] { "Anna" }, GD.SystemSettings.RecentOperators);

      // Everything else came back too: the reloaded settings write the same file.
      string again = Path.Combine(dir, "Again");
      GD.SaveAllSettings(again);
      Assert.Equal(Xml(ini), Xml(Path.Combine(again, "ini.xml")));
    }

    [Fact]
    public void AJobFolderGivesItsUserSettingsAndKeepsTheMachinesSystemSettings()
    {
      string basePath = nqDirectory.BasePath;
      nqDirectory.BasePath = dir;
      try
      {
        GD.ReInitFromDirectory(config, true, false, 1024, false);
        GD.Settings.NumberOfLanes = 4;
        GD.SystemSettings.bMetric = false;
        GD.SystemSettings.CylinderSettings.Add(new nqCylinderSetting { Name = "C1", UserEnteredLength_mm = 600 });
        GD.SaveAllSettings(null);

        GD.Settings.NumberOfLanes = 6;
        GD.Settings.PhysicalRepeatHeight_mm = 250;
        GD.SaveJob("Job1");
        string job = Path.Combine(nqDirectory.pathJobs, "Job1");
        Assert.Null(XDocument.Load(Path.Combine(job, nqFile.DefinitionUserSettingsFileName)).Root.Element("mSystemSettings"));

        GD.ReInitFromDirectory(config, true, false, 1024, false);
        Assert.Equal(4, GD.Settings.NumberOfLanes);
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
        nqDirectory.BasePath = basePath;
      }
    }

    [Fact]
    public void CylindersAndCalibrationPointsAreKeptInTheirFilesBesideTheSettings()
    {
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      GD.SystemSettings.CylinderSettings.AddRange(new[]
      {
        new nqCylinderSetting { Name = "b 500", UserEnteredLength_mm = 500, LengthOffset_mm = 0.5 },
        new nqCylinderSetting { Name = "A 640", UserEnteredLength_mm = 640 },
      });
      GD.SaveCylinderSettings();
      // Settings files beside a missing ini.xml would fail the next start: it is written too.
      Assert.True(File.Exists(Path.Combine(config, "ini.xml")));
      GD.SystemSettings.CylinderSettings.Clear();
      GD.LoadCylinderSettings();
      Assert.Equal(new[] { "A 640", "b 500" }, GD.SystemSettings.CylinderSettings.ToSortedList().Select(c => c.Name));

      var points = new List<nqTraversingCameraCalibrationPosition>
      {
        new nqTraversingCameraCalibrationPosition { XPosition = 100, YPosition = 40, XOffset = 3, YOffset = 2, XTraverse_steps = 1100 },
        new nqTraversingCameraCalibrationPosition { XPosition = 900, YPosition = 40, XOffset = -5, YOffset = 4, XTraverse_steps = 8800 },
      };
      GD.SystemSettings.TraversingCameraCalibrationSettings.SupportingPoints = points.Select(p => p.Copy()).ToList();
      GD.SaveTCCalibrationSettings();

      GD.Settings = new tsSettings();
      GD.ReInitFromDirectory(config, true, false, 1024, false);
      nqTraversingCameraCalibrationSettings calibration = GD.SystemSettings.TraversingCameraCalibrationSettings;
      Assert.True(points.Zip(calibration.SupportingPoints, (a, b) => a.HasEqualValues(b)).All(equal => equal));
      Assert.Equal(2, calibration.SupportingPoints.Count);
      Assert.Equal(3, calibration.YOffset);
      Assert.Equal(500.5, GD.SystemSettings.CylinderSettings.ElementFromName("b 500").RealLength_mm);
      Assert.Null(GD.SystemSettings.CylinderSettings.ElementFromName("none"));
    }
  }
}
