/*
 * Connects settings, system-provider, production, traversing-camera and defect-queue events of the
 * main form to lane geometry, camera control, roll-map display and the data-processing thread.
 * Most handlers read or write the shared GD settings and production objects, and act on child
 * windows only when those window fields are non-null. A web-viewing change runs in a fixed order:
 * pause the stripe cameras, apply the mirror, rotation and encoder settings, rebuild the camera
 * AOIs and color correction, mirror the lanes, discard the reference image, then resume. The
 * license handler shows or hides controls and resets lanes, and the thread helpers create, stop
 * and log the data-processing worker.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;

using TubeBase;
using TubeBase.SystemQueues;

using TubeContracts.Structs;
using LANEstruc = TubeBase.LANEstruc;
using TubeContracts.Enums;

using TubeForms;
using TubeHardware;
using TubeLog;
using TubeResources;
using TubeSpeedAlgorithms;

using Production = TubeBase.Production;

using TubeSystem;
using TubeSystem.Threads.DataProcessing;
using DomainObjects.Inspection;
using AuxiliaryFunctions;
using TubeSystem.StateManager.Production;

namespace TubeScan
{
	public partial class TubeScanMain : System.Windows.Forms.Form, nqIHardwareInfo
	{
		/// <summary>
		/// Mirrors the lane layout about pixel 1023 and swaps the outer boundaries, then redraws
		/// the dividers. Lanes holds one entry past the last lane, whose left_pos marks that lane's
		/// right end, so Lanes must have at least NumberOfLanes + 1 entries. Example with two lanes
		/// (left 100 and 500, width 400 each, end entry 900): the new lanes are left 123 and 523,
		/// width 400 each, with the end entry at 923.
		/// </summary>
		void MirrorLanes()
		{
			LANEstruc[] tempLanes = new LANEstruc[GD.Settings.Lanes.Length];

			// Lane order is reversed. A new lane's left edge is 1023 minus the old right edge of
			// its source lane, and that right edge is the left_pos of the next entry.
			for (int i = 0; i < GD.Settings.NumberOfLanes; i++)
			{
				tempLanes[i].left_pos = 1023 - GD.Settings.Lanes[GD.Settings.NumberOfLanes - i].left_pos;
				tempLanes[i].width = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1 - i].width;
				tempLanes[i].enabled = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1 - i].enabled;
			}

			// Set position of the last lane so that its right pos is fixed.
			tempLanes[GD.Settings.NumberOfLanes].left_pos = tempLanes[GD.Settings.NumberOfLanes - 1].left_pos + tempLanes[GD.Settings.NumberOfLanes - 1].width;
			// Replaces the whole array, so any lane fields not copied above return to their
			// default values.
			GD.Settings.Lanes = tempLanes;

			// Boundaries swap sides. With a left boundary of 100 and a right boundary of 900, the
			// new left is 123 and the new right is 923. The temporary keeps the old right value
			// before it is overwritten.
			int tempBoundary = 1023 - GD.Settings.RightLaneBoundary;
			GD.Settings.RightLaneBoundary = 1023 - GD.Settings.LeftLaneBoundary;
			GD.Settings.LeftLaneBoundary = tempBoundary;

			RefreshLaneDividers(true);
		}

		private void GD_Settings_NeedReferenceImageViewRefresh()
		{
			RefreshReferenceImageInTubeScanMain();
		}

		/// <summary>
		/// The workflow counter text is refreshed only when the order net counter window exists.
		/// </summary>
		private void GD_Settings_CountModeChanged()
		{
			UpdateCountersTexts();

			if (orderNetCounterWindow != null)
			{
				SetWorkflowCounterText();
			}
		}

		private void GD_Settings_NumberOfLanesChanged()
		{
			if (dynamicRollMapWindow != null)
			{
				dynamicRollMapWindow.ActiveLanes = GD.Settings.NumberOfLanes;
			}
		}

		private void SystemProvider_GrabNewReferenceImageSequenceEvent()
		{
			GrabNewReferenceImageSequence();
		}

		private void SystemProvider_GrabNewReferenceImageEvent()
		{
			GrabNewReferenceImage();
		}

		private void SystemProvider_DiscardReferenceImageEvent()
		{
			DiscardReferenceImage();
		}

		private void SystemProvider_DiscardReferenceImageSequenceEvent()
		{
			DiscardReferenceImageSequence();
		}

		private void SystemProvider_DeactivateInspectionEvent()
		{
			DeactivateInspection(false, false);
		}

		private void SystemProvider_UpdateSettingsWindowEvent()
		{
			if (settingsWindow != null)
			{
				settingsWindow.ReloadData(false, false);
			}
		}

		private void SystemProvider_DeactivateInspectionAndDisableInspectionButtonEvent()
		{
			DeactivateInspection(false, true);
		}

		/// <summary>
		/// The roll-map enum values are cast straight from the configuration, so the two enum sets
		/// must share numeric values. Live-view bookmark visibility is updated only when the
		/// roll-map window also exists.
		/// </summary>
		private void SystemProvider_ChangeRollMapAppearanceEvent()
		{
			if (dynamicRollMapWindow != null)
			{
				dynamicRollMapWindow.RollDirection = (TubeWpfControls.RollMap.RollDirection)GD.SystemSettings.RollmapConfiguration.RollmapDirection;
				dynamicRollMapWindow.LaneArrangement = (TubeWpfControls.RollMap.LaneArrangement)GD.SystemSettings.RollmapConfiguration.LaneArrangement;
				dynamicRollMapWindow.MinDefectVisualWidth = GD.SystemSettings.RollmapConfiguration.MinimumVisualDefectSize;
				dynamicRollMapWindow.BookmarksVisibility = GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnRollMapScrollbar;

				if (strobeWindowWPF != null)
				{
					strobeWindowWPF.SetBookmarksVisibility(GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnLiveViewScreen, GD.SystemSettings.RollmapConfiguration.HideWebDisplacementIndicator);
				}
			}
		}

		/// <summary>
		/// Pauses the stripe cameras only if they are running. It returns whether a pause happened,
		/// so tf_ResumeSystem can restart only what this call stopped.
		/// </summary>
		private bool tf_PauseSystem()
		{
			bool pauseOccured = GD.Vision != null && GD.Vision.IsSCRunning;

			if (pauseOccured)
			{
				tf_uEyeRequestPause();
			}

			return pauseOccured;
		}

		/// <summary>
		/// The master camera I/O is refreshed on every call, but acquisition restarts only when
		/// resumeAcquisition is true.
		/// </summary>
		private void tf_ResumeSystem(bool resumeAcquisition)
		{
			GD.Vision.MasterCamera.I2C.RefreshIO(true);

			if (resumeAcquisition)
			{
				tf_uEyeRequestResume();
			}
		}

		private void tf_uEyeRequestResume()
		{
			if (GD.Vision != null)
			{
				GD.Vision.ChangeStripeCameraStateSync(uEyeThreadClass.State.Running, false);
			}
		}

		private void tf_uEyeRequestPause()
		{
			if (GD.Vision != null)
			{
				GD.Vision.ChangeStripeCameraStateSync(uEyeThreadClass.State.Paused, false);
			}
		}

		/// <summary>
		/// Rebuilds the stripe AOIs from the current mirror, sensor, stripe and offset settings.
		/// The production count of lines to skip is then recalculated because it depends on those
		/// AOIs.
		/// </summary>
		private void tf_uEyeInitStripeAOI()
		{
			if (GD.Vision != null)
			{
				GD.Vision.InitStripeAOIs(GD.Settings.MirrorLeftRight,
					GD.Settings.MirrorUpDown,
					GD.Settings.CameraSensorHeightOfStripeCameras,
					GD.Settings.StripeWidthPerCamera,
					GD.Settings.CameraStripeHeight_lines,
					GD.Settings.ScanModeInspectionSetting.GlobalStripeOffset,
					GD.Settings.StripeOffsets);
				GD.Production.UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();
			}
		}

		private void tf_uEyeSetLeftRightMirrorForStripeCameras()
		{
			if (GD.Vision != null)
			{
				GD.Vision.SetLeftRightMirrorForStripeCameras(GD.Settings.MirrorLeftRight);
			}
		}

		/// <summary>
		/// After the up/down mirror changes, the lines-to-skip count is recalculated for the same
		/// reason as after an AOI rebuild.
		/// </summary>
		private void tf_uEyeSetUpDownMirrorForStripeCameras()
		{
			if (GD.Vision != null)
			{
				GD.Vision.SetUpDownMirrorForStripeCameras(GD.Settings.MirrorUpDown);
				GD.Production.UpdateNumberOfLinesToSkipFromTopDuringCopyStripe();
			}
		}

		/// <summary>
		/// The color correction receives both mirror flags, so it is called after the mirror
		/// settings have been applied.
		/// </summary>
		private void tf_uEyeCalculateColorCorr()
		{
			if (GD.Vision != null)
			{
				GD.Vision.CalculateColorCorrForStripeCameras(GD.Production.UseWhiteBalanceShadowBuffer,
					GD.Memory.WhiteBalanceBuffer,
					GD.Memory.WhiteBalanceShadowBuffer,
					GD.Settings.WhiteBalBlueAverage,
					GD.Settings.WhiteBalGreenAverage,
					GD.Settings.WhiteBalRedAverage,
					GD.Settings.MirrorUpDown,
					GD.Settings.MirrorLeftRight,
					GD.Settings.ScanModeInspectionSetting.BackingBarIsAngled,
					GD.Settings.GenerateDebugImages);
			}
		}

		/// <summary>
		/// Mirrors tf_PauseSystem for the traversing camera. It returns true only when the camera
		/// was running and has now been paused.
		/// </summary>
		private bool PauseTraversingCamera()
		{
			bool pauseOccured = GD.Vision != null && GD.Vision.IsTCRunning;

			if (pauseOccured)
			{
				if (GD.Vision != null)
				{
					GD.Vision.ChangeTraversingCameraStateSync(uEyeThreadClass.State.Paused);
				}
			}

			return pauseOccured;
		}

		/// <summary>
		/// Applies the traversing camera's own mirror flags. It puts the camera back into Running
		/// only if PauseTraversingCamera paused it.
		/// </summary>
		private void UpdateWebViewingSettingsForTraversingCamera()
		{
			bool traversingCameraPausedTemporarelyForChange = PauseTraversingCamera();

			if (GD.Vision == null || GD.Vision.TraversingCamera == null)
			{
				return;
			}

			GD.Vision.SetLeftRightMirrorForTraversingCameras(GD.Settings.WebViewingSetting.TraversingCameraMirrorLeftRight);
			GD.Vision.SetUpDownMirrorForTraversingCameras(GD.Settings.WebViewingSetting.TraversingCameraMirrorUpDown);

			if (traversingCameraPausedTemporarelyForChange)
			{
				GD.Vision.ChangeTraversingCameraStateSync(uEyeThreadClass.State.Running);
			}
		}

		/// <summary>
		/// Order matters here. Rotation is compared before the setting is overwritten, inspection
		/// is deactivated before the camera geometry changes, and the stripe cameras stay paused
		/// until all updates and the reference discard are done.
		/// </summary>
		private void Update_WebViewingSettings(nqWebViewingSetting webViewingSetting, bool leftRightMirrorIsChanged)
		{
			bool changeOccured = tf_PauseSystem();
			// Must run before GD.Settings.RotateLiveImage is assigned below, or the change would
			// never be seen.
			bool rotationIsChanged = GD.Settings.RotateLiveImage != webViewingSetting.RotateLiveImage;

			GD.SystemProvider.RaiseDeactivateInspectionEvent(false);

			GD.Settings.MirrorLeftRight = webViewingSetting.MirrorLeftRight;
			GD.Settings.MirrorUpDown = webViewingSetting.MirrorUpDown;
			GD.Settings.RotateLiveImage = webViewingSetting.RotateLiveImage;
			GD.Settings.InvertEncoderDirection = webViewingSetting.InvertEncoderDirection;

			// No re-drawing of reference image is necessary after this call, because only AOI of camera image is set
			tf_uEyeInitStripeAOI();
			// Mirror flags are applied after the AOI rebuild and before the color correction,
			// which reads the same settings.
			tf_uEyeSetLeftRightMirrorForStripeCameras();
			tf_uEyeSetUpDownMirrorForStripeCameras();
			tf_uEyeCalculateColorCorr();

			// in this function the update of the MC gets not sended so it must be sended
			GD.Vision.MasterCamera.I2C.SelectEncoderDirection(GD.Settings.InvertEncoderDirection);

			// Lane positions are in image pixels, so a left/right mirror flip also mirrors the
			// lanes and clears the zone data.
			if (leftRightMirrorIsChanged)
			{
				settingsWindow_EventChangeLeftRightMirrorMode();

				// The initialization of the shuffle factor in the FPGA is also dependent on the mirroring.
				GD.Settings.RefreshCameraSequence();
			}

			if (rotationIsChanged)
			{
				GD.SystemProvider.RaiseStripeCameraImageRotationChangedEvent();
			}
			// The reference image is discarded on every call, whether or not anything changed,
			// because it was captured with the old geometry.
			GD.SystemProvider.RaiseDiscardReferenceImageEvent();

			// Resumes the stripe cameras only if tf_PauseSystem paused them at the start.
			tf_ResumeSystem(changeOccured);
			UpdateWebViewingSettingsForTraversingCamera();
		}

		/// <summary>
		/// The traversing camera window re-imports its calibration settings after the update, so it
		/// sees the new mirror flags.
		/// </summary>
		private void SystemProvider_ChangeWebViewingSetting(nqWebViewingSetting webViewingSetting, bool leftRightMirrorIsChanged)
		{
			Update_WebViewingSettings(webViewingSetting, leftRightMirrorIsChanged);

			if (traversingCameraControlWindow != null)
			{
				traversingCameraControlWindow.ImportCalibrationSettings();
			}
		}

		/// <summary>
		/// License events can arrive on another thread, so the handler re-runs itself on the UI
		/// thread through Invoke and returns.
		/// </summary>
		private void SystemProvider_LicenseInterfaceInstalledEvent()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(() => SystemProvider_LicenseInterfaceInstalledEvent()));
				return;
			}

			if (tsProductionLicense.LicenseFeatureWebMonitoring)
			{
				lblRepeatLength.Visible = true;
				butSetRepeatLength.Visible = true;

				label_TotalRepeats.Visible = true;
				button_TotalRepeats.Visible = true;

				button_SyncCorrection.Visible = false;

				butLiveView.Visible = true;
				butReference.Visible = true;

				button_VisualSettings.Visible = true;
				button_InspectionSettings.Visible = true;
				// The traversing camera button also appears when a traversing camera GUI
				// simulation is started, even if no such camera is expected.
				button_TraversingCamera.Visible = GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation;
			}

			if (tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor)
			{
				lblControl.Left = 600;
			}

			// Without the placement and defect queue feature, the defect signal control is forced
			// on, the rewinder control off, and the camera-to-defect distance is set to 1000.
			if (!tsProductionLicense.LicenseFeaturePlacementQueueAndDefectQueueWindow)
			{
				GD.Settings.UseDefectSignalControl = true;
				GD.Settings.UseRewinderControl = false;
				GD.Settings.CameraToDefect_mm = 1000;
			}

			if (tsProductionLicense.LicenseFeatureJobManagement)
			{
				lblControl.Left = 600;
				button_Jobs.Visible = true;
			}

			// Runs after the jobs block. If the jobs button is hidden, the reports button moves
			// into its slot, and lblControl follows the reports button, overriding the 600 set
			// earlier.
			if (tsProductionLicense.LicenseFeatureReportManagement)
			{
				if (!button_Jobs.Visible)
				{
					button_Reports.Left = button_Jobs.Left;
				}
				button_Reports.Visible = true;
				lblControl.Left = button_Reports.Left;
			}

			if (tsProductionLicense.IsDynamicRollmapEnabled)
			{
				button_DynamicRollMapWindow.Visible = false;
			}

			label_WorkflowLabels.Visible = button_WorkflowLabels.Visible = tsProductionLicense.IsQLinkPress;

			// With coarse or fine inspection licensed, the lane controls are shown. Otherwise the
			// web becomes one lane spanning 0 to 1023.
			if (tsProductionLicense.LicenseFeatureCoarseInspection || tsProductionLicense.LicenseFeatureFineInspectionAndMaskEditor)
			{
				lblImagesPerLane.Visible = true;
				butImagesPerLane.Visible = true;
				lblSetNoOfLanes.Visible = true;
				butSetNoOfLanes.Visible = true;

				lblDefectsInQueue.Visible = true;

				button_Inspection.Visible = true;

				label_DefectiveRepeats.Visible = true;
				button_DefectiveRepeats.Visible = true;

				panel_LaneButtons.Visible = true;
				panel_LaneButtonsExtended.Visible = true;

				RefreshLaneDividers(true);
			}
			else
			{
				GD.Settings.NumberOfLanes = 1;

				GD.Settings.LeftLaneBoundary = 0;
				GD.Settings.RightLaneBoundary = 1023;

				// The fixed count of 20 assumes Lanes, defectCountButtons and
				// workflowNetCountButtons each hold at least 20 entries.
				for (int i = 0; i < 20; i++)
				{
					GD.Settings.Lanes[i].enabled = false;
					defectCountButtons[i].Image = Properties.Resources.button_50x30red;
					defectCountButtons[i].Text = "0";
				}

				if (tsProductionLicense.IsQLinkPress)
				{
					for (int i = 0; i < 20; i++)
					{
						workflowNetCountButtons[i].Visible = false;
					}
				}

				// Show custom Lane 1 - Labels (Extra labels for the edges of the web in single lane mode).
				InitLaneDividers();

				// Hide lane 1 defect button (when number of lanes is set back to 1).
				defectCountButtons[0].Visible = false;
			}

			// The production state machine is told to re-evaluate once the QLink feature is known.
			if (tsProductionLicense.LicenseFeatureQLink)
			{
				button_Workflow.Visible = true;
				GD.Production.State.ChangeState();
			}

			// Each settings window is shown and then closed or hidden straight away, so its show
			// path runs once and it ends up hidden.
			settingsWindow.Show();
			settingsWindow.ExternalClose();

			inspectionSettingsWindow.Show();
			inspectionSettingsWindow.Hide();
		}

		/// <summary>
		/// Marshals onto the UI thread in the same way as the license handler before touching
		/// labels.
		/// </summary>
		private void SystemProvider_UpdateInfosEvent()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(() => SystemProvider_UpdateInfosEvent()));
				return;
			}

			UpdateInfos();
		}

		private void TraversingCamera_CylinderSettingsChangedEvent()
		{
			if (InvokeRequired)
			{
				Invoke(new Action(() => TraversingCamera_CylinderSettingsChangedEvent()));
				return;
			}

			UpdateRepeatInfo();
		}

		/// <summary>
		/// Sends the stored distance between traversing-camera images in encoder pulses, together
		/// with the stored resolution mode. The debug variant below sends a caller-supplied pulse
		/// count with the same mode.
		/// </summary>
		private void TraversingCamera_SendDistanceBetweenImages(ResetTriggerOffsetControl resetTriggerOffsetControl)
		{
			mEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses(GD.Settings.TraversingCamera_DistanceBetweenImages_EncoderImpulses, GD.Settings.TraversingCamera_IsHardwareFullResolutionMode, resetTriggerOffsetControl);
		}

		private void TraversingCamera_DebugSendDistanceBetweenImages(int pulses, ResetTriggerOffsetControl resetTriggerOffsetControl)
		{
			mEyeThreadClassObject.SendDistanceBetweenImages_FullEncoderPulses(pulses, GD.Settings.TraversingCamera_IsHardwareFullResolutionMode, resetTriggerOffsetControl);
		}

		private void TraversingCamera_SetTriggerOffsetInMm(double aTriggerOffset_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm, double aCorrectionFactor)
		{
			mEyeThreadClassObject.SetTriggerOffset_mm(aTriggerOffset_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm, aCorrectionFactor);
		}

		private void TraversingCamera_ChangeTriggerOffsetInMm(double aDelta_mm, double aDistanceBetweenImages_mm, bool aIsHardwareFullResolutionMode, double aEncoderResolution_mm)
		{
			mEyeThreadClassObject.ChangeTriggerOffset_mm(aDelta_mm, aDistanceBetweenImages_mm, aIsHardwareFullResolutionMode, aEncoderResolution_mm);
		}

		/// <summary>
		/// Mirroring the lanes makes the existing zones and the temporary pixel map invalid, so
		/// both are cleared.
		/// </summary>
		private void settingsWindow_EventChangeLeftRightMirrorMode()
		{
			MirrorLanes();
			ClearAllZoneData();
		}

		/// <summary>
		/// The lanes are mirrored on every rotation change. Measurement zones are rebuilt only when
		/// a reference image exists, because without one the method returns after mirroring.
		/// </summary>
		private void SystemProvider_StripeCameraImageRotationChanged()
		{
			_inv_WPFRotateLiveImage();

			// Storing showNewReference is needed to fix
			// incorrect measurement window redrawing issue in case of rotation mode turn-on/turn-off
			// measurementsWindow.ReInit() method will redraw measurements data according to "showNewReference" flag
			showNewReference = GD.Production.ReferenceImagePresent;

			MirrorLanes();

			if (!showNewReference)
			{
				return;
			}

			ClearAllZoneData();

			// The measurement settings are rotated before the distance-monitoring zones are
			// recreated from them.
			GD.Settings.mMeasurementSettings.Rotate();

			CreateDistanceMonitoringZones();
			RefreshMeasurementData();
			RunCompleteAutoMatrixDetection();
		}

		/// <summary>
		/// Passing null for all three zone sets clears the zones held in the settings. The
		/// temporary pixel map in zone processing is cleared as well.
		/// </summary>
		private void ClearAllZoneData()
		{
			GD.Settings.SetZones(null, null, null);
			GD.Production.ZoneProcessing.ClearPixelMapTemporary();
		}

		/// <summary>
		/// Does nothing when distance monitoring is disabled. Otherwise it builds zones for the
		/// current rotation and hides defects in the measurement results window.
		/// </summary>
		private void CreateDistanceMonitoringZones()
		{
			if (!distanceMonitoring.Enabled)
			{
				return;
			}

			distanceMonitoring.CreateZones(GD.Settings.mMeasurementSettings, GD.Settings.RotateLiveImage);
			measurementResultsWindow.HideDefects = true;
		}

		private void settingsWindow_EventTerminateSystemThreads()
		{
			TerminateSystemThreads();
		}

		/// <summary>
		/// Compares the raw integer value of keyData, so the modifier keys must match exactly. Any
		/// value not listed is ignored.
		/// </summary>
		private void CheckKey(Keys keyData)
		{
			switch ((int)keyData)
			{
				case 196676:
					OpenSettingsAndShowTab(nqSettingsWindow.PreSelectableTab.Inspection, "D");
					break;
				case 196692:
					OpenSettingsAndShowTab(nqSettingsWindow.PreSelectableTab.TraversingCamera, "T");
					break;
				case 196675:
					OpenSettingsAndShowTab(nqSettingsWindow.PreSelectableTab.Vision, "C");
					break;
				case 196690:
					ResetCameraThread();
					DebugOutput.tbxBestMatch.AppendText(string.Format("Pressed CTRL+SHIFT+R\r\n"));
					break;
				case 196673:
					DebugOutput.tbxBestMatch.AppendText(string.Format("Pressed CTRL+SHIFT+A\r\n"));
					GD.Debug.RaiseEmergencySaveImagesEvent(1);
					break;
				case 196679:
					DebugOutput.tbxBestMatch.AppendText(string.Format("Pressed CTRL+SHIFT+G\r\n"));
					GD.Debug.RaiseEmergencyGenerateDefectsEvent(1);
					break;
				case 196691:
					DebugOutput.tbxBestMatch.AppendText(string.Format("Pressed CTRL+SHIFT+S\r\n"));
					GD.Debug.RaiseEmergencySaveImagesEvent(10);
					break;
				case 196677:
					// Toggles mUpdateDefectImage on each press and logs the shortcut.
					mUpdateDefectImage = !mUpdateDefectImage;
					DebugOutput.tbxBestMatch.AppendText(string.Format("Pressed CTRL+SHIFT+E\r\n"));
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// The requested tab is selected only when the settings window is hidden. An already open
		/// window keeps its current tab, but the press is still logged.
		/// </summary>
		private void OpenSettingsAndShowTab(nqSettingsWindow.PreSelectableTab tab, string controlCharacter)
		{
			if (!settingsWindow.Visible)
			{
				settingsWindow.SelectTab(tab);
				settingsWindow.Show();
			}

			DebugOutput.BringToFront();
			DebugOutput.tbxBestMatch.AppendText(string.Format("Pressed CTRL+SHIFT+{0}\r\n", controlCharacter));
		}

		/// <summary>
		/// Queues the selected defect position as a task on the concurrent task list instead of
		/// handling it on the event thread.
		/// </summary>
		private void DefectQueueWindow_EvtPositionSelected(long aValue, long aDatalinePrev, int aRegXPrev, long aDataline, int aRegX, int aRegY, double aRegQuality, int aRepeatID, bool isSkippable)
		{
			SequentialTasks.ConcurrentTasks.Add(
				new SpecialFromDefectQueueTask()
				{
					RegX = aRegX,
					RegY = aRegY,
					RegQuality = aRegQuality,
					DataLine = aDataline,
					RegXPrev = aRegXPrev,
					DataLinePrev = aDatalinePrev,
					RepeatID = aRepeatID,
					IsSkippable = isSkippable
				}
			);
		}

		/// <summary>
		/// The live view is reset before the defect and rewinder queues are cleared and I2C is
		/// informed.
		/// </summary>
		private void defectQueue_ClearDefectAndRewinderControlQueuesEvent(object sender, EventArgs e)
		{
			strobeWindowWPF.ResetLiveView();
			ClearDefectAndRewinderControlQueuesAndInformI2C();
		}

		/// <summary>
		/// EnsureMaxDistance runs with the current camera position before the new entry is
		/// enqueued. The entry's value holds the position index.
		/// </summary>
		private void defectQueue_EvtErrorDetected(long aCurrentCameraPosition, long aPosIndex, long dataLinePrev, int RegXPrev, long dataLine, int RegX, int RegY, double RegQuality, int repeatID, bool isSkippable)
		{
			GD.Production.qErrorQueue.EnsureMaxDistance(aCurrentCameraPosition);

			nqErrorEntry item = new nqErrorEntry
			{
				datalinePrev = dataLinePrev,
				RegXPrev = RegXPrev,
				dataline = dataLine,
				RegX = RegX,
				RegY = RegY,
				RegQuality = RegQuality,
				RepeatID = repeatID,
				IsSkippable = isSkippable,
				value = aPosIndex
			};
			GD.Production.qErrorQueue.Enqueue(ref item);
		}

		private void Production_CurrentlyLoadedJobNameChangedEvent(string jobName)
		{
			// A null job name shows the no-job text instead.
			label_CurrentlyLoadedJobName.Text = (jobName != null) ? jobName : UserMessages.NO_JOB;
		}

		/// <summary>
		/// When called off the WPF dispatcher thread, it re-posts itself asynchronously and reads
		/// ReplaceLiveViewByReferenceImage only when that posted call runs.
		/// </summary>
		private void Production_ReplaceLiveViewByReferenceImageChanged()
		{
			if (strobeWindowWPF != null)
			{
				if (strobeWindowWPF.Dispatcher.CheckAccess())
				{
					if (GD.Production.ReplaceLiveViewByReferenceImage)
					{
						strobeWindowWPF.ShowReferenceImageAsLiveImage();
					}
					else
					{
						strobeWindowWPF.HideReferenceImageOnLiveImage();
					}
				}
				else
				{
					strobeWindowWPF.Dispatcher.BeginInvoke(new Action(() => Production_ReplaceLiveViewByReferenceImageChanged()));
				}
			}
		}

		private void Production_EvtSetSkipStripe(int[] aNumberOfStripes)
		{
			mEyeThreadClassObject.SetSkipStripes(aNumberOfStripes);
		}

		private void Production_EvtSetSimulationXOffset(int aSimulationXOffset)
		{
			mEyeThreadClassObject.SetSimulationXOffset(aSimulationXOffset);
		}

		private void Production_EvtSetMissedTriggerAsEmergencyError(int aNumberOfMissedTriggerAsEmergencyError)
		{
			mEyeThreadClassObject.SetMissedTriggerAsEmergencyError(aNumberOfMissedTriggerAsEmergencyError);
		}

		/// <summary>
		/// Keeps the average-value marker at index 1 of the roll-map markers. Its distance is
		/// CurrentCameraToTarget_lines divided by the new average, so 6000 / 1500 gives 4. A zero
		/// average gives an infinite or NaN distance, because the division is floating-point.
		/// </summary>
		private void Production_EvtAverageValue(double aOldValue, double aNewValue)
		{
			if (dynamicRollMapWindow != null)
			{
				TubeWpfControls.RollMap.nqRollMapMarker avgMarker = new TubeWpfControls.RollMap.nqRollMapMarker() {
					Distance = GD.Settings.CurrentCameraToTarget_lines / aNewValue,
					Color = (System.Windows.Media.Color) System.Windows.Media.ColorConverter.ConvertFromString("#203040E0"),
					Width = 6.0
				};

				// With fewer than two markers the new marker is appended, so if the list is empty
				// it lands at index 0 instead of 1.
				if (dynamicRollMapWindow.Markers.Count > 1)
				{
					dynamicRollMapWindow.Markers[1] = avgMarker;
				}
				else
				{
					dynamicRollMapWindow.Markers.Add(avgMarker);
				}
			}
		}

		/// <summary>
		/// The registration quality is stored and a reference bookmark is added only when a
		/// reference image is present. Removing the reference does nothing here.
		/// </summary>
		private void Production_ReferenceImageChanged(bool referenceImagePresent, ulong repeatNumber, double registrationQuality)
		{
			if (referenceImagePresent)
			{
				GD.Production.CurrentFineRegistrationPrecisionReference = registrationQuality;

				if (IsDynamicRollMap)
				{
					DefectsDataInstance.Bookmarks.AddNewReferenceBookmark(repeatNumber);
				}
			}
		}

		private void Production_InspectionHasRunOnLastRepeatChanged(bool inspectionHasRunOnLastRepeat, ulong repeatNumber)
		{
			if (IsDynamicRollMap)
			{
				if (inspectionHasRunOnLastRepeat)
				{
					DefectsDataInstance.Bookmarks.AddNewInspectionOnBookmark(repeatNumber);
				}
				else
				{
					DefectsDataInstance.Bookmarks.AddNewInspectionOffBookmark(repeatNumber);
				}
			}
		}

		/// <summary>
		/// True only when the speed strobe option is monitored and no traversing camera is
		/// expected.
		/// </summary>
		private bool ReallyMonitorSpeedStrobeOption
		{
			get { return (monitorSpeedStrobeOption && !GD.SystemSettings.TraversingCameraExpected); }
		}

		/// <summary>
		/// Clears the interval ticks and the below-threshold and above-threshold counters, so speed
		/// strobe statistics start fresh.
		/// </summary>
		private void ResetSpeedStrobeStatistic()
		{
			accumulatedSpeedMesurementIntervalInTicks = 0;
			lastLongSpeedMesurementSnapshotTicks = 0;

			measurementsBelowSpeedStrobeThreshold = 0;
			measurementsAboveSpeedStrobeThreshold = 0;
		}

		/// <summary>
		/// isInShowShowSpeedStrobeRequired is true while inspection is deactivated and the message
		/// box is shown, and it is cleared afterwards.
		/// </summary>
		private void ShowSpeedStrobeRequired()
		{
			isInShowShowSpeedStrobeRequired = true;
			DeactivateInspection(false, false);
			nqMessageBox.Show("Licensing of Speed Strobe option is required!", nqMessageBox.nqMessageBoxButtons.Ok);
			isInShowShowSpeedStrobeRequired = false;
		}

		private void UpdateInfos()
		{
			ShowCameraStatusTextAndSetbutLiveViewEnabledProperty();
			settingsWindow.UpdateInfos();
		}

		private void ShowCameraStatusTextAndSetbutLiveViewEnabledProperty()
		{
			lblCameraStatus.Text = GD.Production.CameraInitializedOK ? UserMessages.CAMERA_READY : UserMessages.CAMERA_NOT_INITIALIZED_SHORT;

			if (GD.Production.CameraInitializedOK)
			{
				butLiveView.Enabled = true;
			}
			else
			{
				butLiveView.Enabled = false;
			}
		}

		/// <summary>
		/// Toggles the average image window. The button caption always states the action the next
		/// click will take.
		/// </summary>
		private void settingsWindow_EventLiveAverageImage()
		{
			if (!ShowLiveAverageImage)
			{
				liveAverageWindowWPF.Show();
				ShowLiveAverageImage = true;

				settingsWindow.butLiveAverageImage.Text = "Hide Average Image";
			}
			else
			{
				liveAverageWindowWPF.Hide();
				ShowLiveAverageImage = false;
				settingsWindow.butLiveAverageImage.Text = "Show Average Image";
			}
		}

		private void settingsWindow_EventCatchLiveAverageImage()
		{
			bCatchNextLiveAverageImage = true;
		}

		private void Update_nqAlgorithms_NumberOfFeeds()
		{
			nqAlgorithms.NumberOfFeeds = GD.Settings.NumberOfParallelFeedsInAlgorithms;
		}

		/// <summary>
		/// Length display takes precedence over label counting, and repeat counting is the
		/// fallback. Each mode also selects either the good-counter or the defective-counter
		/// caption.
		/// </summary>
		private void UpdateCountersTexts()
		{
			if (GD.Settings.ShowLengthInsteadOfRepeatCount)
			{
				label_TotalRepeats.Text = UserMessages.TOTAL_LENGTH;
				label_DefectiveRepeats.Text = GD.Settings.ShowGoodCounterInsteadOfDefectiveCounter ? UserMessages.GOOD_LENGTH : UserMessages.DEFECTIVE_LENGTH;
				label_WorkflowLabels.Text = UserMessages.NET_LENGTH;
			}
			else if (GD.Settings.UseLabelCountInsteadOfRepeatCount)
			{
				label_TotalRepeats.Text = UserMessages.TOTAL_LABELS;
				label_DefectiveRepeats.Text = GD.Settings.ShowGoodCounterInsteadOfDefectiveCounter ? UserMessages.GOOD_LABELS : UserMessages.DEFECTIVE_LABELS;
				label_WorkflowLabels.Text = UserMessages.NET_LABELS;
			}
			else
			{
				label_TotalRepeats.Text = UserMessages.TOTAL_REPEATS;
				label_DefectiveRepeats.Text = GD.Settings.ShowGoodCounterInsteadOfDefectiveCounter ? UserMessages.GOOD_REPEATS : UserMessages.DEFECTIVE_REPEATS;
				label_WorkflowLabels.Text = UserMessages.NET_RAPPORTS;
			}
		}

		/// <summary>
		/// ShouldShutdownSystem is the inverse of GotoOSOnExit and is set before Close.
		/// </summary>
		private void exitWindow_EventExitProgram()
		{
			if (!GD.Production.GotoOSOnExit)
			{
				ShouldShutdownSystem = true;
			}
			else
			{
				ShouldShutdownSystem = false;
			}

			Close();
		}

		/// <summary>
		/// Throws if a worker already exists, so StopDataProcessingThread must run before a
		/// restart. After starting the thread, it blocks the calling thread for one second.
		/// </summary>
		private void CreateAndStartDataProcessingThread()
		{
			if (dataProcessingThread != null)
			{
				throw new InvalidOperationException("Data processing thread already running (dataProcessingThread != null).");
			}

			StopDataProcessingThread();

			dataProcessingClassObject = new nqDataProcessingClass(this);

			dataProcessingThread = nqDataProcessingThreadFactory.Instance.CreateThread(dataProcessingClassObject.DataProcessingThread);

			nqLog.LogInfo("New data processing thread with sequency ID {0} is created.", dataProcessingThread.uniqueSequencyID);
			dataProcessingThread.Start();
			Thread.Sleep(1000);
		}

		/// <summary>
		/// Inspection is deactivated before the worker is stopped. The worker is first asked to
		/// finish and then given 5000 ms. A true result from TerminateThread is logged as an abort,
		/// and false as a normal end.
		/// </summary>
		private void StopDataProcessingThread()
		{
			if (dataProcessingThread != null)
			{
				DeactivateInspection(false, true);

				int dataProcessingThreadSequencyID = dataProcessingThread.uniqueSequencyID;

				if (tsThreadWatchDog.IsDataProcessingThreadRunning)
				{
					// This should force the thread to stop operation
					nqLog.LogInfo("Try to set finished state for data processing with sequency ID {0} to Stopped.", dataProcessingThreadSequencyID);
					dataProcessingClassObject.FinishDataProcessing();
					nqLog.LogInfo("Finished state is set for data processing with sequency ID {0} to Stopped.", dataProcessingThreadSequencyID);

					if (nqBaseThread.TerminateThread(ref dataProcessingThread, 5000))
					{
						nqLog.LogError("Data processing thread with sequency ID {0} is aborted after {1} milliseconds.", dataProcessingThreadSequencyID, 5000);
					}
					else
					{
						nqLog.LogInfo("Data processing thread with sequency ID {0} is terminated normally.", dataProcessingThreadSequencyID);
					}
				}
				else
				{
					nqLog.LogWarning("Data processing thread with sequency ID {0} is already unexpected terminated.", dataProcessingThreadSequencyID);
				}

				// The field is cleared in every branch, so a later
				// CreateAndStartDataProcessingThread does not throw.
				dataProcessingThread = null;
			}
		}

		/// <summary>
		/// Disposes the roll-map processing object through the reference overload, which receives
		/// the field itself.
		/// </summary>
		private void StopDynamicRollMapProcessingThread()
		{
			if (dynamicRollMapProcessingClassObject != null)
			{
				AuxiliaryFunctions.Termination.SafeDispose(ref dynamicRollMapProcessingClassObject);
			}
		}
	}
}
