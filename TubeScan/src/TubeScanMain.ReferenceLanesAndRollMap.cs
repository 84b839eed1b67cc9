/*
 * Handles the operator controls for the reference image, lane count, repeat length and length
 * unit, and the roll-change sequence. It also manages the dynamic roll map window of the main
 * form. Settings live in the shared GD object, so the lane and repeat handlers write GD.Settings
 * and then raise events or refresh the displays that depend on them. A roll reset pauses normal
 * data processing, swaps the roll defect history buffers, may offer a PDF report, advances the
 * roll counter and production state, then tears down and rebuilds the roll map data file,
 * processing thread and window before processing resumes. The roll map window is created once and
 * released through its Closing handler, which defers clearing the field to the WPF dispatcher.
 */
namespace TubeScan
{
    using AuxiliaryFunctions;
    using AuxiliaryFunctions.Convert;
    using ImageUI;
    using RemotableObjects;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.ServiceModel;
    using System.Threading;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;
    using System.Windows.Forms.Layout;
    using System.Windows.Threading;
    using TubeBase;
    using TubeContracts.Structs;
    using LANEstruc = TubeBase.LANEstruc;
    using TubeControls;
    using TubeForms;
    using TubeHardware;
    using TubeResources;
    using TubeRollHistory;
    using TubeStorage;
    using TubeStorage.Binary;
    using TubeSystem;
    using TubeLog;
    using TubeSystem.Objects;
    using TubeSystem.StateManager;
    using TubeSystem.StateManager.Production;
    using TubeWpfControls;
    using TubeWpfControls.RollMap;
    using Binary = TubeStorage.Binary;

    /// <summary>
    /// Zusammenfassung für TubeScanMain
    ///
    /// WICHTIG: Wenn Sie den Namen dieser Klasse ändern, müssen Sie auch die Ressourcendateiname-Eigenschaft
    ///          für das Tool zur Kompilierung verwalteter Ressourcen ändern, das allen .RESX-Dateien zugewiesen ist,
    ///          von denen diese Klasse abhängt. Andernfalls können die Designer nicht
    ///          korrekt mit den lokalisierten Ressourcen arbeiten, die diesem Formular zugewiesen sind.
    /// </summary>
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        /// <summary>
        /// Discards the current reference first so no stale image stays in use. A new reference is
        /// requested only when the camera reports a successful initialisation. The traversing
        /// camera sequence is requested only when such a camera is expected or the GUI simulation
        /// start parameter is set.
        /// </summary>
        private void GrabNewReferenceImage()
        {
            DiscardReferenceImage();
            TakeNewReference = GD.Production.CameraInitializedOK;
            GD.TCProduction.TakeNewReferenceImageSequence = TakeNewReference && (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation);

            // An open traversing camera window refreshes its sequence image at once, so it
            // reflects the discarded reference.
            if (traversingCameraControlWindow != null)
            {
                traversingCameraControlWindow.ForceSequenceImageUpdate();
            }
        }

        private void butReference_Click(object sender, EventArgs e)
        {
            GrabNewReferenceImage();
        }

        /// <summary>
        /// Makes the same request as GrabNewReferenceImage, but only for the traversing camera
        /// sequence. TakeNewReference is left untouched and no window is refreshed.
        /// </summary>
        public void GrabNewReferenceImageSequence()
        {
            DiscardReferenceImageSequence();
            bool cameraInitializedOK = GD.Production.CameraInitializedOK;
            GD.TCProduction.TakeNewReferenceImageSequence = cameraInitializedOK && (GD.SystemSettings.TraversingCameraExpected || GD.StartParams.TcGuiSimulation);

            return;
        }

        private void button_SyncCorrection_Click(object sender, EventArgs e)
        {
            // Inspection is switched off before the sync correction flag is flipped, so the toggle
            // does not take effect while inspection runs.
            DeactivateInspection(false, false);
            SetSyncCorrection(!GD.Production.SyncCorrectionEnabled, true);
        }

        /// <summary>
        /// Rebuilds the lane table from a list of boundary positions: N positions give N-1 lanes,
        /// and the last position only closes the last lane. For example, positions 0, 100 and 250
        /// give two enabled lanes with widths 100 and 150. Entry 2 gets left_pos 250, is disabled
        /// and keeps width 0. The list must not hold more positions than GD.Settings.Lanes has
        /// entries, or the indexing throws.
        /// </summary>
        private void RenewLanes(List<int> innerPositions)
        {
            // A fresh array replaces the old table, so any lane field not set below, and every
            // entry past the list, takes its default value instead of the old one.
            LANEstruc[] lanes = new LANEstruc[GD.Settings.Lanes.Length];
            int numberOfLanes = innerPositions.Count - 1;

            for (int i = 0; i < innerPositions.Count; i++)
            {
                lanes[i].left_pos = innerPositions[i];
                lanes[i].enabled = (i < numberOfLanes);
            }

            // Widths need a second pass because each one uses the left position of the following
            // entry, which the first loop fills.
            for (int i = 0; i < numberOfLanes; i++)
            {
                lanes[i].width = lanes[i + 1].left_pos - lanes[i].left_pos;
            }

            GD.Settings.NumberOfLanes = numberOfLanes;
            GD.Settings.Lanes = lanes;
            // The new table is assigned before the lane-count handler runs, so the handler sees
            // the new lanes.
            _inv_SetNumberOfLanes();
        }

