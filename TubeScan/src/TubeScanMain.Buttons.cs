/*
 * Handles the main form's mouse, button and timer events: dragging the left and right lane
 * boundaries, single lane dividers or the whole lane group, opening the tool windows, and starting
 * or stopping the separate workflow editor process. Lane drags share the mouseDown flag and the
 * mouseDownPositionX offset. A MouseDown handler records the offset and deactivates inspection.
 * MouseMove handlers clamp the new position and write it straight into GD.Settings. Every MouseUp
 * ends in HandleLaneControlsMouseUpEvent, which reruns matrix detection when the lanes changed.
 * Tool windows are held in fields that their FormClosed handlers set back to null, and the
 * explicit nqIHardwareInfo members forward to mEyeThreadClassObject.
 */
using System;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.Win32;
using ImageUI;
using TubeBase;
using TubeContracts;
using TubeControls;
using TubeForms;
using TubeHardware;
using TubeRecorder;
using TubeLog;
using TubeSpeedBaseAlgorithms;
using TubeWpfControls;
using AuxiliaryFunctions;


namespace TubeScan
{
	public partial class TubeScanMain : Form, nqIHardwareInfo
	{
		#region methods used to check if mouse position crossed any of lane boundaries
		/// <summary>
		/// Ends a drag of the reference image. The picture box's new vertical position, divided by
		/// the window height scale, becomes CameraRepeatY. With a rotated live image it is measured
		/// from the image bottom minus the repeat zone height; otherwise it is the negated top
		/// offset, e.g. Top = -150 at scale 1.5 gives 100.
		/// </summary>
		void pictureBox_ReferenceImageOverlay_MouseUp(object sender, MouseEventArgs e)
		{
			mouseDown = false;
			// mouseDown is cleared first, so later moves are ignored even when no reference image
			// exists and nothing else is done.
			if (!GD.Production.ReferenceImagePresent)
				return;
			if (GD.Settings.RotateLiveImage)
				GD.Production.CameraRepeatY = (int)((pictureBox_ReferenceImage.Bottom - panel_RepeatZone.Height) / GD.Settings.UserControlWindowScaleHeight);
			else
				GD.Production.CameraRepeatY = (int)(-pictureBox_ReferenceImage.Top / GD.Settings.UserControlWindowScaleHeight);

			RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged();

			if (traversingCameraControlWindow != null)
			{
				traversingCameraControlWindow.ForceSequenceImageUpdate();
			}
			nqShapeManager1.ShapesSetVisibleState(true);

			// With the machine stopped or vision not running, the reference image is redrawn now.
			// Otherwise only showNewReference is set, for pickup elsewhere.
			if (GD.Production.MachineStopped || !GD.Vision.IsSCRunning)
			{
				butLiveView.Enabled = false;
				RefreshReferenceImageInTubeScanMain();
				ShowCameraStatusTextAndSetbutLiveViewEnabledProperty();
			}
			else
				showNewReference = GD.Production.ReferenceImagePresent;

			pictureBox_ReferenceImageOverlay.Refresh();
		}

		/// <summary>
		/// Stores the offset between the cursor and the left boundary, so MouseMove can rebuild the
		/// boundary as cursor minus offset. Inspection is deactivated and refreshTimer runs for the
		/// length of the drag.
		/// </summary>
		void butLeftLaneBoundary_MouseDown(object sender, MouseEventArgs e)
		{
			mouseDown = true;
			mouseDownPositionX = MousePosition.X - GD.Settings.LeftLaneBoundary;
			butRightLaneBoundary.BringToFront();
			butLeftLaneBoundary.BringToFront();
			DeactivateInspection(false, false);
			refreshTimer.Start();
		}
		void butLeftLaneBoundary_MouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseDown)
				return;

			// The left boundary is clamped between 0 and a maximum that keeps it 44 below the
			// first divider and leaves 44 per lane before the right boundary. Example: divider at
			// 300, right boundary 900 and 4 lanes give min(256, 724) = 256.
			int minValue = GD.Settings.Lanes[1].left_pos;
			int value = MousePosition.X - mouseDownPositionX;
			int maxValue = Math.Min(minValue - 44, GD.Settings.RightLaneBoundary - GD.Settings.NumberOfLanes * 44);
			int limitedValue = AuxMath.LimitValue(value, 0, maxValue);
			GD.Settings.LeftLaneBoundary = limitedValue;

