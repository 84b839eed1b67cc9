using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using TubeBase;
using TubeContracts.Enums;
using TubeScan;
using Xunit;

namespace Tests
{
  /// <summary>
  /// TubeScan's classes that hold no WPF type, so they load under Mono where its main form can't: the live
  /// view's cropping, the traversing camera's geometry and calibration grid, the roll map's tracks, the camera
  /// thread's view of the inspection.
  /// </summary>
  [Collection("GD")]
  public class TubeScanTests : System.IDisposable
  {
    public void Dispose()
    {
      GD.Settings = new tsSettings();
      GD.Production.LiveViewZoom = 1;
      GD.Production.MaxLiveImageScreenWidth = GD.Production.MaxLiveImageScreenHeight = 0;
      GD.Production.LiveViewZoomCenterX = GD.Production.LiveViewZoomCenterY = 0.5;
      GD.Production.InspectionEnabled = false;
    }

    [Fact]
    public void StrobeWindowCropsTheImageAroundTheZoomCentreAndCentresItOnTheScreen()
    {
      GD.Production.MaxLiveImageScreenWidth = 1000;
      GD.Production.MaxLiveImageScreenHeight = 1000;
      var cropping = new StrobeWindowCropping();

      // Fitted, the whole image shows at half size in the middle of the screen (the window's layout updates the
      // cropping before it places the image).
      cropping.SourceSize = new System.Windows.Size(2000, 1000);
      cropping.Update();
      Assert.Equal(0.5, cropping.Zoom);
      Assert.Equal(new Rect(0, 0, 2000, 1000), cropping.SourceRect);
      Assert.Equal(new Rect(0, 250, 1000, 500), cropping.DestinationRect);

      // Zoomed in twice, what does not fit is cut off on both sides of the centre, or on one side at an edge.
      GD.Production.LiveViewZoom = 2;
      cropping.Update();
      Assert.Equal(1, cropping.Zoom);
      Assert.Equal(new Rect(500, 0, 1000, 1000), cropping.SourceRect);
      Assert.Equal(new Rect(0, 0, 1000, 1000), cropping.DestinationRect);
      GD.Production.LiveViewZoomCenterX = 1.5;
      cropping.SourceSize = cropping.SourceSize;
      Assert.Equal(new Rect(1000, 0, 1000, 1000), cropping.SourceRect);
    }

    [Fact]
    public void TraversingCameraGeometryFollowsTheSettings()
    {
      var camera = GD.SystemSettings.TraversingCameraConfiguration;
      GD.Settings.CameraResolution_mm = 0.1;
      camera.CameraImage.Resolution_mm = 0.05;
      camera.CameraImage.ImageWidth = 800;
      camera.CameraImage.ImageHeight = 600;
      camera.CameraImage.Stabilization.FirstStaticColumn = 40;
      camera.CameraImage.Stabilization.NumberOfColumns = 100;
      camera.ViewWindow.ViewZoom = 2;
      var configuration = TraversingCameraConfiguration.Instance;

      Assert.Equal(new System.Drawing.Size(400, 300), configuration.TraversingCameraImageSizeInReferenceImageCoordinates);
      Assert.Equal(new System.Drawing.Rectangle(40, 0, 100, 600), configuration.TraversingCameraRegistrationArea);
      configuration.AoiZoomFactor = 3;
      Assert.Equal(6, camera.ViewWindow.AoiZoom);

      // Mirror, rotation and the camera's opposite orientation each turn the X direction; rotation turns Y.
      Assert.False(configuration.SwapXPosition);
      GD.Settings.MirrorLeftRight = true;
      Assert.True(configuration.SwapXPosition);
      GD.Settings.RotateLiveImage = true;
      Assert.False(configuration.SwapXPosition);
      Assert.Equal(Rotation4.Rotation180, configuration.DefaultImageRotation);
      Assert.True(configuration.InverseRepeatCountLogic);
      GD.Settings.WebViewingSetting.TraversingCameraOppositeXOrientations = true;
      Assert.True(configuration.SwapXPosition);
    }

    [Fact]
    public void CalibrationGridSortsByPositionKeepsTheSelectionAndGivesNoOffsetsToTheEmptyRow()
    {
      using (var form = new Form())
      {
        var grid = new DataGridView { AllowUserToAddRows = false, MultiSelect = false };
        form.Controls.Add(grid);
        var viewer = new TraversingCameraCalibrationPositionViewer(grid);
        form.Show();
        viewer.Import(new List<nqTraversingCameraCalibrationPosition>
        {
          new nqTraversingCameraCalibrationPosition { XPosition = 300, XTraverse_steps = 3000 },
          new nqTraversingCameraCalibrationPosition { XPosition = 100, XTraverse_steps = 1000 },
        });
        viewer.AddRow();
        viewer.AddRow();
        Assert.Equal(3, grid.RowCount);

        // The empty row, the traversing movement's, takes no offsets.
        Assert.True(viewer.SelectedRowIsEmpty);
        viewer.AddOffsets(5, 5);
        Assert.True(viewer.SelectedPosition.IsEmpty);

        grid.Rows[0].Selected = true;
        viewer.Sort();
        Assert.Equal(new[] { 0, 100, 300 }, viewer.BindingList.Select(p => p.XPosition));
        Assert.Equal(300, viewer.SelectedPosition.XPosition);
        viewer.AddOffsets(2, -1);
        Assert.Equal((302, -1), (viewer.SelectedPosition.CorrectedXPosition, viewer.SelectedPosition.YOffset));

        viewer.DeleteEmptyRow();
        Assert.Equal(new[] { 100, 300 }, viewer.Export().Select(p => p.XPosition));
        Assert.Equal(2, grid.RowCount);
      }
    }

    [Fact]
    public void RefusedLicenceGivesTheRollMapNoDistanceTrackAndTheCameraThreadSeesTheInspection()
    {
      Assert.Equal((0, -1), (RollmapTrackBuilder.Instance.NumberOfTracks, RollmapTrackBuilder.Instance.MeasurementTrackId));
      Assert.Empty(RollmapTrackBuilder.Instance.TrackNames);

      Assert.False(CameraSettings.Instance.IsInspectionEnabled);
      GD.Production.InspectionEnabled = true;
      Assert.True(CameraSettings.Instance.IsInspectionEnabled);
    }
  }
}