        private void butSetNoOfLanes_Click(object sender, EventArgs e)
        {
            DeactivateInspection(false, false);
            // The keypad result is nullable. CreateNewLanes ignores null and any value outside 1
            // to 20.
            var newNumberOfLanes = nqNumKeyboard.GetIntFromNumericalKeyboard();
            CreateNewLanes(newNumberOfLanes);
        }

        /// <summary>
        /// Applies a new lane count and enables the first N lane entries. It then runs the
        /// automatic matrix detection, which may itself change the lane count.
        /// </summary>
        private void CreateNewLanes(int? newNumberOfLines)
        {
            if (newNumberOfLines.HasValue && (newNumberOfLines >= 1) && (newNumberOfLines <= 20))
            {
                GD.Settings.NumberOfLanes = (int)newNumberOfLines;
                butSetNoOfLanes.Text = Convert.ToString(GD.Settings.NumberOfLanes);

                // The loop runs to 20 inclusive, so it touches 21 entries and relies on the lane
                // table having at least that many.
                for (int i = 0; i <= 20; i++)
                {
                    GD.Settings.Lanes[i].enabled = (i < GD.Settings.NumberOfLanes);
                }

                // With a single lane, lane detection is requested, so the detection below can
                // determine the lanes itself.
                laneDetectionRequested = (GD.Settings.NumberOfLanes == 1);
                RunCompleteAutoMatrixDetection();

                // If detection ends with a lane count other than the one entered, the dividers are
                // refreshed from the current settings. Otherwise they are initialised fresh for
                // the requested count.
                if ((int)newNumberOfLines != GD.Settings.NumberOfLanes)
                {
                    RefreshLaneDividers(true);
                }
                else
                {
                    InitLaneDividers();
                }

                ShowNewReference();

                // Production may not exist yet. When it does, its repeat configuration is rebuilt
                // for the new lane layout.
                if (GD.Production != null)
                {
                    GD.Production.UpdateRepeatConfig();
                }
            }
        }

        /// <summary>
        /// Updates the repeat info: number of repeats / manual repeat height.
        ///
        /// </summary>
        public void UpdateRepeatInfo()
        {
            // With a cylinder setting, the button shows whole repeats per cylinder. For example, a
            // 600 mm cylinder with a 150 mm repeat shows 4. The unit button is hidden because a
            // count has no unit.
            if (GD.Settings.CurrentCylinderSetting != null)
            {
                butSetRepeatLength.Text = Convert.ToString((int)Math.Round(GD.Settings.CurrentCylinderSetting.RealLength_mm / GD.Settings.PhysicalRepeatHeight_mm));
                lblRepeatLength.Text = UserMessages.REPEATS_ON_CYLINDER;
                butRepeatLengthUnitSelect.Visible = false;
            }
            else
            {
                lblRepeatLength.Text = UserMessages.REPEAT_LENGTH;
                butRepeatLengthUnitSelect.Visible = true;

                // Without a cylinder, the repeat height itself is shown: in millimetres with one
                // decimal, or converted to inches with two decimals, following the system-wide
                // unit flag.
                if (GD.SystemSettings.bMetric)
                {
                    butSetRepeatLength.Text = Convert.ToString(Math.Round(GD.Settings.PhysicalRepeatHeight_mm, 1));
                }
                else
                {
                    double dispvar = AuxiliaryFunctions.Convert.Length.From_mm_To_inch(GD.Settings.PhysicalRepeatHeight_mm);
                    butSetRepeatLength.Text = Convert.ToString(Math.Round(dispvar, 2));
                }
            }
        }

        private void butSetRepeatLength_Click(object sender, EventArgs e)
        {
            // The input mode follows the same choice as UpdateRepeatInfo, so the value entered
            // matches what the button shows.
            if (GD.Settings.CurrentCylinderSetting == null)
            {
                ChangeRepeatLengthByEnteringMillimeters();
            }
            else
            {
                ChangeRepeatLengthByEnteringNumberOfRepeats();
            }
        }

        /// <summary>
        /// Changes the repeat length.
        ///
        /// </summary>
        private void ChangeRepeatLengthByEnteringMillimeters()
        {
            // The keypad is prefilled with the current height in millimetres, formatted with the
            // invariant culture. Null means the entry was cancelled, and nothing changes.
            double? heightInputValue = nqNumKeyboard.GetDoubleFromNumericalKeyboard(GD.Settings.PhysicalRepeatHeight_mm.ToString(CultureInfo.InvariantCulture));

            if (heightInputValue == null)
            {
                return;
            }

            int minHeight = 1;
            int maxHeight = GD.Settings.MaxCameraRepeatHeight_lines;
            double pixelHeight;

            // In inch mode the entry is converted, so pixelHeight holds millimetres from here on.
            if (GD.SystemSettings.bMetric)
            {
                pixelHeight = heightInputValue.Value;
            }
            else
            {
                pixelHeight = AuxiliaryFunctions.Convert.Length.From_inch_To_mm(heightInputValue.Value);
            }

            // The range check works in camera lines: height divided by camera resolution. For
            // example, 300 mm at 0.1 mm per line is 3000 lines, which must lie between 1 and
            // MaxCameraRepeatHeight_lines. Values outside that range are dropped without a
            // message.
            double newHeightInCameraLines = pixelHeight / GD.Settings.CameraResolution_mm;

            if (newHeightInCameraLines < minHeight || newHeightInCameraLines > maxHeight)
            {
                return;
            }

            SetNewRepeatHeight_mm(pixelHeight);
        }

