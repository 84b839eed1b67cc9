/*
 * Serves production data to remote clients and runs the sequential processing of acquired data. In
 * a server mode, CreateDefectsDataInstanceAsServer opens six WCF services and wires each request
 * event to a handler here. Each handler packs lanes, sizes, roll history, job data or machine
 * counters into a binary stream, or reads in net counters sent by a client. The nested
 * nqDataProcessingClass drains the shared SequentialTasks queue on its own thread, needs a
 * CreateDefaultBlobFilters task before any data task, and hands each task to the owning
 * TubeScanMain. The service hosts, the exposed defect file and the binary type reader are static
 * and shared by all handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.ServiceModel;
using System.Windows.Forms;
using RemotableObjects.WcfService.Implementation;
using RemoteCore.WCF.ClientServer;
using RemoteCore.WCF.Configuration;
using TubeBase;
using TubeHardware;
using TubeInterop;
using TubeLog;
using TubeRollHistory;
using TubeSpeedAlgorithms;
using TubeSystem;
using TubeSystem.Objects;
using TubeSystem.StateManager.Production;
using TubeSystem.Workflow.NetCounters;

namespace TubeScan
{
    public partial class TubeScanMain : Form, nqIHardwareInfo
    {
        private enum StrobeWindowImageSource
        {
            // "Live" images
            LiveImage,
            DefectQueue,
            RollmapDefect
        }

        /// <summary>
        /// Flag values combine: a repeat with both kinds of fault is InspectionDefect |
        /// MeasurementDefect, which is 3, and NoDefect is 0, meaning no bit is set.
        /// </summary>
        [Flags]
        private enum InspectionDefectType
        {
            NoDefect = 0,
            InspectionDefect = 1,
            MeasurementDefect = 2,
        }

        private enum DefectCountButtonClickAction
        {
            Activate,
            Deactivate,
            Nothing
        }

        private enum WorkflowNetCounterButtonViewState
        {
            ShowDifferenceCount,
            ShowNetCounter,
            Nothing
        }

        /// <summary>
        /// Starts with an empty handler, so it can be raised without a null check before anyone
        /// subscribes.
        /// </summary>
        public static event System.Action ReferenceImageUpdated = () => { };

        #region server actions
        /// <summary>
        /// Packs the lane layout in this order: NumberOfLanes as UInt32, the Lanes array length as
        /// int, then left_pos, width and enabled for each lane, and a closing 11u; a reader must
        /// take the fields in the same order.
        /// </summary>
        private static Stream ConfigServer_GetLaneInfoEvt()
        {
            MemoryStream result = new MemoryStream();
            BinaryWriter bw = new System.IO.BinaryWriter(result);

            bw.Write((UInt32)TubeBase.GD.Settings.NumberOfLanes);

            bw.Write(TubeBase.GD.Settings.Lanes.Length);

            for (int lane = 0; lane < TubeBase.GD.Settings.Lanes.Length; lane++)
            {
                bw.Write(TubeBase.GD.Settings.Lanes[lane].left_pos);
                bw.Write(TubeBase.GD.Settings.Lanes[lane].width);
                bw.Write(TubeBase.GD.Settings.Lanes[lane].enabled);
            }

            // do not delete, we use it to verify that we correctly read the whole block
            bw.Write(11u);

            return result;
        }

        /// <summary>
        /// Writes four ints in order: the fixed values 1000 and 4, then the maximum repeats per
        /// roll and the images per lane, which is 16 bytes for a client to read back in the same
        /// order.
        /// </summary>
        private static Stream ConfigServer_GetStaticSizesEvt()
        {
            MemoryStream result = new MemoryStream();
            BinaryWriter bw = new System.IO.BinaryWriter(result);

            bw.Write(1000);
            bw.Write(4);

            bw.Write(TubeBase.GD.SystemSettings.MaximumNumberOfRepeatsPerRoll);
            bw.Write(TubeBase.GD.Settings.ImagesPerLane);

            return result;
        }

        /// <summary>
        /// Hands out whatever stream the active roll's defect history builds of all its data.
        /// </summary>
        private static Stream RollHistoryServer_GetAllRollDataEvt()
        {
            return TubeBase.GD.Production.ActiveRollDefectHistory.GetRemoteStreamOfAllData();
        }

        /// <summary>
        /// Writes the job summary in a fixed order: state id, system serial, lane count, operator,
        /// the two defect film directories, the roll id as 16 Guid bytes, job name, job directory
        /// and roll counter. Strings are length-prefixed and written in Encoding.Default. leaveOpen
        /// is true, so leaving the using block flushes the writer without closing the MemoryStream
        /// that is returned.
        /// </summary>
        private static Stream JobServer_GetAllJobDataEvt()
        {
            MemoryStream result = new MemoryStream();
            using (BinaryWriter writer = new System.IO.BinaryWriter(result, Encoding.Default, true))
            {
                string currentOperatorName = null;
                // With no operator list, or an empty one, the name stays null and is written below
                // as an empty string.
                if (TubeBase.GD.SystemSettings.RecentOperators != null)
                {
                    currentOperatorName = TubeBase.GD.SystemSettings.RecentOperators.ElementAtOrDefault(0); // may be null if the list is empty
                }

                string systemSn = TubeBase.tsProductionLicense.LicenseSystemSN;
                
                writer.Write((int)TubeBase.GD.Production.State.Current.Id); // current state of the production state machine
                writer.Write(systemSn); // unique identifier of the system used for the assignment between systems and AVI stations
                writer.Write(TubeBase.GD.Settings.NumberOfLanes);
                writer.Write(currentOperatorName ?? string.Empty);
                writer.Write(TubeBase.GD.Production.DefectFilmRelativeDirectory);
                writer.Write(TubeBase.GD.Production.DefectFilmAbsoluteDirectory);
                // The roll id must be in a form the Guid constructor accepts, and it is written as
                // raw bytes rather than as text.
                writer.Write(new Guid(TubeBase.GD.Production.CurrentRollTicket.RollId).ToByteArray());
                writer.Write(TubeBase.GD.Production.CurrentlyLoadedJobNameOrNoName);
                writer.Write(TubeBase.GD.Production.CurrentJobDirectory);
                writer.Write(TubeBase.GD.Production.RollCounter);
            }
            return result;
        }

        /// <summary>
        /// Disposing the BinaryReader also closes the incoming stream. ReadStart reads the start
        /// code first, and ReadObject is then given the shared
        /// WebNetCountersSupport.CommunicationInstance as its target.
        /// </summary>
        private static void WorkflowServer_UpdateNetCountersEvt(
            Stream data
            )
        {
            using (BinaryReader reader = new BinaryReader(data))
            {
                // check start code
                typeIO.ReadStart(reader);

                // read data
                typeIO.ReadObject(reader, WebNetCountersSupport.CommunicationInstance);
            }
        }

        /// <summary>
        /// Handler for DefectsData.ReadAllMachineCounters, subscribed only in a server mode. All
        /// counters come from the active roll defect history, and the four good/defective getters
        /// get the same CountLabelsAsBadWhenInspectionIsOff setting, so labels counted while
        /// inspection was off fall on the same side in every total.
        /// </summary>
        private static void DefectsData_ReadAllMachineCounters(
            out bool machineStopped,
            out ProductionStateId aCurrentProductionState,

            out int aRepeatCounterTotal,
            out int aLabelCounterTotal,
            out int aGoodLabelCounterTotal,
            out int aDefectiveLabelCounterTotal,
            out int aGoodRepeatCounterTotal,
            out int aDefectiveRepeatCounterTotal)
        {
            aCurrentProductionState = TubeBase.GD.Production.State.Current.Id;

            PdfRollDefectHistory pdfRollDefectHistory = TubeBase.GD.Production.ActiveRollDefectHistory;

            // read repeat / ticket number counters
            aRepeatCounterTotal = pdfRollDefectHistory.RepeatCounterTotal; // TicketCallOffs
            aLabelCounterTotal = pdfRollDefectHistory.LabelCounterTotal; // TicketSupplied

            // read good / defective counters
            aGoodLabelCounterTotal = pdfRollDefectHistory.GetGoodLabelCounterTotal(TubeBase.GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
            aDefectiveLabelCounterTotal = pdfRollDefectHistory.GetDefectiveLabelCounterTotal(TubeBase.GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
            aGoodRepeatCounterTotal = pdfRollDefectHistory.GetGoodRepeatCounterTotal(TubeBase.GD.Settings.CountLabelsAsBadWhenInspectionIsOff);
            aDefectiveRepeatCounterTotal = pdfRollDefectHistory.GetDefectiveRepeatCounterTotal(TubeBase.GD.Settings.CountLabelsAsBadWhenInspectionIsOff);

            machineStopped = TubeBase.GD.Production.MachineStopped;
        }

        /// <summary>
        /// The defect file of the running roll, whose index the file service hands out.
        /// </summary>
        private static TubeRecorder.DefectFile.nqDefectFile exposedDefectFile;

        /// <summary>
        /// The file service handlers read this field at each request, so replacing the defect file
        /// here takes effect for the next index request without rebinding the events.
        /// </summary>
        private static void ExposeDefectFileToService(TubeRecorder.DefectFile.nqDefectFile aDefectFile)
        {
            exposedDefectFile = aDefectFile;
        }

        /// <summary>
        /// Creates the defect data. With /Server the six services are opened on net.tcp, on this machine for
        /// Local and on its network name for Network, their data in the registered binary types (a form whose
        /// message limits are raised: net counters of many lanes exceed WCF's defaults), each answered here.
        /// </summary>
        private static DefectsData CreateDefectsDataInstanceAsServer(nqServerMode aServerMode)
        {
            DefectsData defectsData = new DefectsData(DefectPresentersRegistrarInstance, BookmarksPresentersRegistrarInstance);
            // With nqServerMode.None no service is made and ReadAllMachineCounters gets no
            // handler.
            if (aServerMode == nqServerMode.None)
                return defectsData;

            defectsData.ReadAllMachineCounters += DefectsData_ReadAllMachineCounters;
            // Set before any service is made: Network uses the machine's DNS host name, and every
            // other mode uses localhost.
            ServiceTypeDescriptor.TcpHost = aServerMode == nqServerMode.Network ? Dns.GetHostName() : "localhost";
            var form = WcfDataContractType.CustomDataContractSerializer;
            var types = nqRegisterKnownBinaryTubeScanTypes.Instance;
            var tcpSecurity = SecurityMode.None;
            var pipeSecurity = NetNamedPipeSecurityMode.None;

            // Each host exposes its service object as SingletonInstance, which is cast to its
            // concrete type to attach the request handlers. All six share the same serializer
            // form, known types, buffered transfer and SecurityMode.None; the data service handler
            // captures this defectsData instance.
            dataServiceHost = Server.MakeWcfDataService(form, true, types, TransferMode.Buffered, tcpSecurity, false, pipeSecurity, defectsData);
            ((WcfDataService)dataServiceHost.SingletonInstance).GetAllMachineCountersEvt += () => DataServer_GetAllMachineCountersEvt(defectsData);
            fileServiceHost = Server.MakeWcfFileService(form, true, types, TransferMode.Buffered, tcpSecurity, false, pipeSecurity);
            ((WcfFileService)fileServiceHost.SingletonInstance).GetAllIndexDataEvt += () => exposedDefectFile.GetAllIndexData();
            ((WcfFileService)fileServiceHost.SingletonInstance).GetNewIndexDataEvt += () => exposedDefectFile.GetNewIndexData();
            configServiceHost = Server.MakeWcfConfigService(form, true, types, TransferMode.Buffered, tcpSecurity, false, pipeSecurity);
            ((WcfConfigService)configServiceHost.SingletonInstance).GetLaneInfoEvt += ConfigServer_GetLaneInfoEvt;
            ((WcfConfigService)configServiceHost.SingletonInstance).GetStaticSizesEvt += ConfigServer_GetStaticSizesEvt;
            rollHistoryServiceHost = Server.MakeWcfRollHistoryService(form, true, types, TransferMode.Buffered, tcpSecurity, false, pipeSecurity);
            ((WcfRollHistoryService)rollHistoryServiceHost.SingletonInstance).GetAllRollDataEvt += RollHistoryServer_GetAllRollDataEvt;
            jobServiceHost = Server.MakeWcfJobService(form, true, types, TransferMode.Buffered, tcpSecurity, false, pipeSecurity);
            ((WcfJobService)jobServiceHost.SingletonInstance).GetAllJobDataEvt += JobServer_GetAllJobDataEvt;
            workflowServiceHost = Server.MakeWcfWorkflowService(form, true, types, TransferMode.Buffered, tcpSecurity, false, pipeSecurity);
            ((WcfWorkflowService)workflowServiceHost.SingletonInstance).UpdateNetCountersEvt += WorkflowServer_UpdateNetCountersEvt;
            return defectsData;
        }

        /// <summary>
        /// The machine counters of the defect data, in the order GetAllMachineCounters gives them.
        /// </summary>
        private static Stream DataServer_GetAllMachineCountersEvt(DefectsData defectsData)
        {
            defectsData.GetAllMachineCounters(out bool machineStopped, out ProductionStateId state, out int clearCounter, out double position,
                out int repeats, out int labels, out int goodLabels, out int defectiveLabels, out int goodRepeats, out int defectiveRepeats);
            MemoryStream result = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(result);
            // Stream layout: bool, int state, int clear counter, double position, then six ints
            // for repeats, labels, good labels, defective labels, good repeats and defective
            // repeats, which is 1 + 4 + 4 + 8 + 6 × 4 = 41 bytes.
            bw.Write(machineStopped);
            bw.Write((int)state);
            bw.Write(clearCounter);
            bw.Write(position);
            foreach (int counter in new[] { repeats, labels, goodLabels, defectiveLabels, goodRepeats, defectiveRepeats })
                bw.Write(counter);
            return result;
        }
        #endregion

        /// <summary>
        /// Each Show state maps to the other, so two toggles return to the start state; Nothing has
        /// no entry here or in the appearance table.
        /// </summary>
        static Dictionary<WorkflowNetCounterButtonViewState, WorkflowNetCounterButtonViewState> workflowNetCounterButtonViewStateTransitions = new Dictionary<WorkflowNetCounterButtonViewState, WorkflowNetCounterButtonViewState>
        {
            { WorkflowNetCounterButtonViewState.ShowDifferenceCount , WorkflowNetCounterButtonViewState.ShowNetCounter },
            { WorkflowNetCounterButtonViewState.ShowNetCounter , WorkflowNetCounterButtonViewState.ShowDifferenceCount }
        };

        /// <summary>
        /// Both states share the blue one-pixel border and differ only in background color.
        /// </summary>
        static Dictionary<WorkflowNetCounterButtonViewState, MyFlatButtonAppearance> workflowNetCounterButtonViewStateAppearances = new Dictionary<WorkflowNetCounterButtonViewState, MyFlatButtonAppearance>
        {
            { WorkflowNetCounterButtonViewState.ShowDifferenceCount , new MyFlatButtonAppearance { BackColor = Color.LightSteelBlue, BorderColor = Color.Blue, BorderSize = 1 } },
            { WorkflowNetCounterButtonViewState.ShowNetCounter , new MyFlatButtonAppearance { BackColor = Color.LightGoldenrodYellow, BorderColor = Color.Blue, BorderSize = 1 } }
        };

        protected class MyFlatButtonAppearance
        {
            public Color BackColor { get; set; }
            public Color BorderColor { get; set; }
            public int BorderSize { get; set; }
        }

        /// <summary>
        /// Holds the stop flag of the processing loop, which is volatile because
        /// FinishDataProcessing is called from a thread other than the worker.
        /// </summary>
        class nqDataProcessingClass : IDisposable
        {
            private bool disposed = false;
            private volatile bool finishDataProcessing = false;

            private volatile TubeScanMain mTubeScanMain;

            public nqDataProcessingClass(TubeScanMain aTubeScanMain)
            {
                this.mTubeScanMain = aTubeScanMain;
            }

            /// <summary>
            /// Setting the flag first and then queuing a BreakTask wakes a worker blocked on an
            /// empty queue; the break ends the fetch lap, and the outer loop then sees the flag and
            /// exits.
            /// </summary>
            internal void FinishDataProcessing()
            {
                finishDataProcessing = true;
                SequentialTasks.ConcurrentTasks.Add(new BreakTask());
            }

            // use this instead of the UI thread, because it prevents COM threads selection issues
            [STAThreadAttribute()]
            [HandleProcessCorruptedStateExceptions]
            internal void DataProcessingThread(int aThreadId)
            {
                // Worker loop that runs until the finish flag is set.
                // HandleProcessCorruptedStateExceptions lets the catch blocks below also receive
                // corrupted-state exceptions such as access violations, so those are logged and
                // reported like any other; the id only tags the log lines.
                int currentThreadId = aThreadId;
                nqLog.LogInfo("New data processing thread with sequency ID {0} is started.", currentThreadId);

                long currentMessageNumber = 0;
                SequentialTask currentMessage = null;
                try
                {
                    // The filters belong to this thread alone: a CreateDefaultBlobFilters task
                    // creates them, they are refilled before each data task, and they are disposed
                    // when the loop ends normally.
                    nqBlobFilter[] filters = null;
                    Stopwatch stopwatch = new Stopwatch();

                    // Records whether the defect queue view is shown, so consecutive
                    // ShowNewDefectQueueImage tasks show it only once and the next data task hides
                    // it again.
                    bool showNewDefectQueueImage = false;

                    while (!finishDataProcessing)
                    {
                        // Check if the thread needs to pause
                        TubeBase.GD.Production.NormalDataProcessingPaused = TubeBase.GD.Production.PauseNormalDataProcessing;
                        // The requested pause is copied into NormalDataProcessingPaused on each
                        // pass and then polled every 250 ms while it holds.
                        if (TubeBase.GD.Production.NormalDataProcessingPaused)
                        {
                            // Wait for 250 milliseconds, then check again
                            Thread.Sleep(250);
                        }
                        else
                        {
                            // GetConsumingEnumerable blocks while the queue is empty. The pause
                            // flag is not checked inside this loop, so a pause takes effect only
                            // after a Break or ShowNewDefectQueueImage task leaves it and control
                            // returns to the while loop.
                            foreach (SequentialTask message in SequentialTasks.ConcurrentTasks.GetConsumingEnumerable())
                            {
                                currentMessageNumber++;
                                currentMessage = message;

                                if (finishDataProcessing)
                                    break;

                                if (message != null)
                                {
                                    if (message.TaskType == SequentialTaskType.Break)
                                        break; // exit fetch lap
                                    else if (message.TaskType == SequentialTaskType.CreateDefaultBlobFilters)
                                    {
                                        // A second create task while filters exist throws, and
                                        // filters are destroyed only when the loop ends, so only
                                        // one such task per thread can succeed.
                                        if (filters != null)
                                            throw new InvalidOperationException("Remove old filter before create a new one.");
                                        filters = CreateDefaultBlobFilters();
                                    }
                                    else if (message.TaskType == SequentialTaskType.SpecialShowLastDefaultLiveView)
                                    {
                                        mTubeScanMain.specialShowLastDefaultLiveView();
                                    }
                                    else
                                    {
                                        // Every other task type needs the filters: they are
                                        // refilled before each task, and without a prior create
                                        // task the thread fails with InvalidProgramException.
                                        if (filters != null)
                                            FillAllBlobFilters(filters);
                                        else
                                        {
                                            throw new InvalidProgramException("Blob filter is not created.");
                                        }

                                        if (message.TaskType == SequentialTaskType.ProcessNormalData
                                            || message.TaskType == SequentialTaskType.ShowNewDefectQueueImage)
                                        {
                                            if (message.TaskType == SequentialTaskType.ShowNewDefectQueueImage)
                                            {
                                                // Both branches break and end the fetch lap, so the
                                                // pause and finish flags are rechecked after each
                                                // such task.
                                                if (showNewDefectQueueImage)
                                                    break;
                                                else
                                                {
                                                    mTubeScanMain._inv_ShowDefectQueue(TubeBase.GD.Production.InspectionEnabled);
                                                    showNewDefectQueueImage = true;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // inspection or measurement
                                                if (showNewDefectQueueImage)
                                                {
                                                    mTubeScanMain._inv_HideDefectQueue();
                                                    showNewDefectQueueImage = false;
                                                }

                                                // For performance measurement
                                                long curentTimeStart = Stopwatch.GetTimestamp();

                                                NormalInspectionTask normalInspectionTask = message as NormalInspectionTask;
                                                // The maximum correction is passed doubled; for
                                                // example, 10 lines become 20.
                                                mTubeScanMain.processNewStripes(
                                                    normalInspectionTask.AcquiredLines,
                                                    filters,
                                                    normalInspectionTask.AccumulatedLines,
                                                    normalInspectionTask.MaxCorrectionLines * 2,
                                                    normalInspectionTask.MasterCorrectionLines,
                                                    normalInspectionTask.EmergencyError);

                                                // For performance measurement
                                                long curentTimeEnd = Stopwatch.GetTimestamp();
                                                TubeBase.GD.Statistic.RegisterProcessNewStripesTime(curentTimeEnd - curentTimeStart);
                                            }
                                        }
                                        // note: SpecialProcessDefectQueueBuffer may be skipping a task by comparing the repeat counter with the processed value. It is not a problem, because every time something was changed in the measurements region the repeat counter will be increased.
                                        else if (message.TaskType == SequentialTaskType.SpecialDefectImageProcessFromDefectQueueBuffer)
                                        {
                                            SpecialFromDefectQueueTask specialFromDefectQueueTask = message as SpecialFromDefectQueueTask;
                                            mTubeScanMain.specialProcessDefectQueueBuffer(
                                                specialFromDefectQueueTask.DataLinePrev,
                                                specialFromDefectQueueTask.RegXPrev,
                                                specialFromDefectQueueTask.DataLine,
                                                specialFromDefectQueueTask.RegX,
                                                specialFromDefectQueueTask.RegY,
                                                specialFromDefectQueueTask.RegQuality,
                                                filters,
                                                specialFromDefectQueueTask.RepeatID,
                                                specialFromDefectQueueTask.IsSkippable);
                                        }
                                        else if (message.TaskType == SequentialTaskType.ShowDefectImage)
                                        {
                                            ShowDefectImageTask ShowDefectImageTask = message as ShowDefectImageTask;
                                            mTubeScanMain.ShowDefectImage(ShowDefectImageTask);
                                        }
                                        else if (message.TaskType == SequentialTaskType.SpecialConfigurationChangedContinue)
                                        {
                                            mTubeScanMain.specialProcessFromRollMapContinue();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Reached only when the finish flag ends the while loop, and releases the
                    // filters through the ref parameter.
                    DestroyBlobFilters(ref filters);
                }
                catch (RuntimeWrappedException ex)
                {
                    Exception exToHandle = ex;

                    // Both catch blocks log the message count and the task in hand, then post the
                    // report through the synchronization context. The thread name is captured
                    // first because the posted callback may run on another thread.
                    string customMessage = string.Format("Crash during prosessing message with number {0} and task type {1}", currentMessageNumber, currentMessage);
                    nqLog.LogExceptionWithCustomMessageWithID(exToHandle, customMessage, currentThreadId);
                    String threadName = Thread.CurrentThread.Name;

                    SynchronizationContext.Current.Post(dummy => nqExceptionHandler.HandleMessageWithExceptionWithID(threadName, customMessage, exToHandle, currentThreadId), null);
                }
                catch (Exception ex)
                {
                    string customMessage = string.Format("Crash during prosessing message with number {0} and task type {1}", currentMessageNumber, currentMessage);
                    nqLog.LogExceptionWithCustomMessageWithID(ex, customMessage, currentThreadId);
                    String threadName = Thread.CurrentThread.Name;

                    SynchronizationContext.Current.Post(dummy => nqExceptionHandler.HandleMessageWithExceptionWithID(threadName, customMessage, ex, currentThreadId), null);
                }
            }

            /// <summary>
            /// Disposes each filter and nulls the caller's array through the ref parameter, so a
            /// later create task finds no old filters; a null array is left alone.
            /// </summary>
            private void DestroyBlobFilters(ref nqBlobFilter[] aBlobFilters)
            {
                if (aBlobFilters != null)
                {
                    foreach (nqBlobFilter blobFilter in aBlobFilters)
                    {
                        blobFilter.Dispose();
                    }
                    aBlobFilters = null;
                }

            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Only sets the disposed flag and releases nothing.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    this.disposed = true;
                }
            }
        }

        #region UI thread functions

        private delegate void DetachBlobFilter(nqBlobFilter aBlobFilter);

        private delegate void AttachBlobFilter(nqBlobFilter aBlobFilter);
        #endregion

        static sRegistration zeroRegistration = sRegistration.Zero;
        /// <summary>
        /// Created during type initialization, so it captures the synchronization context that is
        /// current on the thread that first touches these statics.
        /// </summary>
        static AsyncOperation asyncOp = AsyncOperationManager.CreateOperation(null);
        /// <summary>
        /// 0x11 is the Windows WM_QUERYENDSESSION message value, sent when the user session is
        /// ending.
        /// </summary>
        static int WM_QUERYENDSESSION = 0x11;
        /// <summary>
        /// RegisterWindowMessage returns the same id to every process that registers this string,
        /// so another program can send this close message to the window.
        /// </summary>
        static readonly uint WM_MY_TUBESCANCLOSE = User32.RegisterWindowMessage("WM_MY_TUBESCANCLOSE");
        /// <summary>
        /// A fixed en-US culture, independent of the machine's locale.
        /// </summary>
        static CultureInfo cultureSubsitution = new CultureInfo("en-US");
        static Color innerColor = Color.FromArgb(100, Color.LightCyan);
        static Brush innerBrush = new SolidBrush(Color.FromArgb(12, Color.SteelBlue));

        /// <summary>
        /// Uses the same registered binary types as the services, so
        /// WorkflowServer_UpdateNetCountersEvt reads data in the form the services were set up
        /// with.
        /// </summary>
        static readonly TubeStorage.Binary.BinaryTypeIO typeIO = new TubeStorage.Binary.BinaryTypeIO(nqRegisterKnownBinaryTubeScanTypes.Instance);
        private static uint workflowEditorIdActivateMainWindow = 1280;
        private static uint workflowEditorIdProcessShutdown = 1281;
    }
}