			// Lane 0 starts at the left boundary, so its left_pos follows it.
			GD.Settings.Lanes[0].left_pos = GD.Settings.LeftLaneBoundary;
			// In move mode, toggled by a double click, the dividers are laid out again from the
			// new boundaries instead of only being redrawn.
			if (ReInitLaneDividersMoveMode)
			{
				InitLaneDividers();
			}
			else
			{
				RefreshLaneDividers(false);
			}
		}
		void butLeftLaneBoundary_MouseUp(object sender, MouseEventArgs e)
		{
			HandleLaneControlsMouseUpEvent();
			return;
		}
		/// <summary>
		/// Detaches all MouseUp handlers of the lane controls; paired with AddLaneChangedEvents
		/// around the work in HandleLaneControlsMouseUpEvent.
		/// </summary>
		private void RemoveLaneChangedEvents()
		{
			butLeftLaneBoundary.MouseUp -= new MouseEventHandler(butLeftLaneBoundary_MouseUp);
			butRightLaneBoundary.MouseUp -= new MouseEventHandler(butRightLaneBoundary_MouseUp);
			panel_LaneButtonsExtended.MouseUp -= new MouseEventHandler(panel_LaneButtons_MouseUp);
			panel_LaneButtons.MouseUp -= new MouseEventHandler(panel_LaneButtons_MouseUp);

			for (int i = 0; i < laneButtons.Length; i++)
			{
				laneButtons[i].MouseUp -= new MouseEventHandler(LaneButton_MouseUp);
			}
		}
		private void LaneControlsSetEnabledState(bool enabled)
		{
			butLeftLaneBoundary.Enabled = enabled;
			butRightLaneBoundary.Enabled = enabled;
			panel_LaneButtonsExtended.Enabled = enabled;
			panel_LaneButtons.Enabled = enabled;

			for (int i = 0; i < laneButtons.Length; i++)
			{
				laneButtons[i].Enabled = enabled;
			}
		}
		private void AddLaneChangedEvents()
		{
			butLeftLaneBoundary.MouseUp += new MouseEventHandler(butLeftLaneBoundary_MouseUp);
			butRightLaneBoundary.MouseUp += new MouseEventHandler(butRightLaneBoundary_MouseUp);
			panel_LaneButtonsExtended.MouseUp += new MouseEventHandler(panel_LaneButtons_MouseUp);
			panel_LaneButtons.MouseUp += new MouseEventHandler(panel_LaneButtons_MouseUp);

			for (int i = 0; i < laneButtons.Length; i++)
			{
				laneButtons[i].MouseUp += new MouseEventHandler(LaneButton_MouseUp);
			}
		}

		/// <summary>
		/// The offset is taken against the button's right edge, which MouseMove then treats as the
		/// right boundary value.
		/// </summary>
		void butRightLaneBoundary_MouseDown(object sender, MouseEventArgs e)
		{
			mouseDown = true;
			mouseDownPositionX = MousePosition.X - butRightLaneBoundary.Right;
			butLeftLaneBoundary.BringToFront();
			butRightLaneBoundary.BringToFront();
			DeactivateInspection(false, false);
			refreshTimer.Start();
		}
		void butRightLaneBoundary_MouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseDown)
				return;

			// Here maxValue is the lower clamp: 44 above the last divider and 44 per lane past the
			// left boundary, with 1023 as the top. Example: last divider 700, left boundary 100
			// and 4 lanes give max(744, 276) = 744, so the range is 744 to 1023.
			int minValue = GD.Settings.Lanes[GD.Settings.NumberOfLanes - 1].left_pos;
			int value = MousePosition.X - mouseDownPositionX;
			int maxValue = Math.Max(minValue + 44, GD.Settings.LeftLaneBoundary + GD.Settings.NumberOfLanes * 44);
			int limitedValue = AuxMath.LimitValue(value, maxValue, 1023);
			GD.Settings.RightLaneBoundary = limitedValue;

			// Entry NumberOfLanes, one past the last lane, holds the right end: the boundary minus
			// the inspection grid width GridX.
			int LastLanePosition = GD.Settings.RightLaneBoundary - GD.Settings.DefectInspectionSetting.GridX;
			GD.Settings.Lanes[GD.Settings.NumberOfLanes].left_pos = LastLanePosition;

			if (ReInitLaneDividersMoveMode)
			{
				InitLaneDividers();
			}
			else
			{
				RefreshLaneDividers(false);
			}
		}
		void butRightLaneBoundary_MouseUp(object sender, MouseEventArgs e)
		{
			HandleLaneControlsMouseUpEvent();
			return;
		}

		/// <summary>
		/// The button's Tag holds its index; the divider it moves is Lanes[index - 1].
		/// laneButtons[index - 2] is brought to the front together with both boundary buttons.
		/// </summary>
		void LaneButton_MouseDown(object sender, MouseEventArgs e)
		{
			int index = (int)((Button)sender).Tag;
			int prevLane = index - 2;
			mouseDown = true;
			mouseDownPositionX = MousePosition.X - GD.Settings.Lanes[index - 1].left_pos;
			butLeftLaneBoundary.BringToFront();
			butRightLaneBoundary.BringToFront();
			laneButtons[prevLane].BringToFront();
			DeactivateInspection(false, false);
			refreshTimer.Start();
		}
		void LaneButton_MouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseDown)
				return;

			int index = (int)((Button)sender).Tag;
			int prevLane = index - 2;

			// A divider stays at least 44 from both neighbours, Lanes[index - 2] and Lanes[index].
			// Example: neighbours at 200 and 400 allow positions 244 to 356.
			int lower_limit = GD.Settings.Lanes[prevLane].left_pos;
			int upper_limit = GD.Settings.Lanes[index].left_pos;

			int value = MousePosition.X - mouseDownPositionX;

			int limitedValue = AuxMath.LimitValue(value, lower_limit + 44, upper_limit - 44);
			GD.Settings.Lanes[index - 1].left_pos = limitedValue;
			RefreshLaneDividers(false);
		}
		void LaneButton_MouseUp(object sender, MouseEventArgs e)
		{
			HandleLaneControlsMouseUpEvent();
		}
		#endregion

		#region Top buttons
		/// <summary>
		/// Creates the visual settings window on first use. A later click reloads the open window
		/// instead of creating another.
		/// </summary>
		void button_VisualSettings_Click(object sender, EventArgs e)
		{
			if (visualSettingsWindow == null)
			{
				visualSettingsWindow = new nqVisualSettingsWindow();

				visualSettingsWindow.FormClosed += visualSettingsWindow_FormClosed;
				visualSettingsWindow.Show();
			}
			else
			{
				visualSettingsWindow.Reload();
			}

			MinimizeDynamicWindows();
			visualSettingsWindow.BringToFront();
		}
		/// <summary>
		/// Unhooking the handler and clearing the field lets the next click create a fresh window.
		/// </summary>
		void visualSettingsWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			visualSettingsWindow.FormClosed -= visualSettingsWindow_FormClosed;
			visualSettingsWindow = null;
		}

		/// <summary>
		/// The window is created only when the field is null; Show is called on every click.
		/// </summary>
		void button_InspectionSettings_Click(object sender, EventArgs e)
		{
			if (inspectionSettingsWindow == null)
			{
				CreateInspectionSettingsWindow();
			}
			inspectionSettingsWindow.Show();

			MinimizeDynamicWindows();
			inspectionSettingsWindow.BringToFront();
		}
		void CreateInspectionSettingsWindow()
		{
			inspectionSettingsWindow = new nqInspectionSettingsWindow();
			inspectionSettingsWindow.FormClosed += inspectionSettingsWindow_FormClosed;
		}
		void inspectionSettingsWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			return;
		}

		/// <summary>
		/// Opens the jobs window once. Its JobUpdate event drives job loading and saving through
		/// jobsWindow_JobUpdate.
		/// </summary>
		void ShowSimulationMenu()
		{
			if (jobsWindow == null)
			{
				jobsWindow = new nqJobsWindow();
				jobsWindow.JobUpdate += jobsWindow_JobUpdate;
				jobsWindow.FormClosed += jobsWindow_FormClosed;
				jobsWindow.Show();
			}

			jobsWindow.BringToFront();
		}

		/// <summary>
		/// A load without the simulation menu records the job name in GD.Production and goes
		/// through normal job loading. With the menu, the simulation hooks run before and during
		/// loading. A save calls SaveJob, and other modes are ignored.
		/// </summary>
		void jobsWindow_JobUpdate(nqJobUpdateMode aUpdateMode, string jobName)
		{
			switch (aUpdateMode)
			{
				case nqJobUpdateMode.umJobLoad:
					if (!GD.StartParams.UseSimulationMenu) // really go to production when not in simulation!
					{
						GD.Production.CurrentlyLoadedJobName = jobName;
						SystemProvider_LoadNewJob();
					}
					else
					{
						OnBeforeLoadSimulationJob();
						OnLoadSimulationJob(jobName);
					}
					break;

				case nqJobUpdateMode.umJobSave:
					SaveJob();
					break;
			}
		}

		void button_Reports_Click(object sender, EventArgs e)
		{
			if (reportManagementWindow == null)
			{
				reportManagementWindow = new nqReportManagementWindow();
				reportManagementWindow.FormClosed += new System.Windows.Forms.FormClosedEventHandler(reportManagementWindow_FormClosed);
				reportManagementWindow.Show();
			}

			MinimizeDynamicWindows();
			reportManagementWindow.BringToFront();
		}

		/// <summary>
		/// True when any process named TubeWorkflowEditor exists, whether or not this program
		/// started it.
		/// </summary>
		bool IsTubeWorkflowEditorProcessRunning
		{
			get
			{
				Process[] processes = Process.GetProcessesByName("TubeWorkflowEditor");

				return (processes.Length > 0);
			}
		}

		/// <summary>
		/// Starts the editor by its file name, passing the startup arguments from the system
		/// settings.
		/// </summary>
		void StartWorkflowApplication()
		{
			ProcessStartInfo processStartInfo = new ProcessStartInfo("TubeWorkflowEditor.exe");
			processStartInfo.Arguments = GD.SystemSettings.WorkflowEditorStartupArguments;
			Process.Start(processStartInfo);
		}

		/// <summary>
		/// Asks the editor to close itself by posting the shutdown message to its message-only
		/// window, which is found by its title among message-only windows. The .vshost process name
		/// is tried when the plain name is absent.
		/// </summary>
		protected internal static void ShutdownWorkflowApplication()
		{
			Process[] processes = Process.GetProcessesByName("TubeWorkflowEditor");

			if (processes.Length == 0)
				processes = Process.GetProcessesByName("TubeWorkflowEditor.vshost");

			if (processes.Length > 0)
			{
				IntPtr WMessageOnlyWindow = IntPtr.Zero;

				if (WMessageOnlyWindow == IntPtr.Zero)
					WMessageOnlyWindow = TubeInterop.User32.FindWindowEx(TubeInterop.User32.HWND_MESSAGE, IntPtr.Zero, null, "nqWpfMessageOnlyWindow");

				TubeInterop.User32.PostMessage(WMessageOnlyWindow, workflowEditorIdProcessShutdown, IntPtr.Zero, IntPtr.Zero);
			}
		}
		/// <summary>
		/// Unlike ShutdownWorkflowApplication, this also kills the first process found after
		/// posting the message. The user is told whether it exited within 10 seconds.
		/// </summary>
		protected internal static void CheckTubeWorkflowEditorRunning()
		{
			Process[] processes = Process.GetProcessesByName("TubeWorkflowEditor");

			if (processes.Length > 0)
			{
				IntPtr WMessageOnlyWindow = IntPtr.Zero;

				if (WMessageOnlyWindow == IntPtr.Zero)
					WMessageOnlyWindow = TubeInterop.User32.FindWindowEx(TubeInterop.User32.HWND_MESSAGE, IntPtr.Zero, null, "nqWpfMessageOnlyWindow");

				TubeInterop.User32.PostMessage(WMessageOnlyWindow, workflowEditorIdProcessShutdown, IntPtr.Zero, IntPtr.Zero);
				processes[0].Kill();
				if (!processes[0].WaitForExit(10000))
					nqMessageBox.Show("Tube Workflow Editor process is found but can't be killed within 10 seconds, please use Windows Task Manager for it.", nqMessageBox.nqMessageBoxButtons.OK);
				else
					nqMessageBox.Show("Tube Workflow Editor process is found and gracefully killed.\nThis can be an subject of data loss on this killed Wokfow Editor instance.", nqMessageBox.nqMessageBoxButtons.OK);
			}
		}

		/// <summary>
		/// Brings an already running editor forward by posting the activate message to the same
		/// message-only window used for shutdown.
		/// </summary>
		void ReactivateWorkflowApplication()
		{
			Process[] processes = Process.GetProcessesByName("TubeWorkflowEditor");
			if (processes.Length == 0)
				processes = Process.GetProcessesByName("TubeWorkflowEditor.vshost");

			if (processes.Length > 0)
			{
				IntPtr WMessageOnlyWindow = IntPtr.Zero;

				if (WMessageOnlyWindow == IntPtr.Zero)
					WMessageOnlyWindow = TubeInterop.User32.FindWindowEx(TubeInterop.User32.HWND_MESSAGE, IntPtr.Zero, null, "nqWpfMessageOnlyWindow");

				TubeInterop.User32.PostMessage(WMessageOnlyWindow, workflowEditorIdActivateMainWindow, IntPtr.Zero, IntPtr.Zero);
			}
		}

		private void StartOrReactivateWorkflowApplication()
		{
			if (!IsTubeWorkflowEditorProcessRunning)
				StartWorkflowApplication();
			else
				ReactivateWorkflowApplication();
		}

		/// <summary>
		/// With a QLink rewinder license, the QLink client is used instead of the workflow editor.
		/// </summary>
		private void button_Workflow_Click(object sender, EventArgs e)
		{
			if (tsProductionLicense.IsQLinkRewinder)
				CreateOrStartQLinkClient();
			else
				StartOrReactivateWorkflowApplication();
			MinimizeDynamicWindows();
		}

		void reportManagementWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			reportManagementWindow.FormClosed -= reportManagementWindow_FormClosed;
			reportManagementWindow = null;
		}

		void button_Jobs_Click(object sender, EventArgs e)
		{
			showJobsManagementWindow();
		}

		/// <summary>
		/// The job management window takes the main form's width when it is created; later clicks
		/// only bring it to the front.
		/// </summary>
		private void showJobsManagementWindow()
		{
			if (jobManagementWindow == null)
			{
				jobManagementWindow = new nqJobManagementWindow();
				jobManagementWindow.Width = Width;
				jobManagementWindow.FormClosed += jobManagementWindow_FormClosed;
				jobManagementWindow.Show();
			}

			MinimizeDynamicWindows();
			jobManagementWindow.BringToFront();
		}

		/// <summary>
		/// Restarts live view after a job load only when the loader asks for it.
		/// </summary>
		void SystemProvider_LoadNewJobFinished(bool doRestartLiveView)
		{
			if (doRestartLiveView)
				StartLiveView(false);
		}

		void jobManagementWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			jobManagementWindow.FormClosed -= jobManagementWindow_FormClosed;
			jobManagementWindow = null;
		}

		void jobsWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			jobsWindow.FormClosed -= jobsWindow_FormClosed;
			jobsWindow = null;
		}

		void button_TraversingCamera_Click(object sender, EventArgs e)
		{
			ShowTCControlWindow();
		}

		void ShowTCControlWindow()
		{
			// The window exists only after TubeScanMain_Shown created it; until then the click
			// does nothing.
			if (traversingCameraControlWindow == null)
				return;
			// The close handler is attached once, however often the window is shown.
			traversingCameraControlWindow.FormClosed -= traversingCameraControlWindow_FormClosed;
			traversingCameraControlWindow.FormClosed += traversingCameraControlWindow_FormClosed;
			traversingCameraControlWindow.Show();
			traversingCameraControlWindow.BringToFront();
		}

		/// <summary>
		/// Clearing the field makes later clicks do nothing until the window is created again.
		/// </summary>
		void traversingCameraControlWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			traversingCameraControlWindow.FormClosed -= traversingCameraControlWindow_FormClosed;
			traversingCameraControlWindow = null;
		}

		/// <summary>
		/// The WPF window is reused by TubeScanMain_Shown while it exists; clearing it here makes a
		/// new one be created next time.
		/// </summary>
		void traversingCameraWindowWPF_Closed(object sender, EventArgs e)
		{
			traversingCameraWindowWPF.Closed -= traversingCameraWindowWPF_Closed;
			traversingCameraWindowWPF = null;
		}
		#endregion

		#region Lane buttons
		/// <summary>
		/// A second click within 500 ms on either boundary button toggles move mode.
		/// </summary>
		void butLeftLaneBoundary_Click(object sender, EventArgs e)
		{
			if (DoubleClickOccured())
				ToggleLaneDividersMoveMode();
		}
		void butRightLaneBoundary_Click(object sender, EventArgs e)
		{
			if (DoubleClickOccured())
				ToggleLaneDividersMoveMode();
		}
		/// <summary>
		/// Moving focus from one boundary button to the other keeps move mode; leaving to any other
		/// control ends it.
		/// </summary>
		void butLeftLaneBoundary_Leave(object sender, EventArgs e)
		{
			if (!butRightLaneBoundary.Focused)
				DeactivateLaneDividersMoveMode();
		}
		void butRightLaneBoundary_Leave(object sender, EventArgs e)
		{
			if (!butLeftLaneBoundary.Focused)
				DeactivateLaneDividersMoveMode();
		}
		/// <summary>
		/// Compares the time since the previous call with 500 ms and then stores the current time,
		/// so every call updates the timestamp. Three quick clicks count as two double clicks.
		/// </summary>
		bool DoubleClickOccured()
		{
			var now = DateTime.UtcNow;
			var doubleClick = (now - lastTimeOfLaneButtonClick) < new TimeSpan(0, 0, 0, 0, 500);
			lastTimeOfLaneButtonClick = now;
			return doubleClick;
		}
		void ToggleLaneDividersMoveMode()
		{
			ReInitLaneDividersMoveMode = !ReInitLaneDividersMoveMode;
			panel_LaneButtonsExtended.Refresh();
		}
		void DeactivateLaneDividersMoveMode()
		{
			ReInitLaneDividersMoveMode = false;
			panel_LaneButtonsExtended.Refresh();
		}
		/// <summary>
		/// The red double frame marks move mode; nothing is drawn when it is off.
		/// </summary>
		void panel_LaneButtons_Paint(object sender, PaintEventArgs e)
		{
			if (!ReInitLaneDividersMoveMode)
				return;
			e.Graphics.DrawRectangle(Pens.Red, 0, 0, panel_LaneButtons.Width - 1, panel_LaneButtons.Height - 1);
			e.Graphics.DrawRectangle(Pens.Red, 1, 1, panel_LaneButtons.Width - 3, panel_LaneButtons.Height - 3);
		}
		/// <summary>
		/// Runs only during a drag, since the timer is started on MouseDown and stopped on MouseUp.
		/// Lane counters and the panel are redrawn only when needsRefresh was set, then the flag is
		/// cleared.
		/// </summary>
		void refreshTimer_Tick(object sender, EventArgs e)
		{
			if (needsRefresh)
			{
				RefreshLaneCounters();
				panel_LaneButtonsExtended.Refresh();
				needsRefresh = false;
			}
		}
		/// <summary>
		/// The whole lane group is dragged by its panel; the offset is taken against the left
		/// boundary, as in the left boundary drag.
		/// </summary>
		void panel_LaneButtons_MouseDown(object sender, MouseEventArgs e)
		{
			mouseDown = true;
			mouseDownPositionX = MousePosition.X - GD.Settings.LeftLaneBoundary;
			butRightLaneBoundary.BringToFront();
			butLeftLaneBoundary.BringToFront();
			DeactivateInspection(false, false);
			refreshTimer.Start();
		}

		void panel_LaneButtons_MouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseDown)
				return;

			// The offset was taken against the boundary at MouseDown, and the current boundary is
			// subtracted here. value is therefore the shift still missing since the last move, not
			// the whole drag distance.
			int value = MousePosition.X - mouseDownPositionX - GD.Settings.LeftLaneBoundary;

			// The shift is limited so the left boundary stays at 0 or above and the right boundary
			// at 1023 or below. Example: boundaries 100 and 900 allow a shift from -100 to 123.
			int maxValue = 1023 - GD.Settings.RightLaneBoundary;
			int minValue = -GD.Settings.LeftLaneBoundary;

			int limitedValue = AuxMath.LimitValue(value, minValue, maxValue);

			// now we can apply moving of whole group
			GD.Settings.LeftLaneBoundary += limitedValue;
			// Every entry from 0 to NumberOfLanes, including the right end entry, moves by the
			// same shift, so the spacing is kept.
			for (int i = 0; i <= GD.Settings.NumberOfLanes; i++)
				GD.Settings.Lanes[i].left_pos += limitedValue;
			GD.Settings.RightLaneBoundary += limitedValue;

			RefreshLaneDividers(false);
		}

		void panel_LaneButtons_MouseUp(object sender, MouseEventArgs e)
		{
			HandleLaneControlsMouseUpEvent();
			return;
		}
		#endregion

		#region MouseUp Handler
		/// <summary>
		/// Shared end of every lane drag. The lane controls are disabled and their MouseUp handlers
		/// removed while the recalculation and Application.DoEvents run, so queued clicks cannot
		/// start this handler again before it finishes.
		/// </summary>
		void HandleLaneControlsMouseUpEvent()
		{
			LaneControlsSetEnabledState(false);
			RemoveLaneChangedEvents();

			mouseDown = false;
			refreshTimer.Stop();

			RefreshLaneCounters();
			bool changedNumberOfLanesToDisplay = false;

			// Without a reference image the lanes stay as set, and detection and redraw are
			// skipped.
			if (GD.Production.ReferenceImagePresent)
			{
				if (LanesHaveChanged(ref changedNumberOfLanesToDisplay))
				{
					// A changed lane count requests lane detection before the complete detection
					// runs. It also requests label top correction, unless that is disabled in the
					// auto matrix settings.
					if (changedNumberOfLanesToDisplay)
					{
						laneDetectionRequested = true;
						labelTopCorrectionRequested = !GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.DisableLabelTopCorrectionAfterLaneBoundaryChanged;
					}
					RunCompleteAutoMatrixDetection();
					RefreshLaneDividers(true);
					if (GD.Production != null)
					{
						GD.Production.UpdateRepeatConfig();
					}
				}
				panel_LaneButtonsExtended.Refresh();
				RefreshReferenceImageInTubeScanMain(); // more consistent appearance of the GUI
			}

			Application.DoEvents();

			AddLaneChangedEvents();
			mouseDown = false;
			// Controls are enabled again only when the production state is not in production.
			LaneControlsSetEnabledState(!GD.Production.State.IsInProduction);
		}
		#endregion

		void panel_RegistrationSampleZone_LocationChanged(object sender, EventArgs e)
		{
			Place_panel_HistogramZone();
		}

		void panel_RegistrationSampleZone_SizeChanged(object sender, EventArgs e)
		{
			Place_panel_HistogramZone();
		}

		/// <summary>
		/// Centres the histogram zone horizontally over the registration sample zone. Example: zone
		/// at 100 with width 200 and histogram width 80 gives Left = 160.
		/// </summary>
		void Place_panel_HistogramZone()
		{
			panel_HistogramZone.Left = panel_RegistrationSampleZone.Left + (panel_RegistrationSampleZone.Width - panel_HistogramZone.Width) / 2;
			panel_HistogramZone.Parent.Refresh();
		}

		/// <summary>
		/// During a drag only the lanes are drawn, and the shape position update and measurement
		/// data are skipped.
		/// </summary>
		void pictureBox_ReferenceImageOverlay_Paint(object sender, PaintEventArgs e)
		{
			if (mouseDown)
				DrawLanesOnGraphics(e.Graphics);
			else
			{
				// The vertical zone shift moves the shapes first, then the measurement data is
				// drawn with the same shift.
				var verticalZoneShift = GetVerticalZoneShift();
				nqShapeManager1.RecalculateVerticalShapePosition(verticalZoneShift);

				DrawLanesOnGraphics(e.Graphics);
				DrawMeasurementData(e.Graphics, verticalZoneShift);
			}
		}
		/// <summary>
		/// Each repaint of this panel also forces the overlay to repaint, so the lanes drawn on
		/// both stay in step.
		/// </summary>
		void panel_LaneButtonsExtended_Paint(object sender, PaintEventArgs e)
		{
			DrawLanesOnGraphics(e.Graphics);
			pictureBox_ReferenceImageOverlay.Refresh();
		}

		/// <summary>
		/// Each tick swaps the live view image between none and the start icon, which makes the
		/// button blink.
		/// </summary>
		void butLiveViewBlinkingTimer_Tick(object sender, EventArgs e)
		{
			butLiveView.Image = (butLiveView.Image != null) ? null : TubeScan.Properties.Resources.button_Start;
			butLiveView.Refresh();
		}

		/// <summary>
		/// May be called from any thread. Off the UI thread it queues itself with BeginInvoke and
		/// returns, and the queued call sets the label.
		/// </summary>
		void AdvertisementSnapshotRecordingOn()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() =>
				{
					AdvertisementSnapshotRecordingOn();
				}));
				return;
			}
			label_SnapshotRecording.Visible = true;
		}

		void AdvertisementSnapshotRecordingOff()
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() =>
				{
					AdvertisementSnapshotRecordingOff();
				}));
				return;
			}
			label_SnapshotRecording.Visible = false;
		}

		/// <summary>
		/// An open errors window is closed and replaced on each click, so it shows the current
		/// error lists. I2C errors are passed only when a traversing camera object exists.
		/// </summary>
		void label_TraversingCameraErrors_Click(object sender, EventArgs e)
		{
			if (mEyeThreadClassObject != null && mEyeThreadClassObject.CameraErrors != null && mEyeThreadClassObject.CameraErrors.TraversingCamera != null)
			{
				if (traversingCameraErrors != null)
				{
					traversingCameraErrors.Close();
					traversingCameraErrors = null;
				}
				traversingCameraErrors = new nqCameraErrorsForm(mEyeThreadClassObject.CameraErrors.TraversingCamera, mEyeThreadClassObject.TraversingCamera != null ? mEyeThreadClassObject.TraversingCamera.I2CErrors : null);
				traversingCameraErrors.Text = "Traversing Camera Errors";
				traversingCameraErrors.FormClosed += new FormClosedEventHandler(traversingCameraErrors_FormClosed);
				traversingCameraErrors.Show();
			}
		}

		void traversingCameraErrors_FormClosed(object sender, FormClosedEventArgs e)
		{
			traversingCameraErrors = null;
		}

		/// <summary>
		/// Same pattern for the stripe cameras, with I2C errors taken from the master camera.
		/// </summary>
		void label_StripeCamerasErrors_Click(object sender, EventArgs e)
		{
			if (mEyeThreadClassObject != null && mEyeThreadClassObject.CameraErrors != null && mEyeThreadClassObject.CameraErrors.StripeCameras != null)
			{
				if (stripeCameraErrors != null)
				{
					stripeCameraErrors.Close();
					stripeCameraErrors = null;
				}

				stripeCameraErrors = new nqCameraErrorsForm(mEyeThreadClassObject.CameraErrors.StripeCameras, mEyeThreadClassObject.MasterCamera != null ? mEyeThreadClassObject.MasterCamera.I2CErrors : null);
				stripeCameraErrors.Text = "Stripe Camera(s) Errors";
				stripeCameraErrors.FormClosed += new FormClosedEventHandler(stripeCameraErrors_FormClosed);
				stripeCameraErrors.Show();
			}
		}

		void stripeCameraErrors_FormClosed(object sender, FormClosedEventArgs e)
		{
			stripeCameraErrors = null;
		}
		/// <summary>
		/// Creates the traversing camera control window when the camera is expected or its GUI is
		/// simulated. It wraps the WPF window, which is created only when none exists. The repeat
		/// zone's starting height is recorded here.
		/// </summary>
		private void TubeScanMain_Shown(object sender, EventArgs e)
		{
			if (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation)
			{
				if (traversingCameraWindowWPF == null)
				{
					traversingCameraWindowWPF = new TraversingCameraWindowWPF();
					traversingCameraWindowWPF.Closed += traversingCameraWindowWPF_Closed;
				}

				traversingCameraControlWindow = new TraversingCameraControlWindow(traversingCameraWindowWPF, this);
				ShowTCControlWindow();
			}
			initialRepeatAreaHeight = this.panel_RepeatZone.Height;
			this.HandleBackgroundImage();
		}

		/// <summary>
		/// Detaches this form from the GD.SystemProvider events on close, so the provider no longer
		/// calls into a closed form.
		/// </summary>
		void TubeScanMain_FormClosed(object sender, FormClosedEventArgs e)
		{
			GD.SystemProvider.LoadNewJobEvent -= SystemProvider_LoadNewJob;
			GD.SystemProvider.BeforeDialogShownEvent -= SystemProvider_BeforeDialogShownEvent;
			GD.SystemProvider.AfterDialogClosedEvent -= SystemProvider_AfterDialogClosedEvent;
			GD.SystemProvider.LoadNewJobFinishedEvent -= SystemProvider_LoadNewJobFinished;
			GD.SystemProvider.MeasurementZoneSettingsChangedEvent -= SystemProvider_MeasurementZoneSettingsChangedEvent;
			GD.SystemProvider.CreateNewDistanceMonitoringResultFile -= SystemProvider_CreateNewDistanceMonitoringResultFile;
			GD.SystemProvider.RefreshReferenceImageEvent -= SystemProvider_RefreshReferenceImageEvent;
		}

		/// <summary>
		/// The hardware info members read from mEyeThreadClassObject. The millimetre values are
		/// converted with the traversing camera encoder resolution from the system settings.
		/// </summary>
		ushort nqIHardwareInfo.CurrentSpecialModes => mEyeThreadClassObject.CurrentSpecialModes;
		double nqIHardwareInfo.CurrentDistanceBetweenImages_mm => mEyeThreadClassObject.CurrentDistanceBetweenImages_mm(GD.SystemSettings.TraversingCamera_EncoderResolution_mm);
		double nqIHardwareInfo.CurrentCurrentTriggerOffset_mm => mEyeThreadClassObject.CurrentCurrentTriggerOffset_mm(GD.SystemSettings.TraversingCamera_EncoderResolution_mm);
		ushort nqIHardwareInfo.CurrentDistanceBetweenImages_EncoderPulses => mEyeThreadClassObject.CurrentDistanceBetweenImages_EncoderPulses;
		ushort nqIHardwareInfo.CurrentTriggerOffset_EncoderPulses => mEyeThreadClassObject.CurrentTriggerOffset_EncoderPulses;
		bool nqIHardwareInfo.IsHardwareFullResolutionMode => mEyeThreadClassObject.IsHardwareFullResolutionMode;

		/// <summary>
		/// Attaches GenericMouseDownHandler to every named control and descends into Panel and
		/// PictureBox children; other container types are not searched further.
		/// </summary>
		void RegisterGenericMouseDownHandler(Control.ControlCollection controls)
		{
			if (controls == null)
				return;

			foreach (var aControl in controls)
			{
				var c = aControl as Control;
				if (!String.IsNullOrEmpty(c.Name))
				{
					c.MouseDown += GenericMouseDownHandler;
				}

				var panel = aControl as Panel;
				if (panel != null)
				{
					RegisterGenericMouseDownHandler(panel.Controls);
					continue;
				}
				var pb = aControl as PictureBox;
				if (pb != null)
				{
					RegisterGenericMouseDownHandler(pb.Controls);
					continue;
				}
			}
		}

	}
}