        private void ChangeRepeatLengthByEnteringNumberOfRepeats()
        {
            // The keypad is prefilled with the current repeat count, rounded the same way as in
            // UpdateRepeatInfo.
            int calculatedValue = (int)Math.Round(GD.Settings.CurrentCylinderSetting.RealLength_mm / GD.Settings.PhysicalRepeatHeight_mm);
            int? repeatInputValue = nqNumKeyboard.GetIntFromNumericalKeyboard(calculatedValue.ToString());

            if (repeatInputValue == null)
            {
                return;
            }

            int minRepeats = 1;
            // The upper bound is how many scan mode stripes fit on the cylinder, truncated. For
            // example, a 600 mm cylinder with 50 mm stripes allows at most 12 repeats.
            int maxRepeats = (int)(GD.Settings.CurrentCylinderSetting.RealLength_mm / GD.Settings.ScanModeInspectionSetting.PhysicalStripeHeight_mm);
            int newRepeats = (int)repeatInputValue;

            if (newRepeats < minRepeats || newRepeats > maxRepeats)
            {
                return;
            }

            // The count is turned back into a height: 600 mm over 4 repeats sets 150 mm.
            // newRepeats is at least 1 here, so the division is never by zero.
            SetNewRepeatHeight_mm((GD.Settings.CurrentCylinderSetting.RealLength_mm / (double)newRepeats));
        }

        /// <summary>
        /// Both input modes store a new height through this method, so the follow-up handling
        /// always runs after a change.
        /// </summary>
        private void SetNewRepeatHeight_mm(double newHeight)
        {
            GD.Settings.PhysicalRepeatHeight_mm = newHeight;
            HandleChangeOfRepeatLength();
        }

        private void HandleChangeOfRepeatLength()
        {
            // The reference image is invalidated before listeners hear of the new length. Then
            // zone data gathered with the old length is cleared, and the display is refreshed.
            GD.SystemProvider.RaiseDiscardReferenceImageEvent();
            GD.SystemProvider.RaiseRepeatLengthChangedEvent();
            ClearAllZoneData();
            UpdateRepeatInfo();
        }

        /// <summary>
        /// Updates the switch between inch and mm.
        ///
        /// </summary>
        private void Update_LengthUnit_butSetRepeatLength_Text()
        {
            // Switches the unit texts, including the speed label, and then redraws the repeat
            // value so it appears in the new unit.
            if (GD.SystemSettings.bMetric)
            {
                butRepeatLengthUnitSelect.Text = "mm";
                lblSpeedText.Text = UserMessages.SPEED_M_MIN;
            }
            else
            {
                butRepeatLengthUnitSelect.Text = "Inch";
                lblSpeedText.Text = UserMessages.SPEED_FT_MIN;
            }

            UpdateRepeatInfo();
        }

        private void butRepeatLengthUnitSelect_Click(object sender, EventArgs e)
        {
            // Flips the unit flag for the whole system. The stored height stays in millimetres;
            // only its display changes.
            GD.SystemSettings.bMetric = !GD.SystemSettings.bMetric;
            Update_LengthUnit_butSetRepeatLength_Text();
        }

        private void button_TotalRepeats_Click(object sender, EventArgs e)
        {
            ShowTotalCountWindow();
        }

