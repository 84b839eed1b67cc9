/*
 * Runs the main form's defect queue windows, the QLink rewinder workflow, the PDF report dialogs
 * and the mouse dragging of the registration sample zone and the reference image. The defect queue
 * windows are built once and then shown or hidden by system provider notifications. Rewinder sync
 * events fill two workflow repeat queues, and entries whose trigger repeat has been reached are
 * turned into line positions in the final-stop and defect signal queues. Report creation chains a
 * report window, an operator selection window, PDF creation and a modal viewer. The window fields,
 * the GD globals and the mouseDown and mouse position fields are shared by these handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using AuxiliaryFunctions;
using Brilato.Pdf;
using TubeBase;
using TubeBase.ImageProcessing;
using TubeContracts;
using TubeContracts.Configuration;
using TubeForms;
using TubeHardware;
using TubeLog;
using TubeResources;
using TubeRollHistory;
using TubeStorage;
using TubeSystem;
using TubeSystem.Objects;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeUtilities;
using TubeWpfControls;
using TubeWpfControls.DefectQueue;
using TubeWpfControls.Workflow;
using Image = TubeBase.ImageProcessing.Image;

namespace TubeScan
{
	public partial class TubeScanMain : System.Windows.Forms.Form, nqIHardwareInfo
	{
		#region Defect queue

		/// <summary>
		/// Minimizes the measurement results, dynamic roll map and graphical defect queue windows
		/// one after another.
		/// </summary>
		private void MinimizeDynamicWindows()
		{
			MinimizeMeasurementResults();
			MinimizeDynamicRollMapWindow();
			MinimizeGraphicalDefectQueue();
		}

		/// <summary>
		/// Builds the queue windows only when production runs a defect queue. The null checks keep
		/// repeated calls from creating second windows or subscribing the handlers twice.
		/// </summary>
		private void CreateDefectQueues()
		{
			if (GD.Production.RunDefectQueue)
			{
				if (wpfDefectQueueWindow == null)
				{
                    // The WPF window is bound to the same production error queue, qErrorQueue, as
                    // the forms queue created below. It also receives the camera resolution in
                    // millimetres and stays on top.
                    wpfDefectQueueWindow = new nqWPFDefectQueueWindow(399, nqPresentation.MinimizedWindowIconTop, 128, 64, GD.SystemSettings.DefectQueueConfiguration, GD.Production.qErrorQueue, GD.Settings.CameraResolution_mm){
                                                                          Topmost = true,
                                                                          Title = "Defect Queue"               
                                                                      };
					wpfDefectQueueWindow.DefectSelected += DefectQueueWindow_EvtPositionSelected;
					// Both queue windows send position selections and clear requests to the same
					// two handlers.
					wpfDefectQueueWindow.ClearDefectAndRewinderControlQueuesEvent += defectQueue_ClearDefectAndRewinderControlQueuesEvent;
					// These request events let the window pull live counters on each update
					// instead of being given them: accumulated and processed camera lines, total
					// repeat count, average repeat length and camera-to-target distance.
					wpfDefectQueueWindow.GetAccumulatedLinesEvent += EvtGetAccumulatedCameraLine;
					wpfDefectQueueWindow.GetRepeatCounterTotalEvent += EvtGetTotalRepeatCounterTotal;
					wpfDefectQueueWindow.GetProcessedLinesEvent += EvtGetProcessedLines;
					wpfDefectQueueWindow.GetAvgRepeatLengthEvent += EvtGetAverageRepeatLength_lines;
					wpfDefectQueueWindow.GetCurrentTargetDistanceLinesEvent += EvtGetCurrentCameraToTarget_lines;
				}
				// This runs on every call, not only when the window is first created. The update
				// timer is started after the window is shown, and the window is visually minimized
				// while inspection is off.
				if (GD.Production.ShowGraphicalPlacementQueue)
				{
					wpfDefectQueueWindow.Show();
					wpfDefectQueueWindow.StartUpdateTimer();
					if (!GD.Production.InspectionEnabled)
					{
						wpfDefectQueueWindow.VisualMinimize();
					}
				}

                // The forms-based queue is only created and wired here. Nothing in this method
                // shows it.
                if (defectQueueWindow == null)
				{
                    defectQueueWindow = new nqDefectQueueWindow(GD.Production.qErrorQueue);
                    defectQueueWindow.EvtPositionSelected += DefectQueueWindow_EvtPositionSelected;
                    defectQueueWindow.ClearDefectAndRewinderControlQueuesEvent += defectQueue_ClearDefectAndRewinderControlQueuesEvent;
				}
            }
		}

		/// <summary>
		/// Does nothing if the graphical queue was never created.
		/// </summary>
		private void ResetGraphicalDefectQueue()
		{
			if (wpfDefectQueueWindow != null)
			{
				wpfDefectQueueWindow.ResetQueue();
			}
		}
		#endregion

		/// <summary>
		/// Resets repeat-dependent state after a repeat length change. It requests a label top
		/// correction only when auto matrix detection is on, discards the zone pixel map, resets
		/// the repeat count and informs the graphical queue.
		/// </summary>
		private void OnRepeatLengthChanged()
		{
			bool autoMatrixDetectionEnabled = GD.SystemSettings.ZoneProcessingConfiguration.AutoMatrixDetectionSettings.Enabled;
			labelTopCorrectionRequested = autoMatrixDetectionEnabled;
			GD.Production.ZoneProcessing.DiscardZonePixelMap(false);
			// With a reference image loaded and auto matrix detection enabled, the lane layout
			// falls back to a single lane.
			if (GD.Production.ReferenceImagePresent && autoMatrixDetectionEnabled)
			{
				CreateNewLanes(1);
			}
			RepeatCountResetEventHandler(false);
			if (wpfDefectQueueWindow != null)
			{
				wpfDefectQueueWindow.SetNewRepeatLength();
			}
		}

		private void OnTargetPositionChanged()
		{
			if (wpfDefectQueueWindow != null)
			{
				wpfDefectQueueWindow.SetNewTargetPosition();
			}
		}

		/// <summary>
		/// When the queue is allowed, the choice of which queue to show is left to
		/// DefectQueueSwitched. Otherwise both queue windows are hidden.
		/// </summary>
		private void SystemProvider_ShowDefectQueueChanged()
		{
			if (GD.Production.AllowDefectQueue)
			{
				SystemProvider_DefectQueueSwitched();
			}
			else
			{
				HideDefectQueue();
				StopAndHideGraphicalDefectQueue();
			}
		}

		/// <summary>
		/// The graphical queue is shown only if the queue is allowed and the placement queue is
		/// configured, and then the forms queue is hidden. In the other branch the graphical queue
		/// is stopped, but the forms queue is not shown here.
		/// </summary>
		private void SystemProvider_DefectQueueSwitched()
		{
			if (GD.Production.AllowDefectQueue && GD.SystemSettings.DefectQueueConfiguration.UsePlacementQueue)
			{
				StartAndShowGraphicalDefectQueue();
				HideDefectQueue();
			}
			else
			{
				StopAndHideGraphicalDefectQueue();
			}
		}

		/// <summary>
		/// Stops the update timer before hiding the window. Does nothing if the window was never
		/// created.
		/// </summary>
		private void StopAndHideGraphicalDefectQueue()
		{
			if (wpfDefectQueueWindow != null)
			{
				wpfDefectQueueWindow.StopUpdateTimer();
				wpfDefectQueueWindow.Hide();
			}
		}

		/// <summary>
		/// Mirror of StopAndHideGraphicalDefectQueue: starts the timer, then shows the window. Does
		/// nothing without a created window.
		/// </summary>
		private void StartAndShowGraphicalDefectQueue()
		{
			if (wpfDefectQueueWindow != null)
			{
				wpfDefectQueueWindow.StartUpdateTimer();
				wpfDefectQueueWindow.Show();
			}
		}
        
        #region Workflow

        /// <summary>
        /// Builds the rewinder window only under a QLink rewinder license and only once, so the six
        /// event subscriptions below are never duplicated.
        /// </summary>
        private void CreateQLinkWindow()
        {
            if (tsProductionLicense.IsQLinkRewinder && (QLinkRewinder == null))
            {
                QLinkRewinder =new WPFQLinkRewinder(GD.Memory.mRewinderBuffers, 
                    GD.SystemSettings.QLinkClientConfiguration.RetroSpectRatio,
                    GD.Production.MachineStopped,
                    false){ Title = "QLink Rewinder" };
                QLinkRewinder.Width = 1024;

                QLinkRewinder.OnHide += QLinkRewinder_OnHide;
                QLinkRewinder.EventTargetSynced += QLinkRewinder_TargetSynced;
                QLinkRewinder.EventTargetReSynced += QLinkRewinder_TargetReSynced;
                QLinkRewinder.RollLoaded += QLinkRewinder_RollLoaded;
                QLinkRewinder.RollUnloaded += QLinkRewinder_RollUnloaded;
                QLinkRewinder.SkipDefect += QLinkRewinder_SkipDefect;
            }
        }

        /// <summary>
        /// Full sync with the rewinder. RewinderIsSynced stays false while both workflow queues are
        /// rebuilt from one snapshot of line and repeat counters. Translated signals already in the
        /// production queues are removed first, so old and new positions cannot mix. The final
        /// argument is false for the final-stop queue and true for the defect signal queue. Entries
        /// that are already due are translated at once, before the flag is set back to true.
        /// </summary>
        private void QLinkRewinder_TargetSynced(DefectsData defectsData, 
                                                RewinderSyncInfo syncInfo,
                                                RollTicket roll)
        {
            GD.Production.RewinderIsSynced = false;
            RemoveWorkflowSignalsFromQueues();
            WorkflowFinalStopQueue.PopulateQueue(GD.Production.DynRepeatHeight.AverageValue, 
                GD.Statistic.AccumulatedLines[0], 
                GD.Production.ActiveRollDefectHistory.RepeatCounterTotal, 
                GD.Statistic.ProcessedLines, 
                GD.Settings.CurrentCameraToTarget_lines, 
                GD.Settings.CurrentCameraToDefect_lines, 
                GD.SystemSettings.QLinkClientConfiguration.WorkflowToTarget_lines, 
                GD.SystemSettings.QLinkClientConfiguration.WorkflowToWaste_lines, 
                GD.SystemSettings.QLinkClientConfiguration.CameraToWaste_lines, 
                defectsData, 
                roll.RepeatConfig.LaneCount, 
                syncInfo,false);
            WorkflowDefectSignalQueue.PopulateQueue(GD.Production.DynRepeatHeight.AverageValue,
                GD.Statistic.AccumulatedLines[0], 
                GD.Production.ActiveRollDefectHistory.RepeatCounterTotal, 
                GD.Statistic.ProcessedLines, 
                GD.Settings.CurrentCameraToTarget_lines, 
                GD.Settings.CurrentCameraToDefect_lines, 
                GD.SystemSettings.QLinkClientConfiguration.WorkflowToTarget_lines, 
                GD.SystemSettings.QLinkClientConfiguration.WorkflowToWaste_lines, 
                GD.SystemSettings.QLinkClientConfiguration.CameraToWaste_lines,
                defectsData,
                roll.RepeatConfig.LaneCount,
                syncInfo,
                true);
            TranslateWorkflowFinalStopSignalsWithinTargetDistance();
            TranslateWorkflowDefectSignalsWithinTargetDistance();
            GD.Production.RewinderIsSynced = true;
        }
        
        /// <summary>
        /// Resync keeps the existing workflow entries and only shifts them to the new sync
        /// position. It does not repopulate the queues. Translated signals are then removed and
        /// rebuilt in the same order as in a full sync.
        /// </summary>
        private void QLinkRewinder_TargetReSynced(DefectsData defectsData, RewinderSyncInfo syncInfo, RollTicket roll)
        {
            GD.Production.RewinderIsSynced = false;
            RemoveWorkflowSignalsFromQueues();
            WorkflowFinalStopQueue.AdaptNewSyncPosition(syncInfo, false);
            WorkflowDefectSignalQueue.AdaptNewSyncPosition(syncInfo, true);
            TranslateWorkflowFinalStopSignalsWithinTargetDistance();
            TranslateWorkflowDefectSignalsWithinTargetDistance();
            GD.Production.RewinderIsSynced = true;
        }

        /// <summary>
        /// Consumes final-stop entries from the head of the queue while the roll's total repeat
        /// count has reached each entry's stop enqueue repeat. Entries are still taken with Next
        /// when rewinder control is off, so they are dropped, not kept for later.
        /// </summary>
        private void TranslateWorkflowFinalStopSignalsWithinTargetDistance()
        {
            nqWorkflowSignalRepeat sig = WorkflowFinalStopQueue.Peek();
            while (sig != null && 
                   (GD.Production.ActiveRollDefectHistory.RepeatCounterTotal >=
                    sig.EnqueueStopSignalOnRepeatNumber))
            {
                if (GD.Settings.UseRewinderControl)
                {
                    // The line position comes from the stop target repeat and the target position.
                    // The defect position is truncated to int for the production queue.
                    long workFlowSignalPosition = nqCalc.CalculateWorkflowSignalPosition_lines(sig.StopTargetRepeat,
                        sig.TargetPosition_lines);
                    InsertWorkflowSignalInQueue(GD.Production.qFinalStop,
                        workFlowSignalPosition,
                        (int)sig.DefectPosition);
                }
                sig = WorkflowFinalStopQueue.Next();
            }
        }

        /// <summary>
        /// Same loop as the final-stop translation, but driven by the defect enqueue repeat number
        /// and writing into qDefects when defect signal control is enabled.
        /// </summary>
        private void TranslateWorkflowDefectSignalsWithinTargetDistance()
        {
            nqWorkflowSignalRepeat sig = WorkflowDefectSignalQueue.Peek();
            while (sig != null &&
                (GD.Production.ActiveRollDefectHistory.RepeatCounterTotal >=
                 sig.EnqueueDefectSignalOnRepeatNumber))
            {
                if (GD.Settings.UseDefectSignalControl)
                {
                    double workFlowDefectSignalPosition = 0.0f;
                    // Position in lines = (DefectTargetRepeat - RepeatCounterTotal) * average
                    // repeat height + (ProcessedLines - TargetPosition_lines). Example: target
                    // repeat 105, total 100, average 2000 lines, processed 50000, target position
                    // 48000 gives 5*2000 + 2000 = 12000. The value is truncated to long when it is
                    // inserted.
                    workFlowDefectSignalPosition = sig.DefectTargetRepeat - GD.Production.ActiveRollDefectHistory.RepeatCounterTotal;
                    workFlowDefectSignalPosition *= GD.Production.DynRepeatHeight.AverageValue;
                    workFlowDefectSignalPosition += GD.Statistic.ProcessedLines - sig.TargetPosition_lines;
                    InsertWorkflowSignalInQueue(GD.Production.qDefects, (long)workFlowDefectSignalPosition, 
                        (int)sig.DefectPosition);
                }
                sig = WorkflowDefectSignalQueue.Next();
            }
        }

        /// <summary>
        /// A roll load always marks the rewinder as unsynced, so a later TargetSynced is needed.
        /// Repeat height and lane reconfiguration are skipped entirely while a debugger is
        /// attached.
        /// </summary>
        private void QLinkRewinder_RollLoaded(RollTicket roll)
        {
            GD.Production.RewinderIsSynced = false;
            if (!Debugger.IsAttached)
            {
                if (GD.Settings.PhysicalRepeatHeight_mm != roll.RepeatConfig.RepeatHeight)
                {
                    SetNewRepeatHeight_mm(roll.RepeatConfig.RepeatHeight);
                }

                // Lanes are rebuilt only when the roll gives a positive lane count that differs
                // from the current one. Inspection is deactivated first if it is running.
                if (roll.RepeatConfig.LaneCount != GD.Settings.NumberOfLanes &&
                    roll.RepeatConfig.LaneCount > 0)
                {
                    if (GD.Production.InspectionEnabled)
                    {
                        DeactivateInspection(false, false);
                    }
                    CreateNewLanes(roll.RepeatConfig.LaneCount);
                    // Lane geometry is copied only if the roll supplies at least LaneCount lane
                    // entries. Otherwise the lanes keep the layout that CreateNewLanes gave them.
                    if (roll.RepeatConfig.Lanes != null &&
                        roll.RepeatConfig.Lanes.Length >= roll.RepeatConfig.LaneCount)
                    {
                        // Lane positions are scaled to the reference picture box width and
                        // truncated to int pixels.
                        RepeatConfig config = roll.RepeatConfig.ScaleToWidth(pictureBox_ReferenceImage.Width);
                        for (int laneNr = 0; laneNr < config.LaneCount; laneNr++)
                        {
                            GD.Settings.Lanes[laneNr].left_pos = (int)config.Lanes[laneNr].Left;
                            GD.Settings.Lanes[laneNr].width    = (int)config.Lanes[laneNr].Width;
                        }

                        // The boundaries span from the first lane's left edge to the last lane's
                        // right edge. Example: first lane left 10, last lane left 230 with width
                        // 100 gives boundaries 10 and 330.
                        GD.Settings.LeftLaneBoundary = GD.Settings.Lanes[0].left_pos;
                        GD.Settings.RightLaneBoundary = GD.Settings.Lanes[roll.RepeatConfig.LaneCount - 1].left_pos +
                            GD.Settings.Lanes[roll.RepeatConfig.LaneCount - 1].width;
                    }

                    RefreshLaneDividers(true);
                }
            }
        }

        /// <summary>
        /// Unloading clears both workflow queues and any signals already translated into the
        /// production queues, and leaves the rewinder unsynced.
        /// </summary>
        private void QLinkRewinder_RollUnloaded()
        {
            GD.Production.RewinderIsSynced = false;
            WorkflowDefectSignalQueue.Clear();
            WorkflowFinalStopQueue.Clear();
            RemoveWorkflowSignalsFromQueues();
        }

        /// <summary>
        /// Returns true if any enabled control skipped the defect. For each control, the
        /// untranslated workflow queue is tried first with its repeat index. Because ||
        /// short-circuits, the live production queue is tried only if that fails. The result is
        /// false when neither control is enabled.
        /// </summary>
        private bool QLinkRewinder_SkipDefect(SelectedDefectEntry obj) {
            bool ok = false;
            if (GD.Settings.UseDefectSignalControl)
            {
                ok |= (WorkflowDefectSignalQueue.MarkDefectAsSkipped(obj.DefectPosition,
                    GD.Settings.CurrentCameraToDefectRepeatIndex) || GD.Production.qDefects.SkipWorkflowSignal((int)obj.DefectPosition));
            }

            if (GD.Settings.UseRewinderControl)
            {
                ok |= WorkflowFinalStopQueue.MarkDefectAsSkipped(obj.DefectPosition,
                    GD.Settings.CurrentCameraToTargetRepeatIndex) || GD.Production.qFinalStop.SkipWorkflowSignal((int)obj.DefectPosition);
            }

            return ok;
        }

        /// <summary>
        /// When the rewinder window hides, the dynamic roll map is put back on top if it exists.
        /// </summary>
        private void QLinkRewinder_OnHide() {
            if (dynamicRollMapWindow != null) dynamicRollMapWindow.Topmost = true;
        }

        /// <summary>
        /// The first call creates and shows the rewinder window. Later calls make the existing
        /// window visible again and bring it to the top.
        /// </summary>
        private void CreateOrStartQLinkClient()
        {
            if(QLinkRewinder == null)
            {
                CreateQLinkWindow();
                QLinkRewinder.Show();
            }
            else
            {
                QLinkRewinder.Visibility = Visibility.Visible;
                QLinkRewinder.Topmost = true;
            }
        }

		/// <summary>
		/// A new window starts with the no-job text. An existing window is reset to the currently
		/// loaded job name.
		/// </summary>
		private void CreateOrResetWorkflowNetCounterWindow()
		{
			if (orderNetCounterWindow == null)
			{
				orderNetCounterWindow = new WPFOrderNetCountersWindow(UserMessages.NO_JOB);
            }
			else
			{
				orderNetCounterWindow.ResetOrderData(GD.Production.CurrentlyLoadedJobName);
			}
		}

        /// <summary>
        /// Makes sure the counter window exists, reloads it for the current job and refreshes the
        /// button text. It returns the job's roll counter reported by ReloadOrderData.
        /// </summary>
        private int CreateAndReloadWorkflowNetCounterWindow()
        {
            CreateWorkflowNetCounterWindow();
            int currentJobRollCounter = orderNetCounterWindow.ReloadOrderData(GD.Production.CurrentlyLoadedJobName);
            SetWorkflowCounterText();
            return currentJobRollCounter;
        }

		private void CreateWorkflowNetCounterWindow()
		{
			if (orderNetCounterWindow == null)
			{
				orderNetCounterWindow = new WPFOrderNetCountersWindow(UserMessages.NO_JOB);
			}
		}

		/// <summary>
		/// Net labels are shown only when length display is off and label counting is on. Otherwise
		/// net repeats are formatted by GD.RepeatCounterToText.
		/// </summary>
		private void SetWorkflowCounterText()
		{
			if (!GD.Settings.ShowLengthInsteadOfRepeatCount && GD.Settings.UseLabelCountInsteadOfRepeatCount)
			{
				button_WorkflowLabels.Text = orderNetCounterWindow.TotalNettoLabels.ToString();
			}
			else
			{
				button_WorkflowLabels.Text = GD.RepeatCounterToText(orderNetCounterWindow.TotalNettoRepeats);
			}
		}

        #endregion
		#region Report Creation
		/// <summary>
		/// Requests a report for the active roll with the current roll counter, no owner, no roll
		/// number increment and history version 2.
		/// </summary>
		private void totalCountWindow_CreateAndShowPdfReportEventHandler()
		{
			PdfRollDefectHistory pdfRollDefectHistory = GD.Production.ActiveRollDefectHistory;
			AskToCreateAndShowPdfReport(GD.Production.RollCounter, null, pdfRollDefectHistory, false, nqRollHistoryVersion.RollHistoryVersion2);
		}

		/// <summary>
		/// Closes any open operator or report dialog before opening a new one. The version 2
		/// history copy is taken only when no report window was already open, so reopening keeps
		/// the earlier copy. The increment flag is stored as 0 or 1 and is added to the roll number
		/// once an operator is selected.
		/// </summary>
		private void AskToCreateAndShowPdfReport(int aRollCounter, Form aOwner, PdfRollDefectHistory rollDefectHistoryToCreateReportFrom, bool aIncrementRollNumberAfterCreatePdf, nqRollHistoryVersion aHistoryVersion)
		{
			if (selectOperatorWindow != null)
			{
				selectOperatorWindow.Close();
				selectOperatorWindow = null;
			}
            if (createReportWindow != null)
            {
                createReportWindow.Close();
                createReportWindow = null;
            }
            else if(aHistoryVersion == nqRollHistoryVersion.RollHistoryVersion2)
            {
                GD.Production.CopyRollDefectHistory.CopyFrom(rollDefectHistoryToCreateReportFrom);
            }
			incrementRollNumberAfterCreatePdf = aIncrementRollNumberAfterCreatePdf ? 1 : 0;
			createReportWindow = new nqCreateReportWindow(aRollCounter, GD.Production.CurrentlyLoadedJobNameOrNoName, (int)aHistoryVersion)
			{
				Owner = aOwner
			};
			// Delegate.Combine adds these handlers to any that are already attached to OK and
			// Cancel.
			createReportWindow.OK = (FormAction)Delegate.Combine(createReportWindow.OK, new FormAction(createReportWindowOK));
			createReportWindow.Cancel = (FormAction)Delegate.Combine(createReportWindow.Cancel, new FormAction(createReportWindowCancel));
			createReportWindow.Show();
		}

		/// <summary>
		/// OK on the report window does not close it. It re-enables the owner and opens operator
		/// selection owned by the report window, which is closed only after the operator choice.
		/// </summary>
		private void createReportWindowOK(Form Owner, Form Self)
		{
			if (Owner != null)
			{
				Owner.Enabled = true;
			}
			if (Self != null)
			{
				selectOperatorWindow = new nqSelectOperatorWindow
				{
					Owner = createReportWindow
				};
				selectOperatorWindow.OK = (FormAction2)Delegate.Combine(selectOperatorWindow.OK, new FormAction2(selectOperatorWindowOk));
				selectOperatorWindow.Cancel = (FormAction)Delegate.Combine(selectOperatorWindow.Cancel, new FormAction(selectOperatorWindowCancel));
				selectOperatorWindow.Show();
			}
		}

		/// <summary>
		/// Closes the report window and clears its field so a later request starts fresh.
		/// </summary>
		private void createReportWindowCancel(Form Owner, Form Self)
		{
			if (Owner != null)
			{
				Owner.Enabled = true;
			}
			if (Self != null)
			{
				Self.Close();
			}
			createReportWindow = null;
		}

		/// <summary>
		/// Completes the chain. The job name and roll number are read before both windows are
		/// closed. RollCounter becomes the chosen roll number plus the stored increment, for
		/// example 7 + 1 = 8. The history is chosen by the version kept on the report window.
		/// </summary>
		private void selectOperatorWindowOk(nqCreateReportWindow Owner, Form Self)
		{
			if (Owner != null && Owner.Owner != null)
			{
				Owner.Owner.Enabled = true;
			}
			if (Self != null)
			{
				nqCreateReportWindow nqCreateReportWindow = Owner;
				string jobNameForReport = nqCreateReportWindow.JobNameForReport;
				int rollNumber = nqCreateReportWindow.RollNumber;
				GD.Production.RollCounter = rollNumber + incrementRollNumberAfterCreatePdf;
				Self.Close();
				selectOperatorWindow = null;
				Owner.Close();
				createReportWindow = null;
				PdfRollDefectHistory pdfRollDefectHistory = GD.Production.GetHistory((nqRollHistoryVersion)Owner.HistoryVersion);

                CultureInfo prev = UserMessages.Culture;
                bool AZerstoert = false;
                string tempFilePath;
                try
                {

                    // For Japanese or Chinese UI cultures, UserMessages.Culture is swapped for
                    // cultureSubsitution while the English PDF is created. The finally block
                    // restores the previous culture even if creation throws.
                    if (prev.TwoLetterISOLanguageName == "ja" || prev.TwoLetterISOLanguageName == "zh")
                    {
                        AZerstoert = true;
                        UserMessages.Culture = cultureSubsitution;
                    }
                    tempFilePath = nqPdfReportCreator.CreatePdfReport(pdfRollDefectHistory, jobNameForReport, rollNumber.ToString(), PdfTextLanguage.English);
                }
                finally
                {
                    if (AZerstoert)
                    {
                        UserMessages.Culture = prev;
                    }
                }

                // The generated temporary PDF is shown in a modal viewer.
                nqPdfViewerControlWindow viewerWnd = new nqPdfViewerControlWindow(tempFilePath);
				nqWindowManager.Instance.ShowModal(viewerWnd);
			}
		}

		/// <summary>
		/// Cancel at operator selection closes both dialogs, re-enables the report window's owner
		/// and clears both fields.
		/// </summary>
		private void selectOperatorWindowCancel(Form Owner, Form Self)
		{
			if (Owner != null && Owner.Owner != null)
			{
				Owner.Owner.Enabled = true;
			}
			if (Self != null)
			{
				Self.Close();
			}
			if (Owner != null)
			{
				Owner.Close();
			}
			createReportWindow = null;
			selectOperatorWindow = null;
		}
		#endregion
		#region Window Event Handlers
		/// <summary>
		/// Detaches all three handlers so the closed window holds no references back to this form.
		/// It then clears the field and raises the after-dialog-closed notification with the
		/// window's name.
		/// </summary>
		private void repeatOverflowWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			repeatOverflowWindow.ResetEvent -= RepeatCountResetEventHandler;
			repeatOverflowWindow.CreateAndShowPdfReportEvent -= totalCountWindow_CreateAndShowPdfReportEventHandler;
			repeatOverflowWindow.FormClosed -= repeatOverflowWindow_FormClosed;
			repeatOverflowWindow = null;
			GD.SystemProvider.RaiseAfterDialogClosedEventEvent("RepeatOverflowWindow");
		}

		/// <summary>
		/// Same cleanup as for the repeat overflow window, but without raising the
		/// after-dialog-closed notification.
		/// </summary>
		private void totalCountWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			totalCountWindow.ResetEvent -= RepeatCountResetEventHandler;
			totalCountWindow.CreateAndShowPdfReportEvent -= totalCountWindow_CreateAndShowPdfReportEventHandler;
			totalCountWindow.FormClosed -= totalCountWindow_FormClosed;
			totalCountWindow = null;
		}

		/// <summary>
		/// Creates revision dialog window
		/// </summary>
		private void button_DefectiveRepeats_Click(object sender, EventArgs e)
		{
			// Only one revision window exists at a time. It is brought to the front whether it is
			// new or already open.
			if (defectCountWindow == null)
			{
				defectCountWindow = new nqDefectCountWindow();
				defectCountWindow.FormClosed += defectCountWindow_FormClosed;
				defectCountWindow.Show();
			}
			defectCountWindow.BringToFront();
		}

		/// <summary>
		/// Window handler method for method, that destroys revision dialog
		/// </summary>
		private void defectCountWindow_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Clearing the field lets the next button click create a new window.
			defectCountWindow.FormClosed -= defectCountWindow_FormClosed;
			defectCountWindow = null;
		}
		#endregion
		#region Panel Moveable Blue

		/// <summary>
		/// Resizes the zone and histogram panels from the scaled settings on each paint. The
		/// outline is drawn at width-1 and height-1 so it stays inside the panel, and two red
		/// rectangles one pixel apart mark the sample area inset by the border.
		/// </summary>
		private void panel_RegistrationSampleZone_Paint(object sender, PaintEventArgs e)
		{
			panel_RegistrationSampleZone.Width = (int)GD.Settings.RegistrationSampleZoneOnScreenWidthUIScaled;
			panel_HistogramZone.Width = (int)(GD.Settings.HistogramW * GD.Settings.UserControlWindowScaleWidth);
			panel_RegistrationSampleZone.Height = (int)GD.Settings.RegistrationSampleZoneOnScreenHeightUIScaled;
			float borderWidth = GD.Settings.RegistrationSampleZoneBorderWidthUIScaled;
			float borderHeight = GD.Settings.RegistrationSampleZoneBorderHeightUIScaled;
			float sampleWidth = GD.Settings.RegistrationSampleZoneWidthUIScaled;
			float sampleHeight = GD.Settings.RegistrationSampleZoneHeightUIScaled;
			e.Graphics.FillRectangle(innerBrush, 0, 0, panel_RegistrationSampleZone.Width, panel_RegistrationSampleZone.Height);
			e.Graphics.DrawRectangle(Pens.DarkCyan, 0, 0, panel_RegistrationSampleZone.Width - 1, panel_RegistrationSampleZone.Height - 1);
			e.Graphics.DrawRectangle(Pens.Red, borderWidth, borderHeight, sampleWidth - 1f, sampleHeight - 1f);
			e.Graphics.DrawRectangle(Pens.Red, borderWidth + 1f, borderHeight + 1f, sampleWidth - 3f, sampleHeight - 3f);
		}

		/// <summary>
		/// Records the screen position where the drag starts. Inspection is deactivated as soon as
		/// the zone is grabbed.
		/// </summary>
		private void panel_RegistrationSampleZone_MouseDown(object sender, MouseEventArgs e)
		{
			mouseDown = true;
			mouseDownPositionX = System.Windows.Forms.Control.MousePosition.X;
			mouseDownPositionY = System.Windows.Forms.Control.MousePosition.Y;
			DeactivateInspection(false, false);
		}

		/// <summary>
		/// Moves the panel by the screen-space delta since the last event, then moves the anchor,
		/// so each event applies only its own step. Example: left 100 with the mouse going from 500
		/// to 510 gives 110 before clamping. Once a drag moves, the zoom window is blocked.
		/// </summary>
		private void panel_RegistrationSampleZone_MouseMove(object sender, MouseEventArgs e)
		{
			if (!mouseDown)
			{
				return;
			}
			prohibitRegistrationZoneZoomWindow = true;
			int x = System.Windows.Forms.Control.MousePosition.X;
			int y = System.Windows.Forms.Control.MousePosition.Y;
			int left = panel_RegistrationSampleZone.Left + x - mouseDownPositionX;
			int top = panel_RegistrationSampleZone.Top + y - mouseDownPositionY;
			panel_RegistrationSampleZone_SetLocation(left, top);
			mouseDownPositionX = x;
			mouseDownPositionY = y;
		}

		/// <summary>
		/// Ends the drag, saves the new panel position into the zone settings and repaints the
		/// overlay.
		/// </summary>
		private void panel_RegistrationSampleZone_MouseUp(object sender, MouseEventArgs e)
		{
			mouseDown = false;
			RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged();
			pictureBox_ReferenceImageOverlay.Refresh();
		}

		/// <summary>
		/// Clamps the panel. Horizontally it may overhang the picture by the border width.
		/// Vertically the limits follow the picture's scroll offset, with an extra two thirds of
		/// the panel height above when rotated or below otherwise, plus the border on both sides.
		/// Example: picture top -200, repeat zone 600, panel 90, border 5, not rotated gives 195 to
		/// 775.
		/// </summary>
		private void panel_RegistrationSampleZone_SetLocation(int left, int top)
		{
			int borderWidth = (int)Math.Round(GD.Settings.RegistrationSampleZoneBorderWidthUIScaled);
			int borderHeight = (int)Math.Round(GD.Settings.RegistrationSampleZoneBorderHeightUIScaled);
			panel_RegistrationSampleZone.Left = AuxMath.LimitValue(left, -borderWidth, pictureBox_ReferenceImage.Width - panel_RegistrationSampleZone.Width + borderWidth);
			int min = -pictureBox_ReferenceImage.Top;
			int max = -pictureBox_ReferenceImage.Top + panel_RepeatZone.Height - panel_RegistrationSampleZone.Height;
			if (GD.Settings.RotateLiveImage)
			{
				min -= (int)(0.6666666666666667 * panel_RegistrationSampleZone.Height);
			}
			else
			{
				max += (int)(0.6666666666666667 * panel_RegistrationSampleZone.Height);
			}
			min -= borderHeight;
			max += borderHeight;
			panel_RegistrationSampleZone.Top = AuxMath.LimitValue(top, min, max);
		}

		/// <summary>
		/// The dynamic registration Y and best-match X are rebuilt before the new coordinates are
		/// stored.
		/// </summary>
		private void RecomputeRegistrationSampleZoneXAndRegistrationSampleZoneYAfter_panel_RegistrationSampleZone_LocationHasChanged()
		{
			GD.Production.CreateDynRegistrationY(GD.Settings.CameraRepeatHeightCorrected_lines);
			GD.Production.CreateDynBestMatchX();
            // When the live image is rotated, the offsets are taken from the right and bottom
            // edges instead of the left and top.
            double registrationSampleZoneX = GD.Settings.RotateLiveImage ? (pictureBox_ReferenceImage.Width - panel_RegistrationSampleZone.Right) : panel_RegistrationSampleZone.Left;
			double registrationSampleZoneY = GD.Settings.RotateLiveImage ? (pictureBox_ReferenceImage.Height - panel_RegistrationSampleZone.Bottom) : panel_RegistrationSampleZone.Top;
			// Screen offsets are converted to unscaled units, and the unscaled border is added to
			// reach the sample area origin. Example: left 110, scale 0.5, border 10 gives 230.
			registrationSampleZoneX /= GD.Settings.UserControlWindowScaleWidth;
			registrationSampleZoneY /= GD.Settings.UserControlWindowScaleHeight;
			registrationSampleZoneX += GD.Settings.RegistrationSampleZoneBorderWidth;
			registrationSampleZoneY += GD.Settings.RegistrationSampleZoneBorderHeight;
			GD.Settings.RegistrationSampleZoneX = (int)Math.Round(registrationSampleZoneX);
			GD.Settings.RegistrationSampleZoneY = (int)Math.Round(registrationSampleZoneY);
			// Flags that the reference template images must be rebuilt for the new zone.
			createNewReferenceTemplateImages = true;
		}

		/// <summary>
		/// Starts a vertical-only drag of the reference image, so only Y is recorded. It also
		/// deactivates inspection, hides the shapes and shows the cropped reference bitmap.
		/// </summary>
		private void pictureBox_ReferenceImageOverlay_MouseDown(object sender, MouseEventArgs e)
		{
			if (GD.Production.ReferenceImagePresent)
			{
				mouseDown = true;
				mouseDownPositionY = System.Windows.Forms.Control.MousePosition.Y;
				DeactivateInspection(false, true);
				nqShapeManager1.ShapesSetVisibleState(false);
				pictureBox_ReferenceImage.Image = croppedReferenceImage.Bitmap;
			}
		}

		/// <summary>
		/// Builds a temporary path from the rectangle and reports whether the point falls inside
		/// it. The path is disposed after the test.
		/// </summary>
		private bool HitTest(Rectangle r, System.Drawing.Point p)
		{
			using (GraphicsPath graphicsPath = new GraphicsPath())
			{
				graphicsPath.AddRectangle(r);
				return graphicsPath.IsVisible(p);
			}
		}

		/// <summary>
		/// Scrolls the reference image vertically between 0 and -(image height - repeat zone
		/// height), so no gap shows below it. The registration panel is then clamped again at its
		/// current spot, because its limits depend on the picture's Top. This drag shares mouseDown
		/// with the zone panel drag.
		/// </summary>
		private void pictureBox_ReferenceImageOverlay_MouseMove(object sender, MouseEventArgs e)
		{
			if (GD.Production.ReferenceImagePresent && mouseDown)
			{
				int y = System.Windows.Forms.Control.MousePosition.Y;
				int top = pictureBox_ReferenceImage.Top + y - mouseDownPositionY;
				pictureBox_ReferenceImage.Top = AuxMath.LimitValue(top, -pictureBox_ReferenceImage.Height + panel_RepeatZone.Height, 0);
				panel_RegistrationSampleZone_SetLocation(panel_RegistrationSampleZone.Left, panel_RegistrationSampleZone.Top);
				mouseDownPositionY = y;
			}
		}

		#endregion
	}
}