        /// <summary>
        /// Shows the repeat overflow window from any thread. Off the UI thread, the call is re-run
        /// through Invoke, which waits for it to finish.
        /// </summary>
        private void ShowRepeatOverflowWindow()
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() =>
                {
                    ShowRepeatOverflowWindow();
                }));

                return;
            }

            // Inspection stays blocked until RepeatCountResetEventHandler restores the button at
            // the end of a reset.
            button_Inspection.Enabled = false;

            // The window is created only while the field is null. A repeated overflow with the
            // window still set just brings the existing window forward.
            if (repeatOverflowWindow == null)
            {
                repeatOverflowWindow = new nqRepeatOverflowWindow(GD.SystemSettings.MaximumNumberOfRepeatsOverflowAutoreset_sec);
                repeatOverflowWindow.ResetEvent += RepeatCountResetEventHandler;
                repeatOverflowWindow.CreateAndShowPdfReportEvent += totalCountWindow_CreateAndShowPdfReportEventHandler;
                repeatOverflowWindow.FormClosed += repeatOverflowWindow_FormClosed;

                // Listeners are notified before the window opens. The window is shown with this
                // form as its owner.
                GD.SystemProvider.RaiseBeforeDialogShownEvent();
                repeatOverflowWindow.Show(this);
            }

            CloseReportWindow(repeatOverflowWindow);
        }

        private void ShowTotalCountWindow()
        {
            // Uses the same create-once pattern as the overflow window. This window is shown
            // without an owner and without the pre-dialog event, and it does not block the
            // inspection button.
            if (totalCountWindow == null)
            {
                totalCountWindow = new nqTotalCountWindow();
                totalCountWindow.ResetEvent += RepeatCountResetEventHandler;
                totalCountWindow.CreateAndShowPdfReportEvent += totalCountWindow_CreateAndShowPdfReportEventHandler;
                totalCountWindow.FormClosed += totalCountWindow_FormClosed;
                totalCountWindow.Show();
            }

            CloseReportWindow(totalCountWindow);
        }

        private void CloseReportWindow(System.Windows.Forms.Form formToEnable)
        {
            // When a report creation window is open, it is closed and forgotten, and only then is
            // the given form re-enabled. In every case the form is brought to the front.
            if (createReportWindow != null)
            {
                createReportWindow.Close();
                createReportWindow = null;
                formToEnable.Enabled = true;
            }

            formToEnable.BringToFront();
        }

        /// <summary>
        /// Fits a bool-returning callback that takes a position. The position is ignored and the
        /// result is always true.
        /// </summary>
        private bool ShowTotalCountWindow(long aPos)
        {
            _inv_ShowTotalCountWindow();
            return true;
        }

        /// <summary>
        /// Ends the current roll and starts the next one; the argument also requests a production
        /// state change. Returns true when the PDF report branch ran. Off the UI thread, it runs
        /// through Invoke and passes the result back.
        /// </summary>
        private bool RepeatCountResetEventHandler(bool isStateChangeRequested)
        {
            if (this.InvokeRequired)
            {
                return (bool)this.Invoke((Func<bool>)(() =>
                {
                    return RepeatCountResetEventHandler(isStateChangeRequested);
                }));
            }

            bool pdfReportCreationRequested = false;

            // Processing is paused by a flag plus a BreakTask in the concurrent task list. The
            // loop then pumps Windows messages until processing confirms the pause. This keeps the
            // UI responsive, but other UI events can run in between.
            GD.Production.PauseNormalDataProcessing = true;
            SequentialTasks.ConcurrentTasks.Add(new BreakTask());

            while (!GD.Production.NormalDataProcessingPaused)
            {
                System.Windows.Forms.Application.DoEvents();
            }

            // The roll is finished only in production. Outside production, the counters below are
            // still reset.
            if (GD.Production.State.IsInProduction)
            {
                GD.Production.FinishRoll();
            }

            GD.TCProduction.RevertRepeatCounterRelativeOfSequenceStart(GD.Production.RepeatCounterTotal);

            // Clearing both flags lets the defect and final-stop repeat thresholds trigger again
            // for the new roll.
            GD.Production.RepeatCounterForDefectAlreadyTrigged = false;
            GD.Production.RepeatCounterForFinalStopAlreadyTrigged = false;
            // Toggling the shadow flag swaps the two roll defect history buffers. The history read
            // as active after the toggle is the one cleared below. The inactive one is passed to
            // the report and read by the order counter window.
            GD.Production.UseRollDefectHistoryShadow = !GD.Production.UseRollDefectHistoryShadow;
            PdfRollDefectHistory reportTmpHist = GD.Production.ActiveRollDefectHistory;

            // A report is offered only with the report management license feature and the ask
            // setting. The returned flag records that this branch ran, not what the operator
            // chose.
            if (tsProductionLicense.LicenseFeatureReportManagement && (GD.Settings.AskToCreateAndShowPdfReport == true))
            {
                pdfReportCreationRequested = true;
                AskToCreateAndShowPdfReport(
                    GD.Production.RollCounter,
                    totalCountWindow,
                    GD.Production.InactiveRollDefectHistory,
                    true,
                    nqRollHistoryVersion.V2_0);
            }

            // Empties the buffer that the next roll's defects are collected into.
            reportTmpHist.Clear();

            GD.Production.WasteOperationControl.Reset();
            // Stops the roll map and snapshot threads and exports and clears the defect data.
            // CreateDynamicRollMapWindowAndData further down reopens them for the new roll.
            CloseDynamicRollMapWindowAndData();
            ResetGraphicalDefectQueue();

            // Order counters are updated from the finished roll's history before the roll counter
            // advances.
            if (GD.Production.State.IsInProduction && GD.Production.RunWorkflow && orderNetCounterWindow != null)
            {
                orderNetCounterWindow.UpdateRollInspectionCounters(GD.Production.InactiveRollDefectHistory, GD.Production.RollCounter, GD.Settings.NumberOfLanes, GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
                SetWorkflowCounterText();
            }

            // With the QLink license the counter advances only in production; without it, it
            // advances in every state. The state checked here is the one before any change below.
            if (!tsProductionLicense.LicenseFeatureQLink || GD.Production.State.IsInProduction)
            {
                GD.Production.RollCounter++;
            }

            // The state change happens after the counter step and before the new ticket is
            // generated, so the checks below see the new state.
            if (isStateChangeRequested)
            {
                ChangeProductionState();
            }

            GD.Production.GenerateNewRollTicket();

            // In workflow mode, a roll in production is added to the order window. Leaving
            // production through a state change stores the order under the loaded job, switches
            // inspection off, unloads the job, restarts counting at roll 1 and rebuilds the
            // counter window.
            if (GD.Production.RunWorkflow)
            {
                if (GD.Production.State.IsInProduction)
                {
                    if (orderNetCounterWindow != null)
                    {
                        orderNetCounterWindow.AddRoll(GD.Production.CurrentRollTicket, GD.Settings.NumberOfLanes);
                    }
                }
                else
                {
                    if (isStateChangeRequested)
                    {
                        if (orderNetCounterWindow != null)
                        {
                            orderNetCounterWindow.Store(GD.Production.CurrentlyLoadedJobName);
                        }

                        GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
                        GD.Production.CurrentlyLoadedJobName = null;
                        GD.Production.RollCounter = 1;
                        button_WorkflowLabels.Text = "0";
                        CreateOrResetWorkflowNetCounterWindow();
                    }
                }
            }

            // Data processing resumes only after the new roll map writer and thread exist.
            CreateDynamicRollMapWindowAndData();
            GD.Production.PauseNormalDataProcessing = false;

            // With distance monitoring on, each roll gets a new result file and a cleared
            // measurement window.
            if (distanceMonitoring.Enabled)
            {
                SystemProvider_CreateNewDistanceMonitoringResultFile();
                measurementResultsWindow.Reset();
            }

            // The overflow flag is cleared, and the inspection button, disabled by
            // ShowRepeatOverflowWindow, takes the current inspection status again. Then the roll
            // change is announced.
            repeatOverflowReached = false;
            button_Inspection.Enabled = CurrentInspectionEnabledStatus;
            GD.SystemProvider.RaiseRollChanged();
            return pdfReportCreationRequested;
        }

        /// <summary>
        /// Returns what the state machine reports. The caller in the reset handler discards this
        /// value.
        /// </summary>
        private bool ChangeProductionState()
        {
            return GD.Production.State.ChangeState();
        }

        /// <summary>
        /// Closes the defect storage writer. When the path and name are known, it exports the
        /// collected defect data to a .tbp file in the same folder. The in-memory defects and
        /// bookmarks are cleared in every case.
        /// </summary>
        public void CloseDefectStorageFileWrite()
        {
            int useWorkfow = GD.StartParams.UseWorkflow ? 1 : 1;

            string fileWritePath = null;
            string fileWriteName = null;

            // Path and name are read before the writer is disposed, and the export below uses
            // these copies.
            if (useWorkfow == 1)
            {
                fileWritePath = GD.Production.defectFileWritePath;
                fileWriteName = GD.Production.defectFileWriteName;
            }

            GD.Production.DisposeDefectStorageFileWrite();

            if (useWorkfow == 1 && fileWritePath != null && fileWriteName != null)
            {
                // The extension is replaced, so a file named roll7.dat would be exported as
                // roll7.tbp. FileMode.Create overwrites an existing file of that name.
                fileWriteName = Path.ChangeExtension(fileWriteName, ".tbp");
                string fileName = Path.Combine(fileWritePath, fileWriteName);
                // The registered type list tells the binary IO which types it can write.
                // WriteStart runs first, and then the defect data writes itself through its
                // IBinaryAccess interface.
                TubeStorage.Binary.BinaryTypeIO btif = new TubeStorage.Binary.BinaryTypeIO(TubeSystem.Objects.nqRegisterKnownBinaryTubeScanTypes.Instance);

                using (FileStream fileStream = new FileStream(fileName, FileMode.Create))
                {
                    BinaryWriter bw = new BinaryWriter(fileStream);
                    btif.WriteStart(bw);
                    ((IBinaryAccess)DefectsDataInstance).BinaryWrite(btif, bw);
                }
            }

            // The data is cleared after the export, so the next roll starts empty.
            DefectsDataInstance.Bookmarks.Clear();
            DefectsDataInstance.Clear();
        }

        /// <summary>
        /// Does the same as CloseDynamicRollMapWindowAndData followed by
        /// CreateDynamicRollMapWindowAndData: it stops the threads, closes and exports the defect
        /// file, resets line counters, and rebuilds according to the current production flags.
        /// </summary>
        private void ResetDynamicRollMapWindowAndData()
        {
            // The processing thread that received the defect writer is stopped before that writer
            // is closed.
            StopDynamicRollMapProcessingThread();
            CloseDefectStorageFileWrite();
            StopSnapshotRecordingThread();

            if (GD.Statistic != null)
            {
                GD.Statistic.ResetCurrentLastProcessedLinesCounters();
            }

            if (GD.Production.RunDynamicRollMap)
            {
                // The new writer is handed to the service and to the processing thread before the
                // window appears.
                TubeRecorder.DefectFile.nqDefectFile eventWriter = GD.Production.CreateDefectStorageFileWrite();
                ExposeDefectFileToService(eventWriter);
                CreateAndStartDynamicRollMapProcessingThread(eventWriter);
                CreateDynamicRollMapWindow();
            }
            else
            {
                DestroyDynamicRollMapWindow();
            }

            if (GD.Production.RunSnapshotRecording)
            {
                CreateAndStartSnapshotRecordingThread();
            }

            return;
        }

        /// <summary>
        /// Teardown half of a roll reset. Statistic counters are reset only when statistics exist.
        /// </summary>
        private void CloseDynamicRollMapWindowAndData()
        {
            StopDynamicRollMapProcessingThread();
            CloseDefectStorageFileWrite();
            StopSnapshotRecordingThread();

            if (GD.Statistic != null)
            {
                GD.Statistic.ResetCurrentLastProcessedLinesCounters();
            }

            return;
        }

        /// <summary>
        /// Build-up half of a roll reset. With the roll map enabled, a new defect writer is
        /// created, exposed and fed to a new processing thread before the window is shown;
        /// otherwise any existing window is destroyed. Snapshot recording starts independently of
        /// the roll map.
        /// </summary>
        private void CreateDynamicRollMapWindowAndData()
        {
            if (GD.Production.RunDynamicRollMap)
            {
                TubeRecorder.DefectFile.nqDefectFile eventWriter = GD.Production.CreateDefectStorageFileWrite();
                ExposeDefectFileToService(eventWriter);
                CreateAndStartDynamicRollMapProcessingThread(eventWriter);
                CreateDynamicRollMapWindow();
            }
            else
            {
                DestroyDynamicRollMapWindow();
            }

            if (GD.Production.RunSnapshotRecording)
            {
                CreateAndStartSnapshotRecordingThread();
            }

            return;
        }
        /// <summary>
        /// The Next of the current state tells which state the user wants. Entering production
        /// without a job is refused and the jobs window is opened. Entering production with a job
        /// may ask whether to keep earlier rolls. Entering make-ready asks for confirmation. Unless
        /// refused or cancelled, the change runs through RepeatCountResetEventHandler with true,
        /// which performs the state change.
        /// </summary>
        private void OnProductionStateChangeRequest()
        {
            bool doResetRepeatCount = true;
            IProductionState stateRequestedByUser = GD.Production.State.Current;

            if (((IState<IProductionState>)stateRequestedByUser).Next == ProductionStates.InProduction && !GD.Production.JobIsLoaded)
            {
                nqTopMostMessageBox.Show(UserMessages.NO_JOB_NO_PRODUCTION, "TubeScan", MessageBoxButtons.OK);
                MinimizeDynamicWindows();
                showJobsManagementWindow();
                doResetRepeatCount = false;
            }
            else if (((IState<IProductionState>)stateRequestedByUser).Next == ProductionStates.InProduction && GD.Production.JobIsLoaded)
            {
                // The question is asked only when an order window exists and rolls were already
                // counted. Answering No restarts at roll 1 and resets the order data for the
                // loaded job; Yes keeps them.
                if (orderNetCounterWindow != null && GD.Production.RollCounter > 1)
                // ask user if he wants to restart at roll 1 or preserve old production data
                {
                    if (System.Windows.Forms.DialogResult.No == nqTopMostMessageBox.Show(UserMessages.QUESTION_PRESERVE_OLD_ROLLS, "TubeScan", MessageBoxButtons.YesNo))
                    {
                        GD.Production.RollCounter = 1;
                        orderNetCounterWindow.ResetOrderData(GD.Production.CurrentlyLoadedJobName);
                    }
                }
            }
            else if (((IState<IProductionState>)stateRequestedByUser).Next == ProductionStates.MakeReady)
            {
                if (nqTopMostMessageBox.Show(UserMessages.WARNING_PRODUCTION_STATE_OFF, "TubeScan", MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.Cancel)
                {
                    doResetRepeatCount = false;
                }
            }

            if (doResetRepeatCount)
            {
                RepeatCountResetEventHandler(doResetRepeatCount);
            }
        }

        /// <summary>
        /// The window is created once with its events wired; the settings below are applied on
        /// every call. NullResetClicked goes straight to the reset handler, so resets from the
        /// window take the same path as other roll resets.
        /// </summary>
        private void CreateDynamicRollMapWindow()
        {
            if (GD.Production.RunDynamicRollMap)
            {
                if (dynamicRollMapWindow == null)
                {
                    // The slider range is 0 to 5 with position 0. Track names and the extra track
                    // count come from the shared track builder.
                    dynamicRollMapWindow = new nqWPFRollMapWindow(143, nqPresentation.MinimizedWindowIconTop, 128, 64)
                    {
                        Title = "Dynamic Roll Map",
                        WindowStyle = System.Windows.WindowStyle.ToolWindow,
                        Minimum = 0,
                        Maximum = 5,
                        Position = 0,
                        TrackNames = RollmapTrackBuilder.Instance.TrackNames,
                        ExtraTracks = RollmapTrackBuilder.Instance.NumberOfTracks
                    };

                    dynamicRollMapWindow.Topmost = true;
                    dynamicRollMapWindow.Left = 0;
                    dynamicRollMapWindow.Top = 54;
                    dynamicRollMapWindow.Width = 1024;
                    dynamicRollMapWindow.Closing += dynamicRollMapWindow_CollapsingOrClosing;
                    dynamicRollMapWindow.DefectSelected += dynamicRollMap_DefectSelected;
                    dynamicRollMapWindow.EventSelected += dynamicRollMapWindow_EventSelected;
                    dynamicRollMapWindow.FreezeClicked += dynamicRollMap_FreezeClicked;
                    dynamicRollMapWindow.EvtRelease += dynamicRollMap_EvtRelease;
                    dynamicRollMapWindow.NullResetClicked += RepeatCountResetEventHandler;

                    // responsible for selection handling
                    DefectPresentersRegistrarInstance.Presenter = dynamicRollMapWindow;
                    BookmarksPresentersRegistrarInstance.RegisterPresenter(dynamicRollMapWindow);
                }

                // Values are pushed into the window and then read back into the configuration, so
                // the stored configuration matches what the window holds.
                dynamicRollMapWindow.RollDirection = (RollDirection)GD.SystemSettings.RollmapConfiguration.RollmapDirection;
                dynamicRollMapWindow.LaneArrangement = (LaneArrangement)GD.SystemSettings.RollmapConfiguration.LaneArrangement;
                GD.SystemSettings.RollmapConfiguration.RollmapDirection = (nqRollMapConfiguration.RollmapSettingsRollDirection)dynamicRollMapWindow.RollDirection;
                GD.SystemSettings.RollmapConfiguration.LaneArrangement = (nqRollMapConfiguration.RollmapSettingsLaneArrangement)dynamicRollMapWindow.LaneArrangement;
                dynamicRollMapWindow.MinDefectVisualWidth = GD.SystemSettings.RollmapConfiguration.MinimumVisualDefectSize;
                dynamicRollMapWindow.BookmarksVisibility = GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnRollMapScrollbar;
                // The lane count and roll ticket are set on every call, so a reused window shows
                // the current roll.
                dynamicRollMapWindow.ActiveLanes = GD.Settings.NumberOfLanes;
                dynamicRollMapWindow.ActiveRoll = GD.Production.CurrentRollTicket;
                dynamicRollMapWindow.Show();
                button_DynamicRollMapWindow.Image = Properties.Resources.butShowRollMap;
                button_DynamicRollMapWindow.Enabled = true;

                // With inspection off, the window is shown and then minimised right away.
                if (!GD.Production.InspectionEnabled)
                {
                    MinimizeDynamicRollMapWindow();
                }

                // Live view bookmark markers follow the roll map: they are shown according to the
                // configuration while the roll map runs, and hidden otherwise.
                if (strobeWindowWPF != null)
                {
                    strobeWindowWPF.SetBookmarksVisibility(
                        GD.SystemSettings.RollmapConfiguration.ShowBookmarksOnLiveViewScreen,
                        GD.SystemSettings.RollmapConfiguration.HideWebDisplacementIndicator);
                }
            }
            else if (strobeWindowWPF != null)
            {
                strobeWindowWPF.SetBookmarksVisibility(false, false);
            }
        }

        /// <summary>
        /// Unregisters the presenters first, so nothing is presented to a closing window. It then
        /// requests a real close and waits for the Closing handler's deferred callback to set the
        /// field to null. Messages are pumped in the meantime so that callback can run.
        /// </summary>
        private void DestroyDynamicRollMapWindow()
        {
            if (dynamicRollMapWindow != null)
            {
                DefectPresentersRegistrarInstance.Presenter = null;
                BookmarksPresentersRegistrarInstance.UnregisterPresenter(dynamicRollMapWindow);
                dynamicRollMapWindow.CloseAction = TubeWpfControls.CloseAction.Close;
                dynamicRollMapWindow.Close();

                while (dynamicRollMapWindow != null)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Only clicks on the measurement track are handled. The results stored for that event are
        /// loaded into the measurement window, which is switched to offline mode to show stored
        /// values.
        /// </summary>
        private void dynamicRollMapWindow_EventSelected(double errorPosition, int track, int eventStorageIndex, int lane, int defectStorageIndex)
        {
            if (track == (int)RollmapTrackBuilder.Instance.MeasurementTrackId)
            {
                nqRollMeasurementDefect[] measurementDefects = GD.Production.ActiveRollDefectHistory.GetMeasurementDefects(eventStorageIndex);

                for (int index = 0; index < measurementDefects.Length; index++)
                {
                    measurementResultsWindow.SetOfflineResultEntry(index, measurementDefects[index].ErrorCode, measurementDefects[index].Result, eventStorageIndex);
                }

                measurementResultsWindow.Offline = true;
                measurementResultsWindow.BringToFront();
            }
        }

        /// <summary>
        /// CloseAction decides what a close request does. Collapse and DoNotCloseJustMinimize
        /// cancel the close; Close lets it proceed and releases the window. UI changes are posted
        /// at background priority to the window's dispatcher, so they run after this event handler
        /// returns.
        /// </summary>
        private void dynamicRollMapWindow_CollapsingOrClosing(object sender, CancelEventArgs e)
        {
            switch (dynamicRollMapWindow.CloseAction)
            {
                default:
                    break;

                case TubeWpfControls.CloseAction.Collapse:
                    {
                        e.Cancel = true;
                        this.dynamicRollMapWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                        new DispatcherOperationCallback(delegate (object arg)
                                        {
                                            this.dynamicRollMapWindow.Visibility = Visibility.Collapsed;
                                            button_DynamicRollMapWindow.Image = TubeScan.Properties.Resources.butHideRollMap;

                                            return null;
                                        }), null);

                        break;
                    }

                case TubeWpfControls.CloseAction.DoNotCloseJustMinimize:
                    {
                        // Only the button image changes here. The window's own state is left as it
                        // is.
                        e.Cancel = true;
                        this.dynamicRollMapWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                        new DispatcherOperationCallback(delegate (object arg)
                                        {
                                            button_DynamicRollMapWindow.Image = TubeScan.Properties.Resources.butHideRollMap;
                                            return null;
                                        }), null);

                        break;
                    }

                case TubeWpfControls.CloseAction.Close:
                    {
                        // Presenters are unregistered immediately. The field is set to null later
                        // in the dispatcher callback, which ends the wait loop in
                        // DestroyDynamicRollMapWindow.
                        DefectPresentersRegistrarInstance.Presenter = null;
                        BookmarksPresentersRegistrarInstance.UnregisterPresenter(this.dynamicRollMapWindow);

                        this.dynamicRollMapWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                        new DispatcherOperationCallback(delegate (object arg)
                                        {
                                            this.dynamicRollMapWindow.Visibility = Visibility.Collapsed;
                                            button_DynamicRollMapWindow.Image = TubeScan.Properties.Resources.butHideRollMap;
                                            button_DynamicRollMapWindow.Enabled = false;
                                            this.dynamicRollMapWindow = null;

                                            return null;
                                        }), null);

                        break;
                    }
            }
        }

        /// <summary>
        /// Toggles the window. A window that is not visible becomes visible and active; a visible
        /// one goes through Close, whose effect depends on the current CloseAction.
        /// </summary>
        private void button_DynamicRollMapWindow_Click(object sender, EventArgs e)
        {
            if (dynamicRollMapWindow != null)
            {
                dynamicRollMapWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                new DispatcherOperationCallback(delegate (object arg)
                                {
                                    if (this.dynamicRollMapWindow.Visibility != Visibility.Visible)
                                    {
                                        button_DynamicRollMapWindow.Image = TubeScan.Properties.Resources.butShowRollMap;
                                        this.dynamicRollMapWindow.Visibility = Visibility.Visible;
                                        this.dynamicRollMapWindow.Activate();
                                    }
                                    else
                                    {
                                        dynamicRollMapWindow.Close();
                                    }

                                    return null;
                                }), null);
            }
        }

        /// <summary>
        /// A true value queues a continue-from-roll-map task and restores the default live view.
        /// With distance monitoring on, it also takes the measurement window out of offline mode. A
        /// false value is ignored.
        /// </summary>
        private void dynamicRollMap_FreezeClicked(bool isFrozen)
        {
            if (isFrozen)
            {
                SequentialTasks.ConcurrentTasks.Add(new SpecialFromRollMapContinueTask());
                SequentialTasks.ConcurrentTasks.Add(new SpecialShowLastDefaultLiveViewTask());

                if (distanceMonitoring.Enabled)
                {
                    measurementResultsWindow.Offline = false;
                }
            }
        }

        /// <summary>
        /// A release queues only the continue task, without restoring the live view.
        /// </summary>
        private void dynamicRollMap_EvtRelease()
        {
            SequentialTasks.ConcurrentTasks.Add(new SpecialFromRollMapContinueTask());
        }

        private void dynamicRollMap_DefectSelected(SelectedDefectEntry selectedEntry)
        {
            // The waste mask for the defect's position is looked up in the defect data and passed
            // along with both indices.
            if (!SelectedDefectToDynamicRollMapProcessingClassObject(selectedEntry.DefectStorageIndex, selectedEntry.EventStorageIndex,
                DefectsDataInstance.GetWasteMask(selectedEntry.DefectPosition)))
            {
                return;
            }

            // The indices are remembered only when the processing object exists and accepted the
            // selection.
            lastDefectSelectedDefectStorageIndex = selectedEntry.DefectStorageIndex;
            lastDefectSelectedEventStorageIndex = selectedEntry.EventStorageIndex;
        }

        private bool SelectedDefectToDynamicRollMapProcessingClassObject(int defectStorageIndex, int eventStorageIndex, uint wasteMask)
        {
            if (this.dynamicRollMapProcessingClassObject == null)
            {
                return false;
            }

            this.dynamicRollMapProcessingClassObject.SelectStorageIndicies(defectStorageIndex, eventStorageIndex, wasteMask);

            return true;
        }

        private void ShowDynamicRollMap()
        {
            if (this.dynamicRollMapWindow != null)
            {
                this.dynamicRollMapWindow.VisualRestore();
            }
        }

        /// <summary>
        /// Does nothing while no roll map window exists, as when the roll map is disabled.
        /// </summary>
        private void MinimizeDynamicRollMapWindow()
        {
            if (this.dynamicRollMapWindow != null)
            {
                this.dynamicRollMapWindow.VisualMinimize();
            }
        }

        private void MinimizeMeasurementResults()
        {
            // The window is hidden only while distance monitoring and inspection are both on.
            if (distanceMonitoring.Enabled && GD.Production.InspectionEnabled && measurementResultsWindow != null)
            {
                measurementResultsWindow.Hide();
            }
        }

        public void MinimizeGraphicalDefectQueue()
        {
            // Does nothing while no defect queue window exists.
            if (wpfDefectQueueWindow != null)
            {
                wpfDefectQueueWindow.VisualMinimize();
            }
        }
    }
}
